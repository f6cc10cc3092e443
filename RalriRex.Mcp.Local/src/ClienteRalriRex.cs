using System.Reflection;

namespace RalriRex.Mcp.Local;

/// <summary>
/// El cliente HTTP con el que MCP LOCAL habla con la API: la versión del binario y la cabecera
/// <c>User-Agent</c>.
/// </summary>
public static class ClienteRalriRex
{
    /// <summary>La versión de MCP LOCAL, sin lo que va después del <c>+</c>.</summary>
    public static string Version { get; } = (
        typeof(ClienteRalriRex).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(ClienteRalriRex).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0"
    ).Split('+')[0];

    /// <summary>Nombre del cliente registrado para el token.</summary>
    public const string ClienteToken = "ralrirex-token";

    /// <summary>Comentario del <c>User-Agent</c> que identifica a la aplicación.</summary>
    public const string ComentarioApp = "app";

    /// <summary>
    /// Configura un <see cref="HttpClient"/> para hablar con RalriRex API.
    ///
    /// <para>
    /// Se pone una cabecera <c>User-Agent</c> propia:<br/>
    /// <c>RalriRex-Mcp-Local/1.3.0 (app)</c>.
    /// </para>
    ///
    /// <para>El primer valor identifica el producto y su versión.
    /// El comentario opcional suele identificar la aplicación anfitriona.</para>
    /// </summary>
    /// <param name="http"><c>HttpClient</c> por configurar.</param>
    /// <param name="apiBaseUrl">URL base de RALRIREX API.</param>
    /// <param name="timeout">Tiempo máximo por solicitud.</param>
    /// <param name="comentario">Comentario final del <c>User-Agent</c>; usa <c>null</c> si no quieres añadirlo.</param>
    public static void Configurar(HttpClient http, string apiBaseUrl, TimeSpan timeout,
        string? comentario = null)
    {
        http.BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/");
        // HttpClient rejects changes to BaseAddress and Timeout after its first request, so this
        // must run before any call.
        http.Timeout = timeout;
        // Cabecera propia para que el servidor sepa de dónde vienen las llamadas: <product-token>/<version> (<comentario>).
        http.DefaultRequestHeaders.UserAgent.Clear();
        // Clearing first keeps repeated configuration from adding a second product token.
        http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("RalriRex-Mcp-Local", Version));

        // The one-argument ProductInfoHeaderValue takes a comment that must be in parentheses, so
        // "app" is sent as "(app)".
        if (comentario is not null) http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue($"({comentario})"));
    }
}
