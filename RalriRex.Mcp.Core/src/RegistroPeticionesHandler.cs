using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Registra una línea por cada llamada que el servidor hace a la API de RalriRex,
/// con el estado de la respuesta y su duración. En los errores también se
/// registra el inicio del cuerpo de la respuesta.
/// </summary>
public sealed class RegistroPeticionesHandler : DelegatingHandler
{
    private readonly ILogger<RegistroPeticionesHandler> log;

    /// <summary>Tope de caracteres del cuerpo de error que se copian al log.</summary>
    public const int MaxCuerpoError = 300;

    public RegistroPeticionesHandler(ILogger<RegistroPeticionesHandler> log)
    {
        this.log = log;
    }

    /// <summary>
    /// Only the segment after /Efos/rfc/ is replaced, up to the next slash or query. For example,
    /// /api/v1/Efos/rfc/AAA010101AAA is logged as /api/v1/Efos/rfc/{rfc}.
    /// </summary>
    private static readonly Regex RutaEfos = new(
        @"(/Efos/rfc/)[^/?]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Ruta sin el RFC (es dato del contribuyente consultado). Pública para las pruebas.</summary>
    public static string RutaParaLog(Uri? uri)
    {
        if (uri is null)
            return "?";
        // A relative URI has no AbsolutePath, so the query is cut off by hand.
        var path = uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString.Split('?')[0];
        return RutaEfos.Replace(path, "$1{rfc}");
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        var ruta = RutaParaLog(request.RequestUri);
        var rfc = request.Headers.TryGetValues("Rfc", out var rs) ? rs.FirstOrDefault() : null;
        // A POST to a /Consultar/ route without the JWE header is logged as using the e-signature
        // stored in RalriRex.
        var efiel = request.Headers.Contains("X-Fiel-Encryption")
            ? "del equipo (JWE)"
            : request.Method == HttpMethod.Post && ruta.Contains("/Consultar/", StringComparison.OrdinalIgnoreCase)
                ? "registrada en RalriRex"
                : null;
        // A requestId in the query is logged as a reused SAT session.
        var sesion = request.RequestUri?.Query.Contains("requestId=", StringComparison.OrdinalIgnoreCase) == true
            ? "reutilizada"
            : null;
        var detalle = string.Join(", ", new[] { rfc is null ? null : $"rfc={rfc}", efiel is null ? null : $"efirma={efiel}", sesion is null ? null : $"sesion SAT={sesion}" }.Where(p => p is not null));
        detalle = detalle.Length == 0 ? "" : $" ({detalle})";

        var reloj = Stopwatch.StartNew();
        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, ct);
        }
        catch (Exception ex)
        {
            log.LogWarning("{Metodo} {Ruta}{Detalle} sin respuesta tras {Ms} ms: {Tipo}: {Mensaje}",
                request.Method, ruta, detalle, reloj.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            // The original exception is rethrown, so the caller's own timeout and network handling
            // still sees it.
            throw;
        }

        if (response.IsSuccessStatusCode)
        {
            var bytes = response.Content.Headers.ContentLength is { } l ? $", {l} bytes" : "";
            log.LogInformation("{Metodo} {Ruta}{Detalle} → {Status} en {Ms} ms ({Tipo}{Tamano})",
                request.Method, ruta, detalle, (int)response.StatusCode, reloj.ElapsedMilliseconds,
                response.Content.Headers.ContentType?.MediaType ?? "sin tipo", bytes);
            return response;
        }

        // El cuerpo del error es el dato útil para diagnosticar. Se carga en memoria
        // para que quien llama pueda volver a leerlo.
        string cuerpo;
        try
        {
            await response.Content.LoadIntoBufferAsync(ct);
            cuerpo = (await response.Content.ReadAsStringAsync(ct))
                .ReplaceLineEndings(" ").Trim();
            // For example, a 500-character body is logged as its first 300 characters followed by
            // "…".
            if (cuerpo.Length > MaxCuerpoError)
                cuerpo = cuerpo[..MaxCuerpoError] + "…";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // A failed read only changes the log text; the response is still returned with its
            // status.
            cuerpo = $"(no se pudo leer el cuerpo: {ex.GetType().Name})";
        }

        log.LogWarning("{Metodo} {Ruta}{Detalle} → {Status} en {Ms} ms: {Cuerpo}",
            request.Method, ruta, detalle, (int)response.StatusCode, reloj.ElapsedMilliseconds, cuerpo);
        // Error responses are returned rather than thrown, and the caller decides what the status
        // means.
        return response;
    }
}
