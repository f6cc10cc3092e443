using System.Text;
using Jose;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Contenido de la FIEL cifrado con JWE RSA-OAEP-256 + A256CBC-HS512, sin compresión,
/// usando la llave pública (PEM) de la API. Cada parte se cifra por separado; el
/// certificado viaja en claro.
/// </summary>
public static class FielEncryptor
{
    /// <summary>
    /// The RSA key is disposed when this returns, so every part is encrypted inside this call. The
    /// certificate is passed on unencrypted, and only the password is required.
    /// </summary>
    public static FielCifrada Cifrar(
        string publicKeyPem,
        byte[]? certificado,
        byte[]? llavePrivada,
        byte[]? pfx,
        string contrasena)
    {
        using var rsa = System.Security.Cryptography.RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        return new FielCifrada(
            Certificado: certificado,
            LlavePrivadaJwe: llavePrivada is null ? null : Encrypt(rsa, llavePrivada),
            PfxJwe: pfx is null ? null : Encrypt(rsa, pfx),
            ContrasenaJwe: Encrypt(rsa, Encoding.UTF8.GetBytes(contrasena)));
    }

    /// <summary>
    /// Each part becomes its own compact JWE, so the parts can be decrypted independently of each
    /// other.
    /// </summary>
    private static string Encrypt(System.Security.Cryptography.RSA rsa, byte[] payload) =>
        JWT.EncodeBytes(payload, rsa, JweAlgorithm.RSA_OAEP_256, JweEncryption.A256CBC_HS512);
}
