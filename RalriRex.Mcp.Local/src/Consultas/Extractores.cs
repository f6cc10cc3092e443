using System.IO.Compression;
using System.Text.Json;
using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local.Consultas;

/// <summary>
/// Guarda en disco la respuesta de una consulta según su <see cref="TipoRespuesta"/>: el PDF o el JSON tal
/// cual, el ZIP junto con lo que trae adentro, y las facturas como sus XML y PDF más <c>facturas.json</c>.
/// </summary>
public static class Extractores
{
    /// <summary>Las extensiones que se pueden abrir con el programa asociado sin riesgo: documentos, no ejecutables.</summary>
    public static readonly IReadOnlySet<string> ExtensionesSeguras =
        new HashSet<string>([".pdf", ".xml", ".json", ".txt"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guarda la respuesta en <paramref name="carpeta"/> sin sobrescribir nada.
    /// </summary>
    /// <exception cref="InvalidDataException">El ZIP o el JSON de la respuesta no se puede leer.</exception>
    /// <exception cref="IOException">No se pudo escribir en disco.</exception>
    public static Extraccion Extraer(DefinicionConsulta consulta, RespuestaApi respuesta, string carpeta, string rfc, DateTimeOffset ahora)
    {
        var cuerpo = respuesta.Cuerpo ?? [];
        // Without a name from the response: {Prefijo}_{RFC}_{fecha}, dated in Mexico time like Documento.
        var nombre = NombresSeguros.Dato(respuesta.NombreArchivo)
            ?? new Documento(consulta.Nombre, consulta.Ruta, consulta.Prefijo).NombreArchivo(rfc, ahora);
        switch (consulta.Respuesta)
        {
            case TipoRespuesta.Pdf:
                var pdf = ArchivoSalida.GuardarSinSobrescribir(carpeta, Path.ChangeExtension(nombre, ".pdf"), cuerpo);
                return new Extraccion([pdf], carpeta, $"{consulta.Nombre} guardada en {pdf}.");

            case TipoRespuesta.Archivo:
                using (var zip = AbrirZip(cuerpo))
                {
                    var guardado = ArchivoSalida.GuardarSinSobrescribir(carpeta, Path.ChangeExtension(nombre, ".zip"), cuerpo);
                    var (destino, archivos) = Desempacar(zip, carpeta, Path.GetFileNameWithoutExtension(guardado));
                    return new Extraccion([guardado, .. archivos], destino,
                        $"{PaqueteDeclaraciones.Conteo(archivos.Select(Path.GetFileName).ToList()!)}. Guardados en {destino}.");
                }

            case TipoRespuesta.Facturas:
                var paquete = PaqueteFacturas.Leer(cuerpo);
                using (var zip = AbrirZip(paquete.Zip()))
                {
                    var (destino, archivos) = Desempacar(zip, carpeta, Path.GetFileNameWithoutExtension(nombre));
                    return new Extraccion(archivos, destino,
                        $"{paquete.Facturas.Count} factura(s) ({paquete.ConXml} XML, {paquete.ConPdf} PDF). Guardadas en {destino} (índice: facturas.json).");
                }

            default:
                // InformacionFiscal, Comunicados and Notificaciones: the JSON is checked and saved as it came.
                try { using var _ = JsonDocument.Parse(cuerpo); }
                catch (JsonException) { throw new InvalidDataException($"RalriRex respondió un JSON ilegible para {consulta.Nombre}."); }
                var json = ArchivoSalida.GuardarSinSobrescribir(carpeta, Path.ChangeExtension(nombre, ".json"), cuerpo);
                return new Extraccion([json], carpeta, $"{consulta.Nombre} guardada en {json}.");
        }
    }

    private static ZipArchive AbrirZip(byte[] bytes)
    {
        try { return new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read); }
        catch (InvalidDataException) { throw new InvalidDataException("RalriRex respondió un ZIP dañado."); }
    }

    /// <summary>
    /// Saca cada archivo del ZIP a una carpeta nueva <paramref name="nombre"/> (o <c>nombre_2</c>… si ya existe).
    /// Los nombres pasan por <see cref="NombresSeguros.Dato"/>, así que nada cae fuera de esa carpeta.
    /// </summary>
    private static (string Destino, List<string> Archivos) Desempacar(ZipArchive zip, string carpeta, string nombre)
    {
        var destino = Path.Combine(carpeta, nombre);
        for (var i = 2; Directory.Exists(destino); i++) destino = Path.Combine(carpeta, $"{nombre}_{i}");
        Directory.CreateDirectory(destino);
        var archivos = new List<string>();
        // Entries with an empty Name are folders.
        foreach (var entrada in zip.Entries.Where(e => e.Name.Length > 0))
        {
            using var memoria = new MemoryStream();
            using (var flujo = entrada.Open()) flujo.CopyTo(memoria);
            archivos.Add(ArchivoSalida.GuardarSinSobrescribir(destino, NombresSeguros.Dato(entrada.Name) ?? "archivo", memoria.ToArray()));
        }
        return (destino, archivos);
    }
}
