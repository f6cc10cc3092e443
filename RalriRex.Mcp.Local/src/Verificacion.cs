namespace RalriRex.Mcp.Local;

/// <summary>Lo que RalriRex dijo de una API key.</summary>
public enum Verificacion
{
    /// <summary>RalriRex emitió un token con ella.</summary>
    Valida,
    /// <summary>RalriRex la rechazó.</summary>
    Rechazada,
    /// <summary>No se pudo saber (red, tiempo agotado, otra respuesta).</summary>
    NoVerificada,
}
