namespace RalriRex.Mcp.Local;

/// <summary>
/// Los valores de producción con que se compila MCP LOCAL. Las direcciones son de marcador
/// (<c>.example</c>): <c>RALRIREX_API_URL</c> apunta el programa a la API de verdad.
/// </summary>
public static class AmbienteCompilado
{
    /// <summary>URL base de la API de RalriRex cuando <c>RALRIREX_API_URL</c> no está puesta.</summary>
    public const string ApiUrl = "https://api.panel.example/";

    /// <summary>El portal donde se inicia sesión desde la ventana para traer la API key.</summary>
    public const string WebUrl = "https://panel.example/";

    /// <summary>Carpeta, dentro del perfil del usuario, de <c>config.json</c> y de los registros.</summary>
    public const string CarpetaConfiguracion = "RalriRex";

    /// <summary>El título de la ventana de configuración.</summary>
    public const string Titulo = "Configurar RalriRex";

    /// <summary>Si esta compilación apunta al ambiente de pruebas (stage).</summary>
    public const bool EsStage = false;
}
