using System.Text.RegularExpressions;

namespace RalriRex.Mcp.Core;

/// <summary>
/// RFC mexicano: persona física (4 letras + fecha + homoclave) o moral (3 letras).
/// Solo ASCII: la API de RalriRex todavía no admite la 'Ñ', así que un RFC con 'Ñ' se
/// rechaza claro aquí.
/// </summary>
public static partial class Rfc
{
    public static bool TryNormalize(string? rfc, out string normalizado)
    {
        // Null becomes empty, which never matches the pattern.
        normalizado = (rfc ?? string.Empty).Trim().ToUpperInvariant();
        return Formato().IsMatch(normalizado);
    }

    /// <summary>
    /// Normaliza y valida en un paso. Devuelve el mensaje de error, o null si el RFC
    /// es utilizable; en ese caso <paramref name="normalizado"/> queda listo para usar.
    /// </summary>
    public static string? Validar(string? rfc, out string normalizado)
    {
        if (!TryNormalize(rfc, out normalizado))
            return $"'{rfc}' no tiene formato de RFC.";
        if (!normalizado.All(char.IsAscii))
            return $"El RFC {normalizado} contiene 'Ñ': la API de RalriRex todavía no admite RFC con 'Ñ', así que no se puede consultar desde el asistente. No intentes reemplazar la 'Ñ' por otra letra: sería otro RFC.";
        return null;
    }

    /// <summary>
    /// 'Ñ' is admitted here so that an RFC containing it counts as well formed. Validar can then
    /// give the specific 'Ñ' message instead of the format message.
    /// </summary>
    [GeneratedRegex(@"^[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}$")]
    private static partial Regex Formato();
}
