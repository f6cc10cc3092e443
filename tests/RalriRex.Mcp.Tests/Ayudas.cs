/*
 * Helpers shared by the tests. Efirmas writes a matching certificate and encrypted-key pair to
 * disk for an RFC. Temporal gives each test its own scratch folder, which is deleted with all its
 * contents on Dispose. ManejadorFalso stands in for the network by recording every
 * HttpRequestMessage and answering it through the function it was built with.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalriRex.Mcp.Tests;

/// <summary>e.firmas de prueba: un .cer con el RFC en el OID 2.5.4.45 y su .key PKCS#8 cifrada.</summary>
public static class Efirmas
{
    public static (string Cer, string Key) Crear(string fielDir, string rfc, string contrasena,
        DateTimeOffset? desde = null, DateTimeOffset? hasta = null, string? carpeta = null)
    {
        // The pair goes in a subfolder named after the RFC unless carpeta names another.
        // CreateDirectory also creates fielDir itself when it does not exist yet.
        var destino = Directory.CreateDirectory(Path.Combine(fielDir, carpeta ?? rfc)).FullName;
        using var rsa = RSA.Create(2048);
        var nombre = new X500DistinguishedNameBuilder();
        nombre.AddCommonName("CONTRIBUYENTE " + rfc);
        nombre.Add("2.5.4.45", rfc, System.Formats.Asn1.UniversalTagNumber.PrintableString);
        var solicitud = new CertificateRequest(nombre.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // By default the certificate runs from one day back to one year ahead, so it is current.
        // Passing desde or hasta lets a test build an expired certificate or one that is not yet
        // valid.
        using var certificado = solicitud.CreateSelfSigned(desde ?? DateTimeOffset.UtcNow.AddDays(-1), hasta ?? DateTimeOffset.UtcNow.AddYears(1));
        var (cer, key) = (Path.Combine(destino, rfc + ".cer"), Path.Combine(destino, rfc + ".key"));
        File.WriteAllBytes(cer, certificado.Export(X509ContentType.Cert));
        // The key is the same RSA pair the certificate was signed with, so the .cer and .key
        // match. Without the right contrasena it cannot be read.
        File.WriteAllBytes(key, rsa.ExportEncryptedPkcs8PrivateKey(contrasena,
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10_000)));
        return (cer, key);
    }
}

/// <summary>Una carpeta temporal que se borra al terminar.</summary>
public sealed class Temporal : IDisposable
{
    public string Ruta { get; } = Directory.CreateTempSubdirectory("ralrirex-").FullName;

    /// <summary>
    /// This only joins the relative path and does not create anything: carpeta["efirmas"] is just
    /// Ruta/efirmas until some code creates it.
    /// </summary>
    public string this[string relativa] => Path.Combine(Ruta, relativa);

    public void Dispose() => Directory.Delete(Ruta, recursive: true);
}

/// <summary>Responde cada petición con <paramref name="responder"/> y guarda lo que recibió.</summary>
public sealed class ManejadorFalso(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
{
    public List<HttpRequestMessage> Peticiones { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Requests are kept and not disposed, so a test can inspect them after the call.
        Peticiones.Add(request);
        return Task.FromResult(responder(request));
    }

    public static HttpResponseMessage Texto(System.Net.HttpStatusCode status, string cuerpo, string tipo = "text/plain") =>
        new(status) { Content = new StringContent(cuerpo, System.Text.Encoding.UTF8, tipo) };
}
