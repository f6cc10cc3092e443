// Stand-in for the RalriRex API: the documents it hands out (PDF, ZIP, CFDI XML), generated from datos.json.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace RalriRex.Api.Simulada;

public static class Documentos
{
    /// <summary>Un PDF de una página con una línea de texto por renglón (Helvetica, WinAnsi).</summary>
    public static byte[] Pdf(IEnumerable<string> renglones)
    {
        var texto = new StringBuilder("BT /F1 12 Tf 72 740 Td 18 TL\n");
        foreach (var renglon in renglones)
            texto.Append('(').Append(renglon.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        texto.Append("ET");
        string[] objetos =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(texto.ToString())} >>\nstream\n{texto}\nendstream",
        ];
        // Latin-1 keeps one byte per character, so string lengths are the byte offsets of the xref table.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var posiciones = new List<int>();
        for (var i = 0; i < objetos.Length; i++)
        {
            posiciones.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        foreach (var posicion in posiciones) pdf.Append($"{posicion:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>Un ZIP con los archivos dados.</summary>
    public static byte[] Zip(IEnumerable<(string Nombre, byte[] Contenido)> archivos)
    {
        using var memoria = new MemoryStream();
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (nombre, contenido) in archivos)
            {
                using var entrada = zip.CreateEntry(nombre).Open();
                entrada.Write(contenido);
            }
        return memoria.ToArray();
    }

    /// <summary>El XML (CFDI 4.0 timbrado) de una factura de los datos.</summary>
    public static byte[] Cfdi(Factura f)
    {
        XNamespace cfdi = "http://www.sat.gob.mx/cfd/4", tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
        // A stamped CFDI 4.0 also carries, among others, SubTotal, Moneda, Sello, NoCertificado,
        // Certificado and Conceptos, and its TimbreFiscalDigital carries FechaTimbrado and the SAT
        // seals. This stub writes only the attributes and nodes listed here.
        var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(cfdi + "Comprobante",
            new XAttribute(XNamespace.Xmlns + "cfdi", cfdi), new XAttribute(XNamespace.Xmlns + "tfd", tfd),
            new XAttribute("Version", "4.0"), new XAttribute("Fecha", f.FechaEmision),
            new XAttribute("Total", f.Total.ToString("0.00", CultureInfo.InvariantCulture)),
            new XAttribute("TipoDeComprobante", f.EfectoDelComprobante[..1]),
            new XElement(cfdi + "Emisor", new XAttribute("Rfc", f.RfcEmisor), new XAttribute("Nombre", f.RazonSocialEmisor)),
            new XElement(cfdi + "Receptor", new XAttribute("Rfc", f.RfcReceptor), new XAttribute("Nombre", f.RazonSocialReceptor)),
            new XElement(cfdi + "Complemento", new XElement(tfd + "TimbreFiscalDigital",
                new XAttribute("Version", "1.1"), new XAttribute("UUID", f.Uuid)))));
        using var memoria = new MemoryStream();
        xml.Save(memoria);
        return memoria.ToArray();
    }
}
