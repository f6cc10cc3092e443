using System.Text.Json;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Los valores guardados de <c>config.json</c>, consultables por el nombre de su variable <c>RALRIREX_*</c>.
/// </summary>
public sealed record ConfiguracionGuardada(
    string? ApiKey,
    string? FielDir,
    string? FielPassword,
    string? OutputDir,
    IReadOnlyDictionary<string, string>? FielPasswords = null,
    bool EnviarPdfAlModelo = false)
{
    /// <summary>Prefijo de las variables <c>RALRIREX_FIEL_PASSWORD_&lt;RFC&gt;</c>.</summary>
    private const string PrefijoPasswordRfc = "RALRIREX_FIEL_PASSWORD_";

    /// <summary>El valor de la clave de configuración <c>RALRIREX_*</c>, o <c>null</c> si no tiene.</summary>
    public string? Valor(string variable) =>
        variable switch
        {
            "RALRIREX_API_KEY" => ApiKey,
            "RALRIREX_FIEL_DIR" => FielDir,
            "RALRIREX_FIEL_PASSWORD" => FielPassword,
            "RALRIREX_OUTPUT_DIR" => OutputDir,
            "RALRIREX_ENVIAR_PDF_AL_MODELO" => EnviarPdfAlModelo ? "1" : null,
            _ when variable.StartsWith(PrefijoPasswordRfc, StringComparison.Ordinal) &&
                   FielPasswords?.TryGetValue(variable[PrefijoPasswordRfc.Length..].ToUpperInvariant(), out var password) == true
                => password,
            _ => null,
        };

    /// <summary>Reemplaza o quita la contraseña guardada de una FIEL por RFC.</summary>
    public ConfiguracionGuardada ConPasswordRfc(string rfc, string? password)
    {
        // The dictionary is copied so the original record's dictionary is never changed. Keys are
        // compared ordinally and stored in uppercase.
        var passwords = new Dictionary<string, string>(FielPasswords ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        // The key is trimmed and uppercased to match the lookup in Valor. For example, " abc " is
        // stored as "ABC".
        var clave = rfc.Trim().ToUpperInvariant();
        // A null or empty password removes the entry instead of storing it.
        if (string.IsNullOrEmpty(password)) passwords.Remove(clave);
        else passwords[clave] = password;
        // An empty dictionary is stored as null, so "no passwords" has a single representation.
        return this with { FielPasswords = passwords.Count == 0 ? null : passwords };
    }

    // Lista explícita: el ToString generado por C# imprimiría FielPassword, ApiKey y las contraseñas por RFC en claro.
    /// <inheritdoc />
    public override string ToString() =>
        $"ConfiguracionGuardada {{ ApiKey = {(ApiKey is null ? "null" : "***")}, FielDir = {FielDir}, " +
        $"FielPassword = {(FielPassword is null ? "null" : "***")}, OutputDir = {OutputDir}, " +
        $"FielPasswords = [{string.Join(", ", (FielPasswords?.Keys ?? [])
            .Order().Select(k => $"{k}=***"))}], " +
        $"EnviarPdfAlModelo = {EnviarPdfAlModelo} }}";
}
