namespace RalriRex.Mcp.Core;

/// <summary>
/// El estado de la e.firma según el portal.
/// </summary>
public sealed record EstadoEfirma(
    bool RfcEnLaCuenta,
    string? Proveedor,
    DateTimeOffset? Actualizado)
{
    /// <summary>Si ya hay un proveedor registrado.</summary>
    public bool Registrada => Proveedor is not null;

    /// <summary>Si la e.firma la administra RalriRex, de modo que no hacen falta archivos.</summary>
    public bool SirveSinArchivos => string.Equals(Proveedor, "RalriRexManaged", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Resultado de leer el estado: el estado y un problema de paso, si lo hubo.</summary>
public sealed record EstadoEfirmaResult(
    EstadoEfirma Estado,
    FallaRalriRex? Falla);
