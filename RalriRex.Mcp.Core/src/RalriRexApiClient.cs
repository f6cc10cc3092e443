/*
 * Sends requests to the RalriRex API through the injected HttpClient and turns each answer into a
 * result object. Every method follows the same steps: build the request, add the bearer token
 * through Autorizar, add the RFC trimmed and upper-cased, send, and pass any non-success response
 * to ClasificarAsync. Network errors and timeouts not caused by the caller's token become failures
 * with status 0. ObtenerLlavePublicaCifradoAsync returns the PEM that FielEncryptor.Cifrar takes
 * to build the FielCifrada that DescargarFielAsync and EnviarFielAsync send as multipart.
 * ObtenerLlavePublicaCifradoAsync reports errors by throwing RalriRexApiException; the other
 * methods return them inside their result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Cliente HTTP de la API REST de RalriRex. El token lo pone quien llama; aquí solo se
/// aplica cuando se pasa.
/// </summary>
public sealed class RalriRexApiClient
{
    /// <summary>
    /// Shared by every call; its Timeout also appears in the timeout message built by
    /// FallaDeTransporte.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Only used to stamp the current UTC time into the downloaded PDF's file name.
    /// </summary>
    private readonly TimeProvider time;

    public RalriRexApiClient(HttpClient http, TimeProvider time)
    {
        this.http = http;
        this.time = time;
    }

    /// <summary>
    /// Descarga un PDF de RalriRex con el RFC en el header "Rfc". Con <paramref name="fiel"/>
    /// la consulta se autentica con el contenido de la FIEL cifrado con JWE, enviado como
    /// multipart.
    /// </summary>
    public async Task<RalriRexPdfResult> DescargarFielAsync(
        Documento documento,
        string bearerToken,
        string rfc,
        FielCifrada? fiel,
        CancellationToken ct = default)
    {
        // Only trimmed and upper-cased, not validated, so the header and the file name use the
        // same form of the RFC.
        var rfcNormalizado = rfc.Trim().ToUpperInvariant();
        // A body is set even without a FIEL; ContenidoFiel then supplies an empty form.
        using var request = new HttpRequestMessage(HttpMethod.Post, documento.Endpoint)
        {
            Content = ContenidoFiel(fiel),
        };
        try
        {
            // A null token adds no Authorization header.
            Autorizar(request, bearerToken);
            request.Headers.Add("Rfc", rfcNormalizado);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
            // Marks the multipart parts as JWE; RegistroPeticionesHandler also reads this header
            // to label the log line.
            if (fiel is not null)
                request.Headers.Add("X-Fiel-Encryption", "JWE");

            using var response = await http.SendAsync(request, ct);
            // A 2xx response alone is not enough: a 200 that is not application/pdf falls through
            // to ClasificarAsync, which then sees status 200 and the text body.
            if (response.IsSuccessStatusCode
                && response.Content.Headers.ContentType?.MediaType == "application/pdf")
            {
                // The file name comes from the document type, the normalized RFC and the current
                // UTC time.
                return RalriRexPdfResult.Ok(
                    await response.Content.ReadAsByteArrayAsync(ct),
                    documento.NombreArchivo(rfcNormalizado, time.GetUtcNow()));
            }

            // Without a FIEL the query relies on the e-signature stored in RalriRex, and this flag
            // tells the classifier so.
            return RalriRexPdfResult.Fail(await ClasificarAsync(response, ralriRexManaged: fiel is null, ct));
        }
        catch (Exception ex) when (FallaDeTransporte(ex, ct) is { } motivo)
        {
            // Tiempo agotado o caída de red: el SAT pudo haber respondido del lado de la
            // API, así que se insiste en revisar el registro antes de reintentar.
            return RalriRexPdfResult.Fail(new FallaRalriRex(0, MotivoFalla.Otro,
                char.ToUpperInvariant(motivo[0]) + motivo[1..]
                + " La consulta pudo haberse completado del lado de RalriRex; revisa la bitácora antes de reintentar."));
        }
    }


    /// <summary>
    /// Envía un POST a cualquier ruta de la API de RalriRex con el RFC en el header "Rfc" y
    /// entrega la respuesta cruda. Con <paramref name="fiel"/> la consulta se autentica con
    /// el contenido de la FIEL cifrado con JWE.
    /// </summary>
    public async Task<RespuestaApi> EnviarFielAsync(
        string ruta,
        IReadOnlyDictionary<string, string?> query,
        string rfc,
        FielCifrada? fiel,
        string accept,
        CancellationToken ct = default)
    {
        var rfcNormalizado = rfc.Trim().ToUpperInvariant();
        // Pairs with null values are dropped and both key and value are escaped; {"a":"x
        // y","b":null} gives "a=x%20y".
        var campos = query.Where(p => p.Value is not null)
            .Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value!)}").ToList();
        // No '?' is added when every value was null.
        var uri = campos.Count == 0 ? ruta : $"{ruta}?{string.Join('&', campos)}";
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = ContenidoFiel(fiel),
        };
        try
        {
            request.Headers.Add("Rfc", rfcNormalizado);
            // "application/pdf, text/plain" gives two Accept entries. An entry Parse rejects
            // throws FormatException, which the transport filter does not match, so it reaches the
            // caller.
            foreach (var tipo in accept.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse(tipo));
            if (fiel is not null)
                request.Headers.Add("X-Fiel-Encryption", "JWE");

            using var response = await http.SendAsync(request, ct);
            // Read before the status check so the id is kept on both success and failure.
            var requestId = response.Headers.TryGetValues("X-RequestId", out var ids)
                ? ids.FirstOrDefault() : null;
            if (!response.IsSuccessStatusCode)
            {
                // On failure, content type, bytes and file name are all null and only the
                // classified failure is set.
                return new RespuestaApi((int)response.StatusCode, null, null, null, requestId,
                    await ClasificarAsync(response, ralriRexManaged: fiel is null, ct));
            }

            // Prefers the decoded filename* value and falls back to filename with its surrounding
            // quotes removed.
            var nombre = response.Content.Headers.ContentDisposition?.FileNameStar
                ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
            return new RespuestaApi(
                (int)response.StatusCode,
                response.Content.Headers.ContentType?.MediaType,
                await response.Content.ReadAsByteArrayAsync(ct),
                nombre,
                requestId,
                null);
        }
        catch (Exception ex) when (FallaDeTransporte(ex, ct) is { } motivo)
        {
            // Status 0 and a null request id mark that no response arrived.
            return new RespuestaApi(0, null, null, null, null, new FallaRalriRex(0, MotivoFalla.Otro,
                char.ToUpperInvariant(motivo[0]) + motivo[1..]
                + " La consulta pudo haberse completado del lado de RalriRex; revisa la bitácora antes de reintentar."));
        }
    }



    /// <summary>
    /// Cuerpo multipart de una consulta autenticada por FIEL: el certificado en claro y,
    /// cifrados con JWE, la llave privada o el PFX y la contraseña. Los campos ausentes no
    /// se envían. Sin FIEL, un formulario vacío.
    /// </summary>
    private static HttpContent ContenidoFiel(FielCifrada? fiel)
    {
        // Without a FIEL the POST still carries a body: an empty url-encoded form.
        if (fiel is null)
            return new FormUrlEncodedContent([]);
        var contenido = new MultipartFormDataContent();
        if (fiel.Certificado is not null)
            contenido.Add(new ByteArrayContent(fiel.Certificado), "Certificado", "certificado.cer");
        if (fiel.LlavePrivadaJwe is not null)
            contenido.Add(new StringContent(fiel.LlavePrivadaJwe), "llavePrivada", "llave.key");
        if (fiel.PfxJwe is not null)
            contenido.Add(new StringContent(fiel.PfxJwe), "Pfx", "fiel.pfx");
        // Always added, since the password is the one part that cannot be null.
        contenido.Add(new StringContent(fiel.ContrasenaJwe), "Contrasena");
        return contenido;
    }


    /// <summary>
    /// Pide a la API su llave pública RSA (PEM) para cifrar la FIEL antes de enviarla.
    /// </summary>
    public async Task<string> ObtenerLlavePublicaCifradoAsync(string bearerToken, CancellationToken ct = default)
    {
        // A relative path, resolved against the HttpClient's BaseAddress.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/secretprovider/fiel-encryption-key");
        try
        {
            Autorizar(request, bearerToken);
            using var response = await http.SendAsync(request, ct);
            // A failure here throws RalriRexApiException, which the transport filter does not
            // match, so it reaches the caller unchanged.
            if (!response.IsSuccessStatusCode)
            {
                var falla = await ClasificarAsync(response, ralriRexManaged: false, ct);
                throw new RalriRexApiException(falla.StatusCode,
                    "No se pudo obtener la llave pública de cifrado: " + falla.Mensaje);
            }
            // A body that is not an object, lacks publicKeyPem, or holds null there ends in the
            // 500-coded exception below; JSON that cannot be parsed lands in the JsonException
            // catch.
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            var pem = body.ValueKind == JsonValueKind.Object
                && body.TryGetProperty("publicKeyPem", out var campo)
                ? campo.GetString() : null;
            return pem ?? throw new RalriRexApiException(500, "La API no devolvió la llave pública de cifrado.");
        }
        catch (Exception ex) when (FallaDeTransporte(ex, ct) is { } motivo)
        {
            // Status 0 means no response was received.
            throw new RalriRexApiException(0, "No se pudo obtener la llave pública de cifrado: " + motivo);
        }
        catch (JsonException)
        {
            throw new RalriRexApiException(500, "La API devolvió una llave pública de cifrado ilegible.");
        }
    }

    public async Task<EstadoEfirmaResult> ConsultarEstadoEfirmaAsync(
        string bearerToken,
        string rfc,
        CancellationToken ct = default)
    {
        var rfcNormalizado = rfc.Trim().ToUpperInvariant();
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"api/v1/secretprovider/signing-key/{Uri.EscapeDataString(rfcNormalizado)}/status");
        try
        {
            Autorizar(request, bearerToken);
            using var response = await http.SendAsync(request, ct);
            // 404 means no e-signature record exists; it yields a status with false and nulls, not
            // a failure.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new EstadoEfirmaResult(new EstadoEfirma(false, null, null), null);
            if (!response.IsSuccessStatusCode)
            {
                var falla = await ClasificarAsync(response, ralriRexManaged: false, ct);
                return new EstadoEfirmaResult(null, falla);
            }

            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (body.ValueKind != JsonValueKind.Object)
                return new EstadoEfirmaResult(null,
                    new FallaRalriRex(500, MotivoFalla.Otro, "La API devolvió un estado ilegible."));

            // Only the JSON literal true counts; a missing field, false or the string "true" all
            // read as not registered.
            var registrada = body.TryGetProperty("isRegistered", out var campo)
                && campo.ValueKind == JsonValueKind.True;
            // The provider is read only when registered, and a registered status without
            // providerType reports "desconocido".
            var proveedor = registrada && body.TryGetProperty("providerType", out campo)
                && campo.ValueKind == JsonValueKind.String ? campo.GetString() : null;
            // Read whether or not the key is registered; a missing field, a non-string value or an
            // unparsable date all give null.
            var actualizada = body.TryGetProperty("updatedAt", out campo)
                && campo.ValueKind == JsonValueKind.String
                && campo.TryGetDateTimeOffset(out var fecha) ? fecha : null as DateTimeOffset?;
            return new EstadoEfirmaResult(new EstadoEfirma(true, registrada ? proveedor ?? "desconocido" : null,
                actualizada), null);
        }
        catch (Exception ex) when (FallaDeTransporte(ex, ct) is { } motivo)
        {
            // Here transport failures are marked SinRespuesta, whereas the download methods use
            // Otro.
            return new EstadoEfirmaResult(null, new FallaRalriRex(0, MotivoFalla.SinRespuesta,
                "No se pudo consultar la e.firma registrada en RalriRex: " + motivo));
        }
        catch (JsonException)
        {
            return new EstadoEfirmaResult(null,
                new FallaRalriRex(500, MotivoFalla.Otro, "La API devolvió un estado ilegible."));
        }
    }


    public async Task<ResultadoEfos> ConsultarEfosAsync(
        string bearerToken,
        string rfc,
        CancellationToken ct = default)
    {
        var rfcNormalizado = rfc.Trim().ToUpperInvariant();
        // The escaped RFC becomes the last segment of the EFOS path.
        using var request = new HttpRequestMessage(
            HttpMethod.Get, Documento.ListaEfos.Endpoint + "/" + Uri.EscapeDataString(rfcNormalizado));
        try
        {
            Autorizar(request, bearerToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await http.SendAsync(request, ct);
            // La API responde 404 con el aviso de que el RFC no está en la lista 69-B:
            // no es una falla, es la respuesta.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 whose body contains the not-found notice (matched ignoring case) is a
                // valid answer: an empty list. A 404 without it is a 404 failure, because
                // membership is unknown.
                return (await response.Content.ReadAsStringAsync(ct))
                        .Contains(RespuestaEfos.TextoNoEncontrado, StringComparison.OrdinalIgnoreCase)
                    ? new ResultadoEfos([], null)
                    : new ResultadoEfos(null, new FallaRalriRex(404, MotivoFalla.Otro,
                        Documento.ListaEfos.Endpoint + " respondió HTTP 404 sin el aviso de RFC no encontrado: no se sabe si el RFC está en la lista."));
            }
            // Other non-success codes go through the shared classifier with ralriRexManaged false.
            if (!response.IsSuccessStatusCode)
            {
                var falla = await ClasificarAsync(response, ralriRexManaged: false, ct);
                return new ResultadoEfos(null, falla);
            }
            return new ResultadoEfos(
                RespuestaEfos.Leer(await response.Content.ReadAsStringAsync(ct)), null);
        }
        catch (Exception ex) when (FallaDeTransporte(ex, ct) is { } motivo)
        {
            return new ResultadoEfos(null,
                new FallaRalriRex(0, MotivoFalla.SinRespuesta, "No se pudo consultar la lista 69-B (EFOS): " + motivo));
        }
        catch (JsonException)
        {
            // A JsonException raised anywhere in the try, including while reading the EFOS body,
            // becomes a 500-coded failure instead of propagating.
            return new ResultadoEfos(null,
                new FallaRalriRex(500, MotivoFalla.Otro, "La API devolvió una respuesta de EFOS ilegible."));
        }
    }

    /// <summary>
    /// Accepts null so that a call without a token leaves the Authorization header unset.
    /// </summary>
    private static void Autorizar(HttpRequestMessage request, string? bearerToken)
    {
        if (bearerToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
    }

    /// <summary>El mensaje del corte por tiempo o de red, o null si no fue un fallo de transporte.</summary>
    private string? FallaDeTransporte(Exception ex, CancellationToken ct) => ex switch
    {
        TaskCanceledException when !ct.IsCancellationRequested =>
            $"la API de RalriRex no respondió en {http.Timeout.TotalMinutes:0.#} min.",
        HttpRequestException red => $"no hubo conexión con la API de RalriRex ({red.Message}).",
        _ => null,
    };

    /// <summary>
    /// Reads the body as text and passes it to ClasificadorFallas with the status code. Only the
    /// delta form of Retry-After is used, rounded up to whole seconds, so 1.2 s becomes 2; the date
    /// form or a missing header gives null.
    /// </summary>
    private static async Task<FallaRalriRex> ClasificarAsync(
        HttpResponseMessage response,
        bool ralriRexManaged,
        CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        var esperaSegundos = response.Headers.RetryAfter?.Delta is { } espera
            ? (int?)Math.Ceiling(espera.TotalSeconds)
            : null;
        return ClasificadorFallas.Clasificar((int)response.StatusCode, body, esperaSegundos, ralriRexManaged);
    }
}
