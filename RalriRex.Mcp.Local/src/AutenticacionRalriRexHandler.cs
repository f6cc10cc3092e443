using System.Net.Http.Headers;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Adjunta <c>Authorization: Bearer</c> a cada llamada a la API y, si el servidor lo rechaza con un desafío
/// <c>Bearer</c>, descarta el token, pide uno nuevo y repite la llamada una sola vez.
///
/// <para>
/// Solo reintenta ante el <c>Bearer</c>, y <b>únicamente</b> cuando el proveedor invalida el token que usó
/// <em>esta</em> llamada: así dos llamadas que corran a la vez no renuevan el mismo token dos veces. Lo que el
/// servidor devuelve sin ese desafío se entrega tal como vino.
/// </para>
/// </summary>
public sealed class AutenticacionRalriRexHandler : DelegatingHandler
{
    private readonly IProveedorToken proveedor;

    public AutenticacionRalriRexHandler(IProveedorToken proveedor) => this.proveedor = proveedor;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Una llamada que ya trae su propia autorización se envía tal cual.
        if (request.Headers.Authorization is not null) return await base.SendAsync(request, ct);

        var (token, rechazar) = await ObtenerTokenAsync(request, ct);
        if (rechazar is not null) return rechazar;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await base.SendAsync(request, ct);
        // Retries only when all three hold: a 401, a Bearer challenge, and Invalidar accepting
        // this exact token. The token is non-null here because no rejection was returned.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || !EsDesafioBearer(response)
            || !proveedor.Invalidar(token!))
            return response; // sin desafío Bearer, o token ya sustituido: se entrega tal cual

        // The 401 is disposed before the retry because only the retry's response reaches the
        // caller.
        response.Dispose();
        (token, rechazar) = await ObtenerTokenAsync(request, ct);
        if (rechazar is not null) return rechazar;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Whatever this second send returns goes back as is, so a request is retried at most once.
        return await base.SendAsync(request, ct);
    }

    private async Task<(string? Token, HttpResponseMessage? Rechazo)> ObtenerTokenAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            return (await proveedor.ObtenerAsync(ct), null);
        }
        catch (TokenNoEmitidoException rechazo)
        {
            // A token that could not be issued becomes a response with a status and a text body,
            // not an exception, and the request is never sent.
            return (null, Rechazo(request, rechazo));
        }
        catch (Exception ex) when (ex is HttpRequestException ||
                                   ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // A TaskCanceledException is treated as a timeout only when the caller did not cancel;
            // a real cancellation is not caught and propagates.
            var porque = ex is HttpRequestException ? $"sin conexión: {ex.Message}" : "no respondió a tiempo";
            return (null, Rechazo(request, new TokenNoEmitidoException(
                System.Net.HttpStatusCode.ServiceUnavailable,
                $"No se pudo obtener el token de acceso de RalriRex ({porque}); la consulta no se envió.")));
        }
    }

    /// <summary>
    /// Any one of several challenges is enough, and the scheme is compared case-insensitively.
    /// </summary>
    private static bool EsDesafioBearer(HttpResponseMessage response) =>
        response.Headers.WwwAuthenticate.Any(h =>
            h.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// RequestMessage is set so the built response points to the request like one from the server
    /// would.
    /// </summary>
    private static HttpResponseMessage Rechazo(HttpRequestMessage request, TokenNoEmitidoException ex) =>
        new(ex.Status)
        {
            RequestMessage = request,
            Content = new StringContent(ex.Cuerpo, System.Text.Encoding.UTF8, "text/plain"),
        };
}
