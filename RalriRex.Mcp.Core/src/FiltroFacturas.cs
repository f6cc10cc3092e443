/*
 * Holds an already validated download filter and derives from it the API query parameters plus
 * Spanish texts for messages, logs and zip names. A non-null Uuid selects the single-invoice form
 * in every member; otherwise Desde and Hasta are dereferenced as set, which Validar guarantees.
 * SoloDatos is init-only and, when true, switches off both the comprobante and the PDF download.
 */
using System.Globalization;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Filtro validado de una descarga de facturas: por rango de fechas o por UUID.
/// </summary>
public sealed record FiltroFacturas(
    string Tipo,
    DateOnly? Desde,
    DateOnly? Hasta,
    string? Uuid,
    int Estatus,
    bool IncluirPdf)
{
    /// <summary>Sólo se piden los datos, sin descargar los comprobantes.</summary>
    public bool SoloDatos { get; init; }

    /// <summary>Parámetros de la petición que crea la solicitud.</summary>
    public Dictionary<string, string?> Query(string? requestId = null)
    {
        var query = new Dictionary<string, string?>
        {
            ["tipo"] = Tipo,
            ["estatusFactura"] = Estatus.ToString(CultureInfo.InvariantCulture),
            ["descargaComprobantes"] = SoloDatos ? "false" : "true",
            ["descargaPdfs"] = !SoloDatos && IncluirPdf ? "true" : "false",
            ["solicitaMetadata"] = "false",
            ["requestId"] = requestId,
        };

        if (Uuid != null)
        {
            query["tipoBusqueda"] = "UUID";
            query["UUID"] = Uuid;
        }
        else
        {
            query["tipoBusqueda"] = "Fecha";
            // Dates widen to whole days: a Desde of 2024-03-01 becomes 2024-03-01 00:00:00, and a
            // Hasta of 2024-03-31 becomes 2024-03-31 23:59:59.
            query["fecha_inicial"] = Desde!.Value.ToDateTime(TimeOnly.MinValue).ToString(ConsultaFacturas.FormatoFechaApi, CultureInfo.InvariantCulture);
            query["fecha_final"] = Hasta!.Value.ToDateTime(new TimeOnly(23, 59, 59)).ToString(ConsultaFacturas.FormatoFechaApi, CultureInfo.InvariantCulture);
        }

        return query;
    }

    /// <summary>
    /// Maps the API's masculine type back to the feminine word used in user-facing texts.
    /// </summary>
    public string TipoTexto => Tipo == "emitidos" ? "emitidas" : "recibidas";

    /// <summary>
    /// -1, and any other unlisted value, reads as both statuses.
    /// </summary>
    private string EstatusTexto => Estatus switch
    {
        0 => "canceladas",
        1 => "vigentes",
        _ => "vigentes y canceladas",
    };

    public string Descripcion => Uuid == null
        ? $"facturas {TipoTexto} del {Desde:yyyy-MM-dd} al {Hasta:yyyy-MM-dd} ({EstatusTexto})"
        : "factura " + TipoTexto + " con UUID " + Uuid;

    /// <summary>
    /// The day count is inclusive, so a range from 2024-03-01 to 2024-03-31 logs 31 días.
    /// </summary>
    public string ParaLog => Uuid == null
        ? $"{TipoTexto}, rango de {Hasta!.Value.DayNumber - Desde!.Value.DayNumber + 1} días{(SoloDatos ? ", solo datos" : IncluirPdf ? ", con PDF" : "")}"
        : TipoTexto + ", por UUID" + (SoloDatos ? ", solo datos" : "");

    public string SinResultados(string rfc) => SoloDatos
        ? $"El SAT no tiene {Descripcion} de {rfc}."
        : $"El SAT no tiene {Descripcion} de {rfc}: no se descargó ningún archivo.";

    public string NombreZip(string rfc) => Uuid == null
        ? $"Facturas_{rfc}_{TipoTexto}_{Desde:yyyy-MM-dd}_{Hasta:yyyy-MM-dd}.zip"
        : $"Facturas_{rfc}_{TipoTexto}_{Uuid}.zip";
}
