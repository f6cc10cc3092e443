namespace RalriRex.Mcp.Core;

/// <summary>
/// Dónde y cuándo se publicó el oficio 69-B para un contribuyente, por etapa.
/// </summary>
public sealed record PublicacionEfos(
    string Etapa,
    string OficioSat,
    DateOnly? FechaSat,
    string OficioDof,
    DateOnly? FechaDof)
{
    /// <summary>Si hubo alguna publicación en la etapa.</summary>
    public bool TieneDatos => OficioSat.Length > 0 || OficioDof.Length > 0;
}
