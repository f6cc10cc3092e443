using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local;

/// <summary>Resultado de <see cref="VerificadorEfirmaLocal.Verificar"/>: lo justo para decir algo útil en la ventana.</summary>
public sealed record VerificacionEfirma(bool Correcta, string Mensaje, string? RfcCertificado, DateTime? VenceUtc);

/// <summary>
/// Verificación local de la e.firma (FIEL): un <c>.pfx</c> se abre con la contraseña; con <c>.cer</c> y <c>.key</c>,
/// los dos archivos no se prueban por separado, sino importando el <c>.key</c> cifrado con la contraseña y
/// comprobando que su llave pública sea la del <c>.cer</c>. Además revisa la vigencia del certificado y compara su RFC
/// con el esperado.
/// </summary>
public static class VerificadorEfirmaLocal
{
    private const string OidRfc = "2.5.4.45"; // atributo de la DN del SAT: el RFC del certificado

    public static VerificacionEfirma Verificar(FielLocal fiel, string? rfcEsperado, TimeProvider tiempo)
    {
        X509Certificate2? certificado = null;
        try
        {
            if (fiel.Pfx is { } pfx)
            {
                try
                {
                    // EphemeralKeySet keeps the imported private key in memory instead of
                    // persisting it to the user's key store.
                    certificado = X509CertificateLoader.LoadPkcs12(pfx, fiel.Contrasena, X509KeyStorageFlags.EphemeralKeySet);
                }
                catch (CryptographicException)
                {
                    return new VerificacionEfirma(false, "La contraseña no abre el .pfx (o el archivo está dañado).", null, null);
                }
                if (!certificado.HasPrivateKey)
                    return new VerificacionEfirma(false, "El .pfx no trae la llave privada.", null, null);
            }
            else
            {
                try
                {
                    certificado = X509CertificateLoader.LoadCertificate(fiel.Certificado ?? []);
                }
                catch (CryptographicException)
                {
                    return new VerificacionEfirma(false, "El .cer no es un certificado válido.", null, null);
                }

                using var llavePrivada = RSA.Create();
                try
                {
                    // The .key is imported as PKCS#8 encrypted with the password. A wrong password
                    // and a damaged file fail the same way.
                    llavePrivada.ImportEncryptedPkcs8PrivateKey(fiel.Contrasena.AsSpan(), fiel.LlavePrivada ?? [], out _);
                }
                catch (CryptographicException)
                {
                    // The certificate already loaded, so its RFC and expiry are still returned for
                    // the window to show.
                    return new VerificacionEfirma(false,
                        "La contraseña no abre la llave privada (.key), o el .key está dañado.",
                        RfcDe(certificado), certificado.NotAfter.ToUniversalTime());
                }

                using var publica = certificado.GetRSAPublicKey();
                // The pair matches when the RSA modulus of the .cer equals that of the .key. A
                // certificate without an RSA key counts as a mismatch.
                if (publica is null || !publica.ExportParameters(false).Modulus.AsSpan()
                        .SequenceEqual(llavePrivada.ExportParameters(false).Modulus))
                {
                    return new VerificacionEfirma(false,
                        "El .key no corresponde a este .cer: revisa que sean de la misma e.firma.",
                        RfcDe(certificado), certificado.NotAfter.ToUniversalTime());
                }
            }

            var rfc = RfcDe(certificado);
            var vence = certificado.NotAfter.ToUniversalTime();
            var ahora = tiempo.GetUtcNow().UtcDateTime;
            // Checks run in order: expiry, then not-yet-valid, then RFC. Only the first failure is
            // reported.
            if (ahora > vence)
                return new VerificacionEfirma(false, $"El certificado venció el {vence:yyyy-MM-dd}. Renueva la e.firma en el SAT.", rfc, vence);
            if (ahora < certificado.NotBefore.ToUniversalTime())
                return new VerificacionEfirma(false, $"El certificado todavía no es válido (desde {certificado.NotBefore.ToUniversalTime():yyyy-MM-dd}).", rfc, vence);
            // The RFC check is skipped when no RFC is expected or the certificate carries none.
            // The expected value is trimmed and uppercased before the ordinal comparison.
            if (rfcEsperado is not null && rfc is not null
                && !string.Equals(rfc, rfcEsperado.Trim().ToUpperInvariant(), StringComparison.Ordinal))
                return new VerificacionEfirma(false, $"El certificado es del RFC {rfc}, no de {rfcEsperado.Trim().ToUpperInvariant()}.", rfc, vence);

            return new VerificacionEfirma(true,
                $"Correcta: la contraseña abre la llave y el certificado{(rfc is null ? "" : " de " + rfc)} vence el {vence:yyyy-MM-dd}.", rfc, vence);
        }
        finally
        {
            // Runs on every return path, including the early failures above.
            certificado?.Dispose();
        }
    }

    /// <summary>RFC de un certificado <c>.cer</c> (DER), o null si no se puede leer.</summary>
    public static string? RfcDeCertificado(byte[] cer)
    {
        try
        {
            using var certificado = X509CertificateLoader.LoadCertificate(cer);
            return RfcDe(certificado);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static string? RfcDe(X509Certificate2 certificado)
    {
        foreach (var rdn in certificado.SubjectName.EnumerateRelativeDistinguishedNames(true))
        {
            if (rdn.GetSingleElementType().Value != OidRfc) continue;
            var valor = rdn.GetSingleElementValue(); // puede traer varios valores separados por "/": se toma el primero
            // If the first segment does not normalize, the search moves on to the next matching
            // RDN. When none match, null is returned.
            if (valor is not null && Rfc.TryNormalize(valor.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault(), out var rfc))
                return rfc;
        }
        return null;
    }
}
