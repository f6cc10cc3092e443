namespace RalriRex.Mcp.Core;

/// <summary>
/// Una factura descargada del SAT, con los archivos decodificados de su paquete.
/// </summary>
/// <param name="Pdf">
/// <c>null</c> cuando el SAT no regresó el PDF.
/// </param>
public sealed record FacturaDescargada(
    string Uuid,
    string RfcEmisor,
    string NombreEmisor,
    string RfcReceptor,
    string NombreReceptor,
    string FechaEmision,
    string Total,
    string Efecto,
    string Estado,
    byte[] Xml,
    byte[]? Pdf);
