/*
 * Turns raw client filter arguments for a SAT invoice download into a normalized FiltroFacturas,
 * or returns a Spanish error message for the first invalid argument. Type and status are
 * normalized first. A non-blank UUID then selects a single-invoice filter and the dates are
 * ignored; otherwise both dates are parsed and checked for order and span. The constants give the
 * request path, the Accept header and the date format that FiltroFacturas.Query writes.
 */
using System.Globalization;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Descarga masiva de facturas (CFDI) del SAT con la e.firma.
/// </summary>
/// <remarks>
/// La solicitud se crea con <c>GET /api/v2/Consultar/facfiel</c> y los parámetros de <see cref="FiltroFacturas.Query"/>.
/// </remarks>
public static class ConsultaFacturas
{
    public const string Ruta = "api/v2/Consultar/facfiel";
    public const string Accept = "application/json, text/plain";
    public const string FormatoFechaApi = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Rango máximo aceptado: 365 días.</summary>
    public const int MaxDiasRango = 365;

    /// <summary>
    /// Valida los filtros que dará el cliente y construye el <see cref="FiltroFacturas"/>.
    /// </summary>
    /// <returns>El mensaje de error en español comprensible para el cliente, o <c>null</c> si el filtro es válido.</returns>
    public static string? Validar(
        string? tipo,
        string? fechaInicial,
        string? fechaFinal,
        string? uuid,
        string? estatus,
        bool incluirPdf,
        out FiltroFacturas? filtro)
    {
        // The out value stays null on every error return, so callers must check the message before
        // using it.
        filtro = null;

        // A null type defaults to received invoices, and both the feminine and masculine Spanish
        // plurals map to the masculine form sent to the API.
        var tipoSat = (tipo ?? "recibidas").Trim().ToLowerInvariant() switch
        {
            "recibidas" or "recibidos" => "recibidos",
            "emitidas" or "emitidos" => "emitidos",
            _ => null,
        };
        if (tipoSat == null)
            return $"tipo='{tipo}' no es válido; usa recibidas o emitidas.";

        // Either the word or the numeric code is accepted: todas maps to -1, vigentes to 1 and
        // canceladas to 0, and a null status means all.
        var codigoEstatus = (estatus ?? "todas").Trim().ToLowerInvariant() switch
        {
            "todas" or "-1" => -1,
            "vigentes" or "1" => 1,
            "canceladas" or "0" => 0,
            _ => (int?)null,
        };
        if (codigoEstatus == null)
            return $"estatus='{estatus}' no es válido; usa todas, vigentes o canceladas.";

        if (!string.IsNullOrWhiteSpace(uuid))
        {
            // TryParse also accepts other GUID layouts, such as braces or no hyphens, and the
            // folio is then rewritten as hyphenated uppercase before it is stored.
            if (!Guid.TryParse(uuid.Trim(), out var folio))
                return $"uuid='{uuid}' no es un folio fiscal (UUID) válido, por ejemplo 6F9619FF-8B86-D011-B42D-00C04FC964FF.";

            filtro = new FiltroFacturas(
                Tipo: tipoSat,
                Desde: null,
                Hasta: null,
                Uuid: folio.ToString("D").ToUpperInvariant(),
                Estatus: codigoEstatus.Value,
                IncluirPdf: incluirPdf);
            return null;
        }

        if (string.IsNullOrWhiteSpace(fechaInicial) || string.IsNullOrWhiteSpace(fechaFinal))
            return "Indica fecha_inicial y fecha_final (yyyy-MM-dd), o el uuid de una factura.";

        if (!DateOnly.TryParseExact(fechaInicial.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var desde))
            return $"fecha_inicial='{fechaInicial}' no tiene el formato yyyy-MM-dd.";
        if (!DateOnly.TryParseExact(fechaFinal.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hasta))
            return $"fecha_final='{fechaFinal}' no tiene el formato yyyy-MM-dd.";
        if (desde > hasta)
            return "fecha_inicial no puede ser posterior a fecha_final.";

        // The span runs from the start of the first day to 23:59:59 of the last day. So 2023-01-01
        // to 2023-12-31 gives about 364.99 days and passes, while 2024-01-01 to 2024-12-31 gives
        // about 365.99 days and is rejected.
        var dias = (hasta.ToDateTime(new TimeOnly(23, 59, 59)) - desde.ToDateTime(TimeOnly.MinValue)).TotalDays;
        if (dias > MaxDiasRango)
            return $"El rango de fechas no puede pasar de {MaxDiasRango} días; divídelo en varias descargas.";

        filtro = new FiltroFacturas(
            Tipo: tipoSat,
            Desde: desde,
            Hasta: hasta,
            Uuid: null,
            Estatus: codigoEstatus.Value,
            IncluirPdf: incluirPdf);
        return null;
    }
}
