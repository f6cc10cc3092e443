namespace RalriRex.Mcp.Local;

/// <summary>De dónde sale la e.firma de una consulta.</summary>
public enum OrigenEfirma
{
    /// <summary>La de este equipo si existe; si no, la registrada en RalriRex.</summary>
    Auto,
    /// <summary>Solo la de este equipo.</summary>
    Archivos,
    /// <summary>Solo la registrada en RalriRex.</summary>
    Ralrirex,
}
