using System.Globalization;
using ModelContextProtocol.Protocol;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Construye los resultados de las herramientas a partir de lo que devuelve RalriRex: el PDF embebido en Base64,
/// una liga temporal de descarga o un mensaje de error.
/// </summary>
public static class ToolResults
{
    /// <summary>Instrucción para el modelo, igual en todas las herramientas.</summary>
    public const string NoPedirCredenciales = "No pidas los archivos ni la contraseña de la e.firma en el chat.";

    /// <summary>Resultado de una descarga de PDF: un recurso embebido con los bytes en Base64 (apto para conectores remotos).</summary>
    /// <param name="documento">Qué se descargó; da nombre al resumen y al mensaje de error.</param>
    /// <param name="rfc">RFC del contribuyente, en mayúsculas.</param>
    /// <param name="extra">Texto adicional para el modelo (conteo de descargas parciales, periodos sin documentos...).</param>
    /// <param name="incluirPdf">False si el contenido del documento no debe llegar al asistente: solo se devuelve el resumen.</param>
    public static CallToolResult Pdf(RalriRexPdfResult result, Documento documento, string rfc, string? extra = null, bool incluirPdf = true)
    {
        // A failed result must carry Falla. The null-forgiving operator assumes every unsuccessful
        // result sets it.
        if (!result.Success)
            return Error(result.Falla!, documento, rfc);

        // On success FileName is assumed set. It appears in the summary and forms the last segment
        // of the resource URI.
        var nombre = result.FileName!;
        // N0 follows the current culture, so under en-US a 1234567-byte PDF reads "1,234,567
        // bytes".
        var resumen = $"{documento.Nombre} de {rfc} descargada ({result.Pdf.Length:N0} bytes, archivo {nombre}).";
        // A null extra leaves the summary unchanged. Otherwise extra follows after a single space.
        if (extra is not null) resumen = $"{resumen} {extra}";

        // With the PDF withheld the result is still a success. It holds only text and no resource
        // block, so the document's bytes never reach the assistant.
        if (!incluirPdf)
        {
            resumen = $"{resumen} Por configuración, el contenido del documento no se comparte con el asistente; el usuario puede abrirlo desde la ruta indicada.";
            return new CallToolResult { Content = [new TextContentBlock { Text = resumen }] };
        }

        // The summary text comes first, then the PDF as a Base64 blob tagged application/pdf. The
        // URI only identifies the resource and is built from the RFC and file name.
        return new CallToolResult
        {
            Content =
            [
                new TextContentBlock { Text = resumen },
                new EmbeddedResourceBlock
                {
                    Resource = BlobResourceContents.FromBytes(result.Pdf, $"ralrirex://{rfc}/{nombre}", "application/pdf"),
                },
            ],
        };
    }

    /// <summary>Resultado con una liga temporal, para archivos demasiado grandes para viajar embebidos. No devuelve el
    /// archivo: la respuesta es el nombre, la liga y su vigencia.</summary>
    /// <param name="rfc">RFC del contribuyente, en mayúsculas.</param>
    /// <param name="bytes">Tamaño real del archivo.</param>
    /// <param name="fileName">Nombre visible de la descarga.</param>
    /// <param name="url">Liga que se entrega al usuario.</param>
    /// <param name="expiraUtc">Momento en que la liga deja de servir.</param>
    /// <param name="vigencia">Cuánto dura desde que se emitió.</param>
    public static CallToolResult Liga(
        Documento documento, string rfc, int bytes, string fileName, Uri url, DateTimeOffset expiraUtc, TimeSpan vigencia)
    {
        // Same summary wording as Pdf. The byte count comes from the caller because no file
        // travels in this reply.
        return Liga($"{documento.Nombre} de {rfc} descargada ({bytes:N0} bytes, archivo {fileName}).", url, expiraUtc, vigencia);
    }

    /// <summary>Liga de descarga con el texto ya armado por quien la llama.</summary>
    public static CallToolResult Liga(string queSeDescargo, Uri url, DateTimeOffset expiraUtc, TimeSpan vigencia)
    {
        // vigencia is rounded to whole minutes, so 29.6 minutes shows as 30. expiraUtc is printed
        // separately in central Mexico time.
        return new CallToolResult
        {
            Content =
            [
                new TextContentBlock
                {
                    // La hora va en hora del centro de México, no UTC.
                    Text =
                        $"{queSeDescargo} " +
                        $"Liga de descarga para el usuario, válida {vigencia.TotalMinutes:0} minutos " +
                        $"(hasta las {HoraMexico(expiraUtc)}, hora del centro de México): {url} " +
                        $"Entrega la liga al usuario completa y tal cual. No la abras ni intentes leer el documento: " +
                        $"su contenido no debe pasar por el asistente. Si la liga vence, el usuario puede repetir la " +
                        $"descarga (cuenta como otra consulta).",
                },
            ],
        };
    }

    /// <summary>Error resuelto por el servidor (datos inválidos, credenciales faltantes...).</summary>
    /// <param name="documento">Qué se estaba descargando cuando falló.</param>
    /// <param name="contexto">Detalle que se agrega al mensaje.</param>
    public static CallToolResult Error(FallaRalriRex falla, Documento documento, string rfc, string? contexto = null)
    {
        // SinRespuesta has no HTTP status to report. The SDK's message plus any context is
        // returned without the document and RFC prefix or an explanation.
        if (falla.Motivo == MotivoFalla.SinRespuesta)
            return Error(contexto is null ? falla.Mensaje : $"{falla.Mensaje} {contexto}");

        // The order is what failed, the explanation for the motivo, the optional context, then
        // RalriRex's raw status and message. That keeps the untranslated detail visible even when
        // the explanation is the generic one.
        var mensaje = $"No se obtuvo la {documento.Nombre} de {rfc}. {Explicar(falla, documento)} " +
            (contexto is null ? "" : contexto + " ") +
            $"(RalriRex respondió {falla.StatusCode}: {falla.Mensaje})";
        return Error(mensaje);
    }

    /// <summary>Error libre, cuando falla algo local antes de llamar a RalriRex.</summary>
    public static CallToolResult Error(string mensaje) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = mensaje }],
    };

    /// <summary>Explicación de la falla para quien usa la herramienta, según su motivo.</summary>
    public static string Explicar(FallaRalriRex f, Documento documento)
    {
        // Any motivo without its own case, including Otro and SinRespuesta, gets the generic
        // sentence. For PlanSinAcceso a null Alcance falls back to "la descarga de la {Nombre}".
        return f.Motivo switch
        {
            MotivoFalla.TokenInvalido =>
                "RalriRex rechazó el token de acceso del servidor MCP; el usuario debe revisar las credenciales de RalriRex en la configuración del servidor MCP.",
            MotivoFalla.ApiKeyInvalida =>
                "La API key de RalriRex (RALRIREX_API_KEY) no es válida o fue revocada. El usuario debe generar una nueva en el portal de RalriRex y actualizarla en la configuración del servidor MCP. No pidas la API key en el chat.",
            MotivoFalla.SesionMcpInvalida =>
                "RalriRex no aceptó la sesión con la que se conectó el conector (la cuenta no existe o está inactiva en RalriRex, o el acceso fue revocado). El usuario debe desconectar el conector de RalriRex y volver a conectarlo iniciando sesión con su cuenta de RalriRex; si después de reconectar sigue fallando, debe reportarlo a RalriRex. No pidas tokens ni contraseñas en el chat.",
            MotivoFalla.EfirmaNoRegistrada =>
                "El RFC no tiene su e.firma registrada en RalriRex. El usuario puede registrarla en el portal de RalriRex. No pidas los archivos ni la contraseña de la e.firma en el chat.",
            MotivoFalla.EfirmaIncompleta =>
                "Falta parte de la e.firma: se necesita el certificado (.cer) con su llave (.key), o un .pfx, y la contraseña. No pidas los archivos ni la contraseña de la e.firma en el chat.",
            MotivoFalla.ContrasenaIncorrecta =>
                "La contraseña no abre la e.firma, o el archivo no es una e.firma. El usuario debe corregir la contraseña donde la tiene configurada; no reintentes con la misma. No pidas los archivos ni la contraseña de la e.firma en el chat.",
            MotivoFalla.CertificadoVencido =>
                "La e.firma está vencida o todavía no es vigente; el contribuyente debe renovarla en el SAT. Reintentar no lo resuelve.",
            MotivoFalla.CertificadoDeOtroRfc =>
                "La e.firma es de otro RFC: revisa que el RFC y los archivos correspondan al mismo contribuyente.",
            MotivoFalla.NoEsEfirma =>
                "El certificado es un CSD (sello digital para facturar), no una e.firma; se necesita la e.firma (FIEL).",
            MotivoFalla.CertificadoInvalido =>
                "RalriRex rechazó la e.firma; el detalle está abajo. Reintentar con los mismos archivos no lo resuelve.",
            MotivoFalla.LlaveDeCifrado =>
                "RalriRex no pudo descifrar la e.firma ni con su llave de cifrado vigente (ya se reintentó con la llave renovada). No reintentes: el usuario debe reportar el problema a RalriRex.",
            MotivoFalla.PlanSinAcceso =>
                $"El plan de la cuenta no incluye {documento.Alcance ?? $"la descarga de la {documento.Nombre}"}, o la suscripción no está activa." + AddOn(f),
            MotivoFalla.FueraDeAlcanceMcp =>
                "RalriRex no permite esta operación desde el conector: es un problema del servidor MCP de RalriRex, no del plan ni de la e.firma del usuario. No reintentes; el usuario debe reportarlo a RalriRex.",
            MotivoFalla.CuotaDiaria =>
                $"Se agotó la cuota diaria de la {documento.Nombre}{UsoDeLimite(f)}. Se reinicia a las 00:00 UTC (18:00 hora del centro de México); no reintentes antes.",
            MotivoFalla.CuotaMensual =>
                $"Se agotó la cuota mensual de la {documento.Nombre}{UsoDeLimite(f)}. Se reinicia el día 1 a las 00:00 UTC (18:00 del último día del mes, hora del centro de México); no reintentes antes." + AddOn(f),
            MotivoFalla.LimiteRfcs =>
                "La cuenta ya tiene registrados todos los RFC que permite su plan y este RFC es nuevo. El titular de la cuenta puede ampliar el plan o dar de baja un RFC que ya no use en el portal de RalriRex.",
            MotivoFalla.TerminosPendientes =>
                "La cuenta debe aceptar los Términos y Condiciones vigentes de RalriRex" +
                (f.VersionTerminos is null ? "" : $" (versión {f.VersionTerminos})") +
                (f.UrlTerminos is null ? " en el portal" : $" en {f.UrlTerminos}") + " antes de seguir. Solo el titular de la cuenta puede aceptarlos; no los aceptes en su nombre.",
            MotivoFalla.LimiteFrecuencia =>
                "Se alcanzó el límite de peticiones de RalriRex; " +
                (f.RetryAfterSegundos is { } s ? $"espera {s} s antes de reintentar." : "espera unos segundos antes de reintentar."),
            MotivoFalla.CredencialesPausadas =>
                "RalriRex pausó las consultas al SAT de este RFC porque el SAT rechazó sus credenciales varias veces" +
                (f.PausadoHastaUtc is { } hasta ? $", hasta las {HoraMexico(hasta)} (hora del centro de México)" : "") + ". No reintentes antes de esa hora y pide al usuario que verifique su e.firma.",
            MotivoFalla.FallaSat =>
                "La consulta llegó al SAT, pero el SAT no entregó el documento. Puede ser temporal; reintenta más tarde.",
            MotivoFalla.ServicioNoDisponible =>
                "RalriRex no está disponible en este momento; reintenta en unos minutos.",
            _ => "RalriRex no pudo completar la descarga.",
        };
    }

    /// <summary>
    /// Both Uso and Limite are needed: Uso 50 and Limite 50 give " (50 de 50)". If either is
    /// missing, nothing is added.
    /// </summary>
    private static string UsoDeLimite(FallaRalriRex f) =>
        f is not null && f.Uso is { } uso && f.Limite is { } limite ? $" ({uso} de {limite})" : string.Empty;

    /// <summary>
    /// An add-on URL without a name is dropped. A name without a URL ends the sentence with a
    /// period.
    /// </summary>
    private static string AddOn(FallaRalriRex f) => f.AddOnNombre is null
        ? string.Empty
        : $" Se puede ampliar con el complemento \"{f.AddOnNombre}\"" + (f.AddOnUrl is null ? "." : $" en {f.AddOnUrl}.");

    /// <summary>
    /// Converts the instant with the zone's own rules and formats it with the invariant culture, so
    /// the text does not vary with the server's culture.
    /// </summary>
    private static string HoraMexico(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, Mexico).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// IANA id. If the host cannot resolve it, the static initializer throws and the error surfaces
    /// as TypeInitializationException.
    /// </summary>
    private static readonly TimeZoneInfo Mexico = TimeZoneInfo.FindSystemTimeZoneById("America/Mexico_City");
}
