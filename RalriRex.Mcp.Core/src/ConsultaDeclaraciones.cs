using System.Globalization;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Una consulta de declaraciones del SAT a través de RalriRex.
/// </summary>
public sealed record ConsultaDeclaraciones(
    bool Anual,
    int Ejercicio,
    int Mes,
    string TipoDocumento)
{
    /// <summary>El endpoint que el cliente llama.</summary>
    public string Ruta => Anual ? DeclaracionesApi.RutaAnuales : DeclaracionesApi.RutaProvisionales;

    /// <summary>El documento de la consulta.</summary>
    public Documento Documento =>
        Anual ? Documento.DeclaracionesAnuales : Documento.Declaraciones;

    /// <summary>El portal del SAT que consulta RalriRex.</summary>
    public string Portal => Anual ? "decanualfiel" : "decfiel";

    /// <summary>
    /// Los query parámetros de la ruta.
    /// </summary>
    public Dictionary<string, string> Query(string? requestId = null)
    {
        // requestId is always added, even when no value is passed in.
        var query = new Dictionary<string, string>
        {
            ["ejercicio"] = Ejercicio.ToString(CultureInfo.InvariantCulture),
            ["tipoDocumento"] = TipoDocumento,
            ["requestId"] = requestId!,
        };

        // Only provisional queries send mes, and they send it even when it is 0. Annual queries
        // always cover the whole year.
        if (!Anual)
        {
            // InvariantCulture keeps the digits ASCII whatever the host culture, so 7 becomes "7",
            // and the same holds for ejercicio.
            query["mes"] = Mes.ToString(CultureInfo.InvariantCulture);
        }

        return query;
    }

    /// <summary>
    /// Expects the normalized types that DeclaracionesApi produces. Any other type falls back to
    /// the plain phrase.
    /// </summary>
    private string QueDocumento => (Anual, TipoDocumento) switch
    {
        (false, "pago") => "pagos de las declaraciones provisionales",
        (false, "acuse") => "acuses de las declaraciones provisionales",
        (false, _) => "declaraciones provisionales",
        (true, "acuse") => "acuses de las declaraciones anuales",
        (true, _) => "declaraciones anuales",
    };

    /// <summary>
    /// Mes 0 means the whole year, and annual queries always carry 0. So Mes 3, Ejercicio 2024
    /// gives "de marzo de 2024", and Mes 0 gives "del ejercicio 2024".
    /// </summary>
    private string Periodo => Mes == 0
        ? $"del ejercicio {Ejercicio}"
        : $"de {DeclaracionesApi.NombreMes(Mes)} de {Ejercicio}";

    /// <summary>Para las frases de las herramientas: "declaraciones provisionales del ejercicio 2025".</summary>
    public string Descripcion => $"{QueDocumento} {Periodo}";

    /// <summary>Una línea para los logs y los mensajes internos.</summary>
    public string ParaLog => Anual
        ? $"anual {Ejercicio}, {TipoDocumento}"
        : $"provisional {Ejercicio}{(Mes == 0 ? "" : $"-{Mes:00}")}, {TipoDocumento}";

    /// <summary>La frase para cuando el SAT no devolvió nada.</summary>
    public string SinResultados(string rfc)
    {
        // Annual queries point to the monthly tool. A provisional query for one month suggests
        // mes=0. A whole-year provisional query adds no hint.
        var sugerencia = Anual
            ? " Las declaraciones anuales de este portal son solo de personas físicas; las provisionales o mensuales se consultan con descargar_declaraciones."
            : Mes == 0
                ? ""
                : " Si el usuario no está seguro del mes, se puede consultar el ejercicio completo (mes=0).";
        return $"El SAT no tiene {Descripcion} de {rfc}: no se descargó ningún archivo.{sugerencia}";
    }

    /// <summary>
    /// El nombre del ZIP en disco: <c>Declaraciones_{RFC}_{año}[-{mes}]_{tipo}.zip</c>, o
    /// <c>DeclaracionesAnuales_{RFC}_{año}_{tipo}.zip</c> para las anuales.
    /// </summary>
    public string NombreZip(string rfc) => Anual
        ? $"DeclaracionesAnuales_{rfc}_{Ejercicio}_{TipoDocumento}.zip"
        : $"Declaraciones_{rfc}_{Ejercicio}" +
          $"{(Mes == 0 ? "" : $"-{Mes:00}")}_{TipoDocumento}.zip";
}
