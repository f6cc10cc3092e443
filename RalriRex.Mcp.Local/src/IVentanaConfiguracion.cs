namespace RalriRex.Mcp.Local;

/// <summary>Abre la ventana "Configurar RalriRex" en el escritorio del usuario.</summary>
public interface IVentanaConfiguracion
{
    ResultadoVentana Abrir();
}

/// <summary>Lo que pasó al pedir la ventana.</summary>
public enum ResultadoVentana
{
    /// <summary>Se abrió.</summary>
    Abierta,
    /// <summary>Ya estaba abierta; no se abrió otra.</summary>
    YaAbierta,
    /// <summary>No se puede abrir desde aquí (fuera de Windows, o no se pudo iniciar).</summary>
    NoDisponible,
}
