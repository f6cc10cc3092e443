namespace RalriRex.Mcp.Local.Consultas;

/// <summary>Cómo se captura un <see cref="Parametro"/>.</summary>
public enum TipoParametro
{
    Entero,
    /// <summary>Una de <see cref="Parametro.Opciones"/>.</summary>
    Eleccion,
    /// <summary>Una fecha, que llega como yyyy-MM-dd.</summary>
    Fecha,
    /// <summary>"true" o "false".</summary>
    Booleano,
    Texto,
}

/// <summary>Qué devuelve una consulta, y por tanto cómo se guarda (<see cref="Extractores"/>).</summary>
public enum TipoRespuesta
{
    Pdf,
    InformacionFiscal,
    Comunicados,
    Notificaciones,
    /// <summary>Un ZIP.</summary>
    Archivo,
    Facturas,
}
