using System.IO;
using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local;

/// <summary>Una carpeta dentro de <c>fiel\</c>: su nombre, su ruta y, si lo es, el RFC que representa.</summary>
/// <param name="Nombre">Nombre de la carpeta, tal como está en disco.</param>
/// <param name="Carpeta">Ruta completa.</param>
/// <param name="Rfc">El RFC normalizado, o <c>null</c> si el nombre de la carpeta no es un RFC.</param>
/// <param name="Info">Vigencia y huella de lo que hay, o <c>null</c> si no hay nada legible.</param>
/// <param name="Archivos">Nombres de los archivos de la carpeta, ordenados.</param>
public sealed record EntradaEfirma(
    string Nombre, string Carpeta, string? Rfc, FielLocalInfo? Info, IReadOnlyList<string> Archivos);

/// <summary>
/// La carpeta <c>e.firmas\</c> por dentro: qué hay (y de quién es cada e.firma), y cómo agregar y quitar las
/// carpetas de RFC de adentro.
/// </summary>
public static class CarpetaEfirmas
{
    /// <summary>
    /// Lo que hay en <paramref name="fielDir"/>: cada subcarpeta con su RFC, su vigencia y su huella; y al final, las
    /// carpetas que no son un RFC.
    /// </summary>
    public static IReadOnlyList<EntradaEfirma> Listar(
        string? fielDir, Func<string, string?> env, Func<string, bool>? esDelArchivo = null)
    {
        // A blank or missing folder gives an empty list, not an exception.
        if (string.IsNullOrWhiteSpace(fielDir) || !Directory.Exists(fielDir)) return [];

        var entradas = new List<EntradaEfirma>();
        foreach (var carpeta in Directory.GetDirectories(fielDir))
        {
            var nombre = Path.GetFileName(carpeta);
            // OfType drops null names, and the sort ignores case so the order is stable on
            // Windows.
            var archivos = Directory.GetFiles(carpeta).Select(Path.GetFileName).OfType<string>()
                .Order(StringComparer.OrdinalIgnoreCase).ToList();
            // Only folders whose name normalizes to an RFC are inspected; the rest keep a null Rfc
            // and Info.
            entradas.Add(Rfc.TryNormalize(nombre, out var rfc)
                ? new EntradaEfirma(nombre, carpeta, rfc,
                    LocalFielStore.Inspeccionar(rfc, env, esDelArchivo), archivos)
                : new EntradaEfirma(nombre, carpeta, null, null, archivos));
        }

        // Las carpetas de e.firma, a-z; abajo lo que sobra.
        return [.. entradas.OrderBy(e => e.Rfc is null).ThenBy(e => e.Nombre, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Las extensiones de los archivos de e.firma: el certificado <c>.cer</c> y la llave <c>.key</c>, o un
    /// <c>.pfx</c>.
    /// </summary>
    private static readonly string[] Extensiones = [".cer", ".key", ".pfx"];

    /// <summary>
    /// Copia la e.firma a <c>e.firmas\{RFC}\</c> tal como viene; al reemplazar, quita los archivos de e.firma que ya
    /// había y no se copiaron.
    /// </summary>
    /// <returns>La carpeta donde quedó la e.firma.</returns>
    public static string Agregar(
        string? fielDir, string rfc, string? rutaCertificado, string? rutaLlave, string? rutaPfx, bool reemplazar)
    {
        // Validar returns an error message, or null when the RFC is valid.
        var valido = Rfc.Validar(rfc, out var normalizado);
        if (valido is not null) throw new FielLocalException(valido);
        // The path must be fully qualified so the destination never resolves against the current
        // directory.
        if (string.IsNullOrWhiteSpace(fielDir) || !Path.IsPathFullyQualified(fielDir))
            throw new FielLocalException("Elige primero la carpeta de e.firmas.");

        string[] origenes;
        // A .pfx takes priority, and any .cer or .key path passed with it is ignored.
        if (rutaPfx is not null)
        {
            origenes = [LocalFielStore.ValidarArchivo(rutaPfx, ".pfx")];
        }
        else
        {
            if (rutaCertificado is null || rutaLlave is null)
                throw new FielLocalException("Se necesita el .cer junto con el .key, o un .pfx.");
            origenes = [LocalFielStore.ValidarArchivo(rutaCertificado, ".cer"), LocalFielStore.ValidarArchivo(rutaLlave, ".key")];
        }

        var destino = Path.Combine(fielDir, normalizado);
        // Existing e.firma files are collected before copying, so the cleanup below compares
        // against what was there before.
        var existentes = Directory.Exists(destino) ? ArchivosDeEfirma(destino) : Array.Empty<string>();
        // Only .cer, .key and .pfx files count, so other files in the folder never block adding.
        if (existentes.Length > 0 && !reemplazar)
            throw new FielLocalException($"Ya hay una e.firma en {destino}.");

        Directory.CreateDirectory(destino);
        var copiados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var origen in origenes)
        {
            // Se copia como vino; si ya estaba en la carpeta, es el mismo archivo y no hay nada que copiar.
            var destinoArchivo = Path.GetFullPath(Path.Combine(destino, Path.GetFileName(origen)));
            // The full path is stored so it matches GetFullPath of the old files. For example,
            // replacing a .cer and .key with X.pfx copies X.pfx and then deletes the old .cer and
            // .key.
            copiados.Add(destinoArchivo);
            if (!MismoArchivo(origen, destinoArchivo)) File.Copy(origen, destinoArchivo, overwrite: true);
        }
        // Reemplazar es quedarse solo con los nuevos: los archivos de e.firma que ya había y no se copiaron se borran.
        foreach (var sobrante in existentes)
            if (!copiados.Contains(Path.GetFullPath(sobrante))) File.Delete(sobrante);

        return destino;
    }

    /// <summary>
    /// ¿Son el mismo archivo? Windows no distingue mayúsculas, así que tampoco. <see cref="File.Copy(string, string, bool)"/>
    /// de un archivo sobre sí mismo falla.
    /// </summary>
    private static bool MismoArchivo(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Quita la e.firma de un RFC: su carpeta <c>{RFC}\</c> dentro de la carpeta <c>e.firmas\</c>, con todo lo que
    /// tenga.
    /// </summary>
    /// <returns>La carpeta que se borró, o <c>null</c> si no había e.firma con ese RFC.</returns>
    public static string? Quitar(string? fielDir, string rfc, Action<string>? borrarCarpeta = null)
    {
        // The RFC is normalized so the folder name matches the one Agregar created.
        if (!Rfc.TryNormalize(rfc, out var normalizado))
            throw new FielLocalException($"'{rfc}' no tiene formato de RFC.");
        // As in Agregar, the folder must be fully qualified so nothing under the current directory
        // is deleted.
        if (string.IsNullOrWhiteSpace(fielDir) || !Path.IsPathFullyQualified(fielDir))
            throw new FielLocalException("Elige primero la carpeta de e.firmas.");

        var carpeta = Path.Combine(fielDir, normalizado);
        // A missing folder returns null instead of throwing. borrarCarpeta can replace the default
        // recursive delete.
        if (!Directory.Exists(carpeta)) return null;

        (borrarCarpeta ?? ((path) => Directory.Delete(path, recursive: true)))(carpeta);
        return carpeta;
    }

    /// <summary>Elige los archivos de e.firma entre los de la carpeta: el .pfx si no hay .cer; si no, el .cer y el .key.</summary>
    /// <param name="carpeta">La carpeta a mirar.</param>
    /// <returns>Cada archivo, o <c>null</c> donde no hay exactamente uno.</returns>
    public static (string? Cer, string? Key, string? Pfx) Detectar(string carpeta)
    {
        var pfx = Unico(carpeta, "*.pfx");
        // The .pfx is chosen only when it is the only .pfx and there is no .cer at all. For
        // example, a folder with A.pfx and B.cer returns B.cer, the single .key or null, and a
        // null .pfx.
        if (pfx is not null && Directory.GetFiles(carpeta, "*.cer").Length == 0)
            return (null, null, pfx);
        return (Unico(carpeta, "*.cer"), Unico(carpeta, "*.key"), null);
    }

    /// <summary>
    /// Los archivos de e.firma de una carpeta (<c>.cer</c>, <c>.key</c>, <c>.pfx</c>); los demás no se tocan al
    /// reemplazar.
    /// </summary>
    private static string[] ArchivosDeEfirma(string carpeta) =>
        Directory.GetFiles(carpeta).Where(f => Extensiones.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).ToArray();

    /// <summary>El único archivo de la carpeta que coincide con el patrón, o <c>null</c> si no hay ninguno o hay varios.</summary>
    internal static string? Unico(string carpeta, string patron)
    {
        var archivos = Directory.GetFiles(carpeta, patron);
        // No match and several matches both return null, so the caller cannot tell the two apart.
        return archivos.Length == 1 ? archivos[0] : null;
    }
}
