namespace RalriRex.Mcp.Core;

/// <summary>Un documento fiscal y dónde descargarlo vía RalriRex.</summary>
public sealed record Documento(string Nombre, string Endpoint, string PrefijoArchivo)
{
    /// <summary>La Constancia de Situación Fiscal del contribuyente.</summary>
    public static readonly Documento ConstanciaSituacionFiscal =
        new("Constancia de Situación Fiscal", "api/v2/Consultar/csffiel", "CSF");

    /// <summary>El acuse de opinión de cumplimiento de obligaciones fiscales.</summary>
    public static readonly Documento OpinionCumplimiento =
        new("Opinión de Cumplimiento", "api/v2/Consultar/ocfiel", "OC");

    /// <summary>Las facturas (CFDI) del RFC autenticado.</summary>
    public static readonly Documento Facturas =
        new("descarga de facturas (CFDI)", "api/v2/Consultar/facfiel", "Facturas")
        { Alcance = "la descarga de facturas (CFDI)" };

    /// <summary>Lo mismo que <see cref="Facturas"/> pero como consulta.</summary>
    public static readonly Documento BusquedaFacturas =
        new("búsqueda de facturas (CFDI)", "api/v2/Consultar/facfiel", "Facturas")
        { Alcance = "la consulta de facturas (CFDI)" };

    /// <summary>Declaraciones provisionales del RFC autenticado (DEC en el portal del SAT).</summary>
    public static readonly Documento Declaraciones =
        new("descarga de declaraciones provisionales", "api/v2/Consultar/decfiel", "DEC")
        { Alcance = "la descarga de declaraciones provisionales" };

    /// <summary>Declaraciones anuales del RFC autenticado (DECANUAL).</summary>
    public static readonly Documento DeclaracionesAnuales =
        new("descarga de declaraciones anuales", "api/v2/Consultar/decanualfiel", "DECANUAL")
        { Alcance = "la descarga de declaraciones anuales de personas físicas" };

    /// <summary>La Lista 69-B (EFOS) para un RFC.</summary>
    public static readonly Documento ListaEfos =
        new("consulta en la lista 69-B (EFOS)", "api/v2/Efos/rfc", "EFOS")
        { Alcance = "la consulta de la lista 69-B (EFOS)" };

    /// <summary>El alcance del documento, en frase.</summary>
    public string? Alcance { get; init; }

    /// <summary>
    /// El nombre de un PDF del documento — <c>{PrefijoArchivo}_{RFC}_{fecha}.pdf</c>,
    /// la fecha en hora de México.
    /// </summary>
    public string NombreArchivo(string rfc, DateTimeOffset ahora) =>
        $"{PrefijoArchivo}_{rfc}_{TimeZoneInfo.ConvertTime(ahora, Mexico):yyyy-MM-dd}.pdf";

    /// <summary>
    /// Uses an IANA zone id, which .NET resolves on Windows as well as Linux and macOS. It is
    /// looked up once while the type initializes, so a host without this zone cannot use Documento
    /// at all. NombreArchivo and the year check both depend on it, so a file written at
    /// 2026-01-01T03:00Z is dated 2025-12-31.
    /// </summary>
    private static readonly TimeZoneInfo Mexico = TimeZoneInfo.FindSystemTimeZoneById("America/Mexico_City");

    /// <summary>El instante en la hora de México.</summary>
    public static DateTimeOffset EnMexico(DateTimeOffset ahora) => TimeZoneInfo.ConvertTime(ahora, Mexico);
}
