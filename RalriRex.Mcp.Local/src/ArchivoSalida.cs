namespace RalriRex.Mcp.Local;

/// <summary>
/// Guarda lo descargado sin sobrescribir nunca lo que ya había en la carpeta.
/// </summary>
public static class ArchivoSalida
{
    /// <summary>
    /// Escribe <paramref name="contenido"/> en <paramref name="carpeta"/> (la crea si hace falta) con el
    /// nombre sugerido o, si ya existe un archivo así, con <c>_2</c>, <c>_3</c>… antes de la extensión.
    /// </summary>
    /// <returns>La ruta que se escribió.</returns>
    public static string GuardarSinSobrescribir(string carpeta, string nombre, byte[] contenido)
    {
        Directory.CreateDirectory(carpeta);
        var baseNombre = Path.GetFileNameWithoutExtension(nombre);
        var extension = Path.GetExtension(nombre);
        for (var i = 1; ; i++)
        {
            var ruta = Path.Combine(carpeta, i == 1 ? nombre : $"{baseNombre}_{i}{extension}");
            try
            {
                // CreateNew fails when the file exists, so a file written meanwhile is not replaced either.
                using var archivo = new FileStream(ruta, FileMode.CreateNew, FileAccess.Write);
                archivo.Write(contenido);
                return ruta;
            }
            catch (IOException) when (File.Exists(ruta))
            {
            }
        }
    }
}
