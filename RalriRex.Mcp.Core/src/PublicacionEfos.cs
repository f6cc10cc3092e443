namespace RalriRex.Mcp.Core;

/// <summary>
/// Dónde y cuándo se publicó el oficio 69-B para un contribuyente, por etapa.
/// </summary>
public sealed record PublicacionEfos(
    string Etapa,
    string? OficioSat,
    DateOnly? FechaSat,
    string? OficioDof,
    DateOnly? FechaDof)
{
    /// <summary>Si la etapa trae algún oficio o fecha de publicación.</summary>
    public bool TieneDatos => OficioSat is not null || FechaSat is not null || OficioDof is not null || FechaDof is not null;
}
