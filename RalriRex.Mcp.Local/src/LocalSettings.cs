/*
 * Builds local server settings from an environment lookup function: the API URL and output folder
 * fall back to a built-in URL and a Documents/RalriRex folder, the PDF flag is parsed leniently,
 * and a credential is picked by LeerCredencial. Leer always returns Error as null, and a missing
 * credential only adds a warning, so startup goes on.
 */
namespace RalriRex.Mcp.Local;

public sealed record LocalSettings(
    string ApiBaseUrl,
    CredencialRalriRex? Credencial,
    string OutputDir,
    bool EnviarPdfAlModelo)
{
    public static readonly string OutputDirPorDefecto =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalriRex");

    public sealed record Lectura(LocalSettings Settings, string? Error, string? Advertencia);

    /// <summary>
    /// The fallbacks apply only when env returns null; an empty string is kept as the URL or output
    /// folder.
    /// </summary>
    public static Lectura Leer(Func<string, string?> env)
    {
        var (credencial, advertencia) = LeerCredencial(env);

        var settings = new LocalSettings(
            env("RALRIREX_API_URL") ?? AmbienteCompilado.ApiUrl,
            credencial,
            env("RALRIREX_OUTPUT_DIR") ?? OutputDirPorDefecto,
            EsVerdadero(env("RALRIREX_ENVIAR_PDF_AL_MODELO")));

        return new Lectura(settings, Error: null, advertencia);
    }

    /// <summary>
    /// Trims and accepts "1" or "true" in any letter case, so "TRUE" is true while null, "yes" or
    /// "0" give false.
    /// </summary>
    public static bool EsVerdadero(string? valor) =>
        valor?.Trim() == "1"
        || string.Equals(valor?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An API key takes precedence over RALRIREX_API_TOKEN. Both are trimmed, so a whitespace-only
    /// value counts as unset and falls through to the next source.
    /// </summary>
    public static (CredencialRalriRex? Credencial, string? Advertencia) LeerCredencial(Func<string, string?> env)
    {
        var apiKey = env("RALRIREX_API_KEY")?.Trim();
        if (!string.IsNullOrEmpty(apiKey))
        {
            return (CredencialRalriRex.DeApiKey(apiKey), null);
        }

        var token = env("RALRIREX_API_TOKEN")?.Trim();
        if (!string.IsNullOrEmpty(token))
        {
            return (CredencialRalriRex.DeTokenFijo(token),
                "RALRIREX_API_TOKEN es un token fijo que vence a las 24 horas y no se renueva. Configura RALRIREX_API_KEY " +
                "(la API key de tu cuenta de RalriRex) para que el token se renueve solo.");
        }

        return (null, "Todavía no hay API key de RalriRex (ni RALRIREX_API_KEY ni configuración guardada). El servidor " +
                      "arranca igual: la primera herramienta abre la ventana \"Configurar RalriRex\", o ejecuta este " +
                      "programa con --configurar.");
    }
}

public sealed record CredencialRalriRex
{
    /// <summary>
    /// The constructor is private, so instances come only from the two factories, each of which
    /// sets one value and leaves the other null.
    /// </summary>
    private CredencialRalriRex(string? apiKey, string? tokenFijo)
    {
        ApiKey = apiKey;
        TokenFijo = tokenFijo;
    }

    public string? ApiKey { get; }

    public string? TokenFijo { get; }

    public static CredencialRalriRex DeApiKey(string apiKey) => new(apiKey, null);

    public static CredencialRalriRex DeTokenFijo(string token) => new(null, token);

    /// <summary>
    /// Replaces the record's generated ToString so logging a credential shows which kind it is but
    /// masks the secret.
    /// </summary>
    public override string ToString() =>
        ApiKey is null ? "CredencialRalriRex { TokenFijo = *** }" : "CredencialRalriRex { ApiKey = *** }";
}
