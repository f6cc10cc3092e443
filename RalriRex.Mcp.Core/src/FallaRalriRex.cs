/*
 * Turns a failed RalriRex API call (HTTP status, raw body and an optional Retry-After header
 * value) into a FallaRalriRex. Clasificar parses the body as JSON only when it looks like an
 * object, and Mensaje derives a readable message from it. Motivo then picks a MotivoFalla from the
 * status, that message and some JSON fields, and only the extra fields that belong to that motive
 * are filled in. The helpers Tiene, Entero and Texto return false or null when the root is not a
 * JSON object or a value has the wrong kind, so the whole path still works on plain-text or empty
 * bodies.
 */
using System.Text.Json;

namespace RalriRex.Mcp.Core;

/// <param name="StatusCode">HTTP devuelto por RalriRex; 0 cuando no se pudo llegar (red, TLS, timeout).</param>
public sealed record FallaRalriRex(int StatusCode, MotivoFalla Motivo, string Mensaje)
{
    /// <summary>Espera que pidió la API, del cuerpo o del encabezado <c>Retry-After</c>.</summary>
    public int? RetryAfterSegundos { get; init; }

    /// <summary>Solo en <see cref="MotivoFalla.CredencialesPausadas"/>.</summary>
    public DateTimeOffset? PausadoHastaUtc { get; init; }

    /// <summary>Solo en <see cref="MotivoFalla.TerminosPendientes"/>.</summary>
    public string? UrlTerminos { get; init; }

    /// <summary>Solo en <see cref="MotivoFalla.TerminosPendientes"/>.</summary>
    public string? VersionTerminos { get; init; }

    /// <summary>En <see cref="MotivoFalla.CuotaDiaria"/>, <see cref="MotivoFalla.CuotaMensual"/> y <see cref="MotivoFalla.PlanSinAcceso"/>.</summary>
    public int? Limite { get; init; }

    /// <summary>En <see cref="MotivoFalla.CuotaDiaria"/>, <see cref="MotivoFalla.CuotaMensual"/> y <see cref="MotivoFalla.PlanSinAcceso"/>.</summary>
    public int? Uso { get; init; }

    /// <summary>En <see cref="MotivoFalla.PlanSinAcceso"/> y <see cref="MotivoFalla.CuotaMensual"/>: hay un add-on que destraba facturas.</summary>
    public string? AddOnNombre { get; init; }

    /// <summary>En <see cref="MotivoFalla.PlanSinAcceso"/> y <see cref="MotivoFalla.CuotaMensual"/>.</summary>
    public string? AddOnUrl { get; init; }
}

/// <summary>
/// Traduce el cuerpo de error de la API, junto con el código HTTP, a un <see cref="MotivoFalla"/>.
/// </summary>
public static class ClasificadorFallas
{
    /// <summary>Inicio del mensaje cuando la API no pudo descifrar el contenido JWE.</summary>
    public const string PrefijoErrorDescifrado = "No se pudo desencriptar el contenido JWE";

    /// <summary>Mensaje del 401 cuando la <c>X-API-Key</c> no es válida.</summary>
    public const string TextoApiKeyInvalida = "Invalid key";

    /// <summary>Campo <c>code</c> del 403 cuando el token no tiene el alcance del MCP.</summary>
    public const string CodigoFueraDeAlcanceMcp = "MCP_SCOPE";

    /// <summary>Mensaje del 401 cuando el access token no sirve para el MCP.</summary>
    public const string TextoSesionMcpInvalida = "El access token no es válido para el MCP de RalriRex";

    /// <summary>
    /// Caps a plain-text body used as the message: a 2,000-character HTML error page keeps only its
    /// first 500 characters.
    /// </summary>
    private const int MaxMensaje = 500;

    /// <summary>
    /// A status of 0 or below stands for no response at all. retryAfterHeader is only a fallback
    /// for a missing body field.
    /// </summary>
    public static FallaRalriRex Clasificar(int status, string? cuerpo, int? retryAfterHeader, bool ralriRexManaged)
    {
        JsonElement? json = null;
        var texto = (cuerpo ?? string.Empty).Trim();
        // Only bodies starting with '{' are parsed. Malformed JSON is swallowed, and json stays
        // null, so classification falls back to the status and the plain text.
        if (texto.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(texto);
                // The clone is needed because the document is disposed when the using block ends,
                // and the root element is read later.
                json = doc.RootElement.Clone();
            }
            catch (JsonException) { }
        }

        // The message must be built before the motive, since Motivo matches on its prefixes.
        var mensaje = Mensaje(status, texto, json);
        // The body's retryAfterSeconds wins over the header value when both are present.
        var falla = new FallaRalriRex(status, Motivo(status, mensaje, json, ralriRexManaged), mensaje)
        {
            RetryAfterSegundos = Entero(json, "retryAfterSeconds") ?? retryAfterHeader,
        };
        // Each arm copies the record with with, adding only that motive's fields. The add-on name
        // and URL come from the nested addOnDisponible object. A blockedUntilUtc without an offset
        // is taken as UTC, and an unparseable one leaves PausadoHastaUtc null.
        return falla.Motivo switch
        {
            MotivoFalla.CuotaDiaria => falla with
            {
                Limite = Entero(json, "dailyLimit"),
                Uso = Entero(json, "dailyUsage"),
            },
            MotivoFalla.PlanSinAcceso or MotivoFalla.CuotaMensual => falla with
            {
                Limite = Entero(json, "monthlyLimit"),
                Uso = Entero(json, "monthlyUsage"),
                AddOnNombre = Texto(json, "addOnDisponible", "nombre"),
                AddOnUrl = Texto(json, "addOnDisponible", "url"),
            },
            MotivoFalla.TerminosPendientes => falla with
            {
                UrlTerminos = Texto(json, "acceptUrl"),
                VersionTerminos = Texto(json, "currentVersion"),
            },
            MotivoFalla.CredencialesPausadas => falla with
            {
                PausadoHastaUtc = Texto(json, "blockedUntilUtc") is { } hasta
                    && DateTimeOffset.TryParse(hasta, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out var fecha)
                    ? fecha : null,
            },
            _ => falla,
        };
    }

    /// <summary>
    /// Arms are tried top to bottom and the first match wins. A 403 with code MCP_SCOPE is
    /// FueraDeAlcanceMcp even if it also carries acceptUrl. Statuses or 400 messages matching
    /// nothing, such as 404, end as Otro.
    /// </summary>
    private static MotivoFalla Motivo(int status, string mensaje, JsonElement? json, bool ralriRexManaged)
    {
        // Both matchers are ordinal and case-insensitive, so "invalid key" also gives
        // ApiKeyInvalida.
        bool Empieza(string prefijo) => mensaje.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase);
        bool Contiene(string parte) => mensaje.Contains(parte, StringComparison.OrdinalIgnoreCase);

        // A 401 whose message starts with neither known text is TokenInvalido. The "Certificado
        // inválido" checks go from most to least specific, so a message naming another RFC and an
        // expiry is CertificadoDeOtroRfc.
        return status switch
        {
            <= 0 => MotivoFalla.SinRespuesta,
            401 when Empieza(TextoSesionMcpInvalida) => MotivoFalla.SesionMcpInvalida,
            401 when !Empieza(TextoApiKeyInvalida) => MotivoFalla.TokenInvalido,
            401 => MotivoFalla.ApiKeyInvalida,
            403 when Texto(json, "code") == CodigoFueraDeAlcanceMcp => MotivoFalla.FueraDeAlcanceMcp,
            403 when Tiene(json, "acceptUrl") || Tiene(json, "currentVersion") => MotivoFalla.TerminosPendientes,
            403 when Empieza("Límite diario") => MotivoFalla.CuotaDiaria,
            403 when Empieza("Límite mensual") => MotivoFalla.CuotaMensual,
            403 => MotivoFalla.PlanSinAcceso,
            429 when Texto(json, "limitType") == "credentials" => MotivoFalla.CredencialesPausadas,
            429 => MotivoFalla.LimiteFrecuencia,
            400 when Empieza(PrefijoErrorDescifrado) => MotivoFalla.LlaveDeCifrado,
            400 when Contiene("signing-key/store") || Contiene("no tiene configurada una llave de firma") || Contiene("en el vault de RalriRex")
                => ralriRexManaged ? MotivoFalla.EfirmaNoRegistrada : MotivoFalla.EfirmaIncompleta,
            400 when Empieza("Se debe enviar") => ralriRexManaged ? MotivoFalla.EfirmaNoRegistrada : MotivoFalla.EfirmaIncompleta,
            400 when Empieza("El certificado enviado es un CSD") => MotivoFalla.NoEsEfirma,
            400 when Empieza("Certificado no pudo ser cargado") || Contiene("Invalid password") => MotivoFalla.ContrasenaIncorrecta,
            400 when Empieza("Certificado inválido") && Contiene("no corresponde a RFC") => MotivoFalla.CertificadoDeOtroRfc,
            400 when Empieza("Certificado inválido") && (Contiene("expir") || Contiene("Valido desde") || Contiene("not yet valid")) => MotivoFalla.CertificadoVencido,
            400 when Empieza("Certificado inválido") => MotivoFalla.CertificadoInvalido,
            400 when Empieza("No se pudo descargar") => MotivoFalla.FallaSat,
            400 when Empieza("No se pueden agregar más RFCs") => MotivoFalla.LimiteRfcs,
            >= 500 => MotivoFalla.ServicioNoDisponible,
            _ => MotivoFalla.Otro,
        };
    }

    /// <summary>
    /// Texto legible del cuerpo: los errores de validación, o <c>message</c>, <c>detail</c> o
    /// <c>title</c>, o el cuerpo mismo recortado.
    /// </summary>
    private static string Mensaje(int status, string texto, JsonElement? json)
    {
        // An empty body yields, for example, "HTTP 502 sin detalle."
        if (string.IsNullOrWhiteSpace(texto)) return $"HTTP {status} sin detalle.";

        if (json is { ValueKind: JsonValueKind.Object } o)
        {
            // A validation dictionary such as {"errors":{"Rfc":["Requerido","Formato"]}} becomes
            // "Validación: Rfc: Requerido Formato", and it takes precedence over message, detail
            // and title.
            if (o.TryGetProperty("errors", out var errores) && errores.ValueKind == JsonValueKind.Object)
            {
                var campos = errores.EnumerateObject().Select(e =>
                    e.Name + ": " + string.Join(" ", e.Value.EnumerateArray().Select(m => m.GetString())));
                return "Validación: " + string.Join("; ", campos);
            }

            // The first string-valued field in this order wins. Non-string values are skipped.
            foreach (var campo in new[] { "message", "detail", "title" })
                if (o.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String)
                    return v.GetString()!;
        }

        // Surrounding quotes are stripped, so a body that is a bare JSON string is read as its
        // text and can match Motivo's prefixes.
        texto = texto.Trim('"');
        return texto.Length <= MaxMensaje ? texto : texto[..MaxMensaje];
    }

    /// <summary>
    /// An explicit JSON null counts as absent.
    /// </summary>
    private static bool Tiene(JsonElement? json, string propiedad) =>
        json is { ValueKind: JsonValueKind.Object } o &&
        o.TryGetProperty(propiedad, out var v) && v.ValueKind != JsonValueKind.Null;

    /// <summary>
    /// Only numbers that fit in Int32 are accepted. 3.5, "10" or a value beyond the Int32 range
    /// give null.
    /// </summary>
    private static int? Entero(JsonElement? json, string propiedad) =>
        json is { ValueKind: JsonValueKind.Object } o &&
        o.TryGetProperty(propiedad, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n : null;

    /// <summary>
    /// Follows a property path, for example ("addOnDisponible", "nombre"), and returns the final
    /// value only if it is a string.
    /// </summary>
    private static string? Texto(JsonElement? json, params string[] ruta)
    {
        if (json is not { ValueKind: JsonValueKind.Object } o) return null;
        var actual = o;
        // Every intermediate step must be an object that has the next property; otherwise the
        // result is null.
        foreach (var nombre in ruta)
            if (actual.ValueKind != JsonValueKind.Object || !actual.TryGetProperty(nombre, out actual))
                return null;
        return actual.ValueKind == JsonValueKind.String ? actual.GetString() : null;
    }
}
