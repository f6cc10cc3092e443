using System.IO.Compression;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Lo que viene dentro del ZIP de declaraciones.
/// </summary>
public static class PaqueteDeclaraciones
{
    /// <summary>Los archivos adentro del ZIP, por nombre.</summary>
    public static IReadOnlyList<string> Archivos(byte[] zip)
    {
        try
        {
            using var entrada = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            // Entries with an empty Name are folders and are skipped. Only the bare file name is
            // kept, so the same name in two folders is listed twice.
            var archivos = entrada.Entries.Where(e => e.Name.Length > 0).Select(e => e.Name).ToList();
            if (archivos.Count <= 0)
            {
                throw new InvalidDataException("RalriRex respondió un ZIP de declaraciones vacío.");
            }

            return archivos;
        }
        catch (InvalidDataException error) when (!error.Message.StartsWith("RalriRex", StringComparison.Ordinal))
        {
            // ZIP format errors are reported as a damaged package. The empty-package error starts
            // with "RalriRex", so the filter lets it through unchanged.
            throw new InvalidDataException("RalriRex respondió un ZIP de declaraciones dañado.");
        }
    }

    /// <summary>"N documento(s): nombres" — lo que se reporta en el resumen de la descarga.</summary>
    public static string Conteo(IReadOnlyList<string> archivos, int maxNombres = 24) =>
        $"{archivos.Count} documento(s): {string.Join(", ", archivos.Take(maxNombres))}" +
        (archivos.Count > maxNombres ? $" y {archivos.Count - maxNombres} más" : "");
}
