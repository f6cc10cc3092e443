using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local.Consultas;

/// <summary>Resultado de correr una consulta de RalriRex.</summary>
public sealed record ResultadoConsulta(
    string Rfc,
    DefinicionConsulta Consulta,
    bool Exito,
    string Mensaje,
    IReadOnlyList<string> Archivos,
    string? Carpeta,
    FallaRalriRex? Falla = null,
    /// <summary>El SAT respondió HTTP. False = el SAT no se alcanzó o se cayó.</summary>
    bool LlegoAlSat = false,
    /// <summary>No seguir con el resto del lote (la falla es de la conexión, conviene avisar).</summary>
    bool DetenerLote = false)
{
    /// <summary>
    /// A failure has no files, no folder and no Falla. It never stops the batch. LlegoAlSat stays
    /// false unless the caller says the SAT answered.
    /// </summary>
    public static ResultadoConsulta Fallo(string rfc, DefinicionConsulta consulta, string mensaje, bool llegoAlSat = false) =>
        new(rfc, consulta, false, mensaje, Array.Empty<string>(), null, null, llegoAlSat);
}
