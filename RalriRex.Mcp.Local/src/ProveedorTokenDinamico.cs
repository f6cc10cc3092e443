using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalriRex.Mcp.Local;

/// <summary>
/// No se pudo obtener o renovar el token de RalriRex: falta la API key, no es válida o la API no responde.
/// </summary>
public sealed class TokenNoEmitidoException(HttpStatusCode status, string cuerpo) : Exception(cuerpo)
{
    public HttpStatusCode Status { get; } = status;

    public string Cuerpo { get; } = cuerpo;
}

/// <summary>
/// Elige el proveedor según la credencial guardada y la mantiene al día: si se corrige la API key o el
/// token manual, el siguiente llamado usa la credencial nueva sin reiniciar el servidor MCP.
/// </summary>
public sealed class ProveedorTokenDinamico(
    Func<CredencialRalriRex?> credencial,
    Func<HttpClient> crearCliente,
    TimeProvider time) : IProveedorToken
{
    public const string SinConfiguracion = "RalriRex no está configurado en este equipo: falta la API key.";

    private readonly Lock _candado = new();
    private (CredencialRalriRex Credencial, IProveedorToken Proveedor)? _actual;

    public Task<string> ObtenerAsync(CancellationToken ct) => Actual().ObtenerAsync(ct);

    public bool Invalidar(string tokenUsado)
    {
        IProveedorToken? actual;
        using (_candado.EnterScope())
        {
            actual = _actual?.Proveedor;
        }

        // Before the first ObtenerAsync there is no provider, so nothing can be invalidated.
        return actual is not null && actual.Invalidar(tokenUsado);
    }

    private IProveedorToken Actual()
    {
        // Checked on every call, outside the lock. Without a credential it fails as Unauthorized.
        var c = credencial() ?? throw new TokenNoEmitidoException(HttpStatusCode.Unauthorized, SinConfiguracion);

        using (_candado.EnterScope())
        {
            // Record equality compares ApiKey and TokenFijo by value, so re-reading the same
            // credential keeps the provider and its cached token.
            if (_actual is { } a && a.Credencial == c)
            {
                return a.Proveedor;
            }

            var proveedor = c.ApiKey is not null
                ? new ProveedorTokenApiKey(crearCliente, c.ApiKey, time)
                : (IProveedorToken)new ProveedorTokenFijo(c.TokenFijo!);

            _actual = (c, proveedor);
            return proveedor;
        }
    }
}

public sealed class ProveedorTokenFijo(string token) : IProveedorToken
{
    public Task<string> ObtenerAsync(CancellationToken ct) => Task.FromResult(token);

    // Un JWT crudo caduca 24 h después y RalriRex no lo renueva; nadie puede cambiarlo por otro.
    public bool Invalidar(string tokenUsado) => false;
}

public sealed class ProveedorTokenApiKey(Func<HttpClient> crearCliente, string apiKey, TimeProvider time) : IProveedorToken
{
    public static readonly TimeSpan Margen = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan VidaSinExp = TimeSpan.FromHours(1);

    private sealed record TokenVigente(string Valor, DateTimeOffset RenovarDesde);

    private readonly SemaphoreSlim _candado = new(1, 1);
    private volatile TokenVigente? _actual;

    public async Task<string> ObtenerAsync(CancellationToken ct)
    {
        // Fast path without the semaphore. The volatile field gives a fresh read.
        if (Vigente(_actual) is { } valor)
        {
            return valor;
        }

        // A SemaphoreSlim rather than a lock, because the renewal awaits while holding it.
        await _candado.WaitAsync(ct);
        try
        {
            // Otra hebra pudo haber renovado mientras esperábamos el candado.
            if (Vigente(_actual) is { } dentro)
            {
                return dentro;
            }

            var token = await PedirAsync(ct);
            var ahora = time.GetUtcNow();
            var vence = ExpiracionJwt(token) ?? ahora + VidaSinExp;
            // Se renueva al menos cinco minutos antes de vencer, y en tokens muy cortos a mitad de vida.
            var renovarDesde = vence - TimeSpan.FromTicks(Math.Min(Margen.Ticks, Math.Max(0L, (vence - ahora).Ticks / 2)));
            _actual = new TokenVigente(token, renovarDesde);
            return token;
        }
        finally
        {
            _candado.Release();
        }
    }

    public bool Invalidar(string tokenUsado)
    {
        var actual = _actual;
        if (actual is not null && actual.Valor == tokenUsado)
        {
            // Clears only if the slot still holds this same instance, so a token another thread
            // just renewed is not thrown away.
            Interlocked.CompareExchange(ref _actual, null, actual);
        }

        // Always true, even when the token no longer matches, because the next ObtenerAsync will
        // use or request a newer one.
        return true;
    }

    private string? Vigente(TokenVigente? t) => t is null || time.GetUtcNow() >= t.RenovarDesde ? null : t.Valor;

    private async Task<string> PedirAsync(CancellationToken ct)
    {
        using var http = crearCliente();
        using var response = await http.PostAsJsonAsync("api/Auth/token-json", new { token = apiKey }, ct);
        var cuerpo = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new TokenNoEmitidoException(response.StatusCode, cuerpo);
        }

        try
        {
            using var doc = JsonDocument.Parse(cuerpo);
            if (doc.RootElement.TryGetProperty("tokens", out var tokens)
                && tokens.TryGetProperty("access", out var access)
                && access.TryGetProperty("value", out var value)
                && value.GetString() is { Length: > 0 } t)
            {
                return t;
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            // Cuerpo que no es JSON: se avisa igual que si no hubiera tokens.
        }

        // BadGateway covers a successful response whose body lacks tokens.access.value or is not
        // JSON.
        throw new TokenNoEmitidoException(HttpStatusCode.BadGateway, "La API de RalriRex no devolvió el token de acceso.");
    }

    /// <summary>
    /// Lee la marca <c>exp</c> del payload del JWT. No verifica la firma (eso es trabajo de la API) y,
    /// si el token no se puede leer, devuelve <c>null</c> y se aplica la vida por defecto.
    /// </summary>
    public static DateTimeOffset? ExpiracionJwt(string jwt)
    {
        var partes = jwt.Split('.');
        if (partes.Length < 2)
        {
            return null;
        }

        try
        {
            // The JWT payload is base64url and is converted to standard base64 first.
            var segmento = partes[1].Replace('-', '+').Replace('_', '/');
            // Restores base64 padding. For example, length 10 gets (4 - 2) % 4 = 2 '='. Length 12
            // gets none.
            segmento = segmento.PadRight(segmento.Length + ((4 - segmento.Length % 4) % 4), '=');
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(segmento));
            using var doc = JsonDocument.Parse(json);
            // exp must be whole Unix seconds. Anything else yields null, and the one-hour default
            // applies.
            return doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var segundos)
                ? DateTimeOffset.FromUnixTimeSeconds(segundos)
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
