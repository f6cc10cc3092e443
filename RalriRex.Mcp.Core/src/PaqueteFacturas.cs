using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Los comprobantes que devolvió la API, con su XML y su PDF cuando vinieron.
/// Un XML o un PDF que falta o viene corrupto no tumba el paquete: la factura queda sin ese archivo.
/// </summary>
public sealed class PaqueteFacturas
{
    /// <summary>
    /// Caps the lines Resumen writes. With 250 invoices it prints 200 lines plus one closing line
    /// "(y 50 más; …)".
    /// </summary>
    public const int MaxEnResumen = 200;   // el resto se lee en facturas.json

    private PaqueteFacturas(IReadOnlyList<FacturaDescargada> facturas, string? requestId)
    {
        Facturas = facturas;
        RequestId = requestId;
    }

    public IReadOnlyList<FacturaDescargada> Facturas { get; }

    public string? RequestId { get; }

    public int ConXml => Facturas.Count(f => f.Xml is not null);

    public int ConPdf => Facturas.Count(f => f.Pdf is not null);

    public string Conteo(FiltroFacturas filtro) =>
        $"{Facturas.Count} factura(s) descargada(s) ({ConXml} XML{(filtro.IncluirPdf ? $", {ConPdf} PDF" : "")})";

    public static PaqueteFacturas Leer(byte[] cuerpo)
    {
        JsonDocument doc;
        // A malformed body becomes InvalidDataException, the same type as the shape check below,
        // so callers catch one exception for any unreadable reply.
        try { doc = JsonDocument.Parse(cuerpo); }
        catch (JsonException)
        {
            throw new InvalidDataException("RalriRex respondió un JSON de facturas ilegible.");
        }

        using (doc)
        {
            // Propiedad enumerates object members, so a root that is an array or a scalar must be
            // rejected here first.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("RalriRex respondió un JSON de facturas sin la forma esperada.");

            var facturas = new List<FacturaDescargada>();
            // A missing or non-array "comprobantes" gives an empty package, not an error.
            // Non-object entries are skipped. An entry without uuid is named by its position among
            // the accepted ones, so the third becomes "factura_3".
            if (Propiedad(doc.RootElement, "comprobantes") is { ValueKind: JsonValueKind.Array } cs)
                foreach (var c in cs.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object))
                    facturas.Add(new FacturaDescargada(
                        Texto(c, "uuid") ?? $"factura_{facturas.Count + 1}",
                        Texto(c, "rfcEmisor"), Texto(c, "razonSocialEmisor"),
                        Texto(c, "rfcReceptor"), Texto(c, "razonSocialReceptor"),
                        Texto(c, "fechaEmision"), Texto(c, "total"),
                        Texto(c, "efectoDelComprobante"), Texto(c, "estadoDeComprobante"),
                        Bytes(c, "content"), Bytes(c, "pdfContent")));

            return new PaqueteFacturas(facturas, Texto(doc.RootElement, "requestId"));
        }
    }

    /// <summary>
    /// Arma un ZIP con el XML y el PDF de cada factura, nombrados por su UUID, más un
    /// facturas.json con el índice en claro para hojear sin abrir cada archivo.
    /// </summary>
    public byte[] Zip()
    {
        using (var memoria = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream readable after the archive is disposed. Disposing
            // the archive writes the central directory, so the bytes are read only after this
            // block closes.
            using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Names are compared ignoring case, so "ABC.xml" and "abc.xml" never both land in
                // the archive. They would clash when extracted on a case-insensitive file system.
                var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                void Agregar(string nombre, byte[] contenido)
                {
                    using var entrada = zip.CreateEntry(nombre, CompressionLevel.Optimal).Open();
                    entrada.Write(contenido);
                }

                string Unico(string baseNombre, string extension)
                {
                    var nombre = baseNombre + extension;
                    // Repeated names get a suffix starting at 2. A second "X.xml" becomes
                    // "X_2.xml" and a third becomes "X_3.xml".
                    for (var i = 2; !usados.Add(nombre); i++) nombre = $"{baseNombre}_{i}{extension}";
                    return nombre;
                }

                var indice = new List<object>();
                foreach (var f in Facturas)
                {
                    // A uuid that cleans down to nothing falls back to "factura".
                    var baseNombre = NombresSeguros.Dato(f.Uuid) ?? "factura";
                    string? xml = null, pdf = null;
                    // The index records the name actually written, including any suffix. It stays
                    // null when that file did not come.
                    if (f.Xml is { } x) Agregar(xml = Unico(baseNombre, ".xml"), x);
                    if (f.Pdf is { } p) Agregar(pdf = Unico(baseNombre, ".pdf"), p);
                    indice.Add(new
                    {
                        Uuid = f.Uuid,
                        RfcEmisor = f.RfcEmisor, NombreEmisor = f.NombreEmisor,
                        RfcReceptor = f.RfcReceptor, NombreReceptor = f.NombreReceptor,
                        Fecha = f.FechaEmision, Total = f.Total,
                        Efecto = f.Efecto, Estado = f.Estado,
                        Xml = xml, Pdf = pdf,
                    });
                }
                Agregar(Unico("facturas", ".json"), JsonSerializer.SerializeToUtf8Bytes(
                    indice, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    }));
            }
            return memoria.ToArray();
        }
    }

    /// <summary>
    /// Vista previa de lo que encontró el SAT, sin archivos. Los archivos se piden con descargar_facturas.
    /// </summary>
    public string Encontradas(FiltroFacturas filtro, string rfc) =>
        $"{Facturas.Count} factura(s) en el SAT de {rfc} ({filtro.Descripcion}). No se descargó ningún archivo ni se " +
        $"consumió la cuota de facturas.\n{Resumen("pide un rango de fechas más corto para verlas")}\n" +
        $"Para los archivos de alguna, usa descargar_facturas con tipo={filtro.TipoTexto} y su uuid.";

    /// <summary>Un renglón por comprobante, con el tope en la respuesta.</summary>
    public string Resumen(string? siHayMas = null)
    {
        var lineas = Facturas.Take(MaxEnResumen).Select(f =>
            $"- {f.Uuid} · {f.FechaEmision ?? "sin fecha"} · emisor {RfcConNombre(f.RfcEmisor, f.NombreEmisor)}" +
            $" · receptor {RfcConNombre(f.RfcReceptor, f.NombreReceptor)} · total {f.Total ?? "?"}" +
            $" · {f.Efecto ?? "?"} · {f.Estado ?? "?"}").ToList();
        // siHayMas lets the preview, which writes no facturas.json, point the user elsewhere.
        if (Facturas.Count > MaxEnResumen)
            lineas.Add($"(y {Facturas.Count - MaxEnResumen} más; {siHayMas ?? "la lista completa está en facturas.json"})");
        return string.Join('\n', lineas);
    }

    /// <summary>
    /// "RFC (Nombre)" when both exist, whichever one exists otherwise, and "?" when neither does.
    /// </summary>
    internal static string RfcConNombre(string? rfc, string? nombre) =>
        rfc is null ? (nombre ?? "?") : nombre is null ? rfc : $"{rfc} ({nombre})";

    private static JsonElement? Propiedad(JsonElement e, string nombre)
    {
        // Keys match ignoring case, so "UUID" or "Uuid" work too. The first match wins.
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    /// <summary>
    /// Non-string, empty and whitespace-only values give null. Text is trimmed.
    /// </summary>
    private static string? Texto(JsonElement e, string nombre) =>
        Propiedad(e, nombre) is { ValueKind: JsonValueKind.String } v && v.GetString()?.Trim() is { Length: > 0 } t
            ? t : null;

    private static byte[]? Bytes(JsonElement e, string nombre)
    {
        if (Propiedad(e, nombre) is not { ValueKind: JsonValueKind.String } v) return null;
        try { return v.GetBytesFromBase64() is { Length: > 0 } b ? b : null; }
        catch (FormatException) { return null; }   // base64 corrupto: sin PDF, no sin paquete
    }
}

/// <summary>
/// Nombres de archivo seguros: los caracteres inválidos o de control pasan a '_', se quitan
/// espacios y puntos de los extremos y el nombre se corta a 120 caracteres.
/// </summary>
public static class NombresSeguros
{
    /// <summary>
    /// The explicit characters cover names invalid on Windows, because GetInvalidFileNameChars on
    /// Unix lists only '/' and '\0'.
    /// </summary>
    private static readonly HashSet<char> Invalidos = new(Path.GetInvalidFileNameChars())
        { '<', '>', ':', '"', '|', '?', '*', '/', '\\' };

    public static string? Dato(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        // Trimming spaces and dots from the ends means a name made only of dots ends up empty and
        // returns null.
        var limpio = new string(valor.Select(c => Invalidos.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim(' ', '.');
        if (limpio.Length > 120) limpio = limpio[..120];
        return limpio.Length == 0 ? null : limpio;
    }
}
