namespace RalriRex.Mcp.Local.Consultas;

/// <summary>
/// Lo que queda tras extraer una consulta: los archivos en disco, la carpeta donde quedaron y el resumen
/// en lenguaje natural.
/// </summary>
public sealed record Extraccion(IReadOnlyList<string> Archivos, string Carpeta, string Resumen);
