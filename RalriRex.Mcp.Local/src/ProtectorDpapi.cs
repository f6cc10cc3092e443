/*
 * Encrypts configuration secrets with Windows DPAPI, bound to the current user account plus a
 * fixed entropy, and stores the ciphertext as base64. Desproteger reverses this: base64 decode,
 * unprotect, then UTF-8 decode. On other systems both methods throw before calling DPAPI.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Cifra contra la cuenta de usuario actual de Windows (DPAPI), con una entropía fija; por eso solo en Windows.
/// </summary>
public sealed class ProtectorDpapi : IProtectorSecretos
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy, so changing this text makes every value
    /// saved earlier unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("RalriRex.Mcp.Local/config.json");

    /// <inheritdoc />
    public bool Disponible => OperatingSystem.IsWindows();

    /// <inheritdoc />
    public string Proteger(string valor)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El cifrado de la configuración (DPAPI) solo existe en Windows.");

        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(valor), Entropia, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cifrado);
    }

    /// <inheritdoc />
    public string Desproteger(string protegido)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El cifrado de la configuración (DPAPI) solo existe en Windows.");

        try
        {
            var claro = ProtectedData.Unprotect(Convert.FromBase64String(protegido), Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(claro);
        }
        catch (FormatException ex)
        {
            // Bad base64 is rethrown as CryptographicException, so callers catch one exception
            // type for malformed input and for failed decryption.
            throw new CryptographicException("El valor cifrado no es base64 válido.", ex);
        }
    }
}
