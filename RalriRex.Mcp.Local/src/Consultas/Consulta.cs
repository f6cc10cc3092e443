/*
 * Describes a query as immutable records: its route, headers and parameters, plus a delegate that
 * maps entered values to query-string pairs or an error message.
 */
namespace RalriRex.Mcp.Local.Consultas;

public sealed record Parametro(
    string Clave,
    string Etiqueta,
    TipoParametro Tipo,
    string? Default = null,
    IReadOnlyList<KeyValuePair<string,string>>? Opciones = null,
    string? Ayuda = null,
    (string ParamOrigen, string ValorRequerido)? VisibleSi = null);

public sealed record DefinicionConsulta(
    string Clave,
    string Nombre,
    string Ruta,
    string Accept,
    string Prefijo,
    TipoRespuesta Respuesta,
    IReadOnlyList<Parametro> Parametros,
    Func<IReadOnlyDictionary<string,string>, (Dictionary<string,string> Query, string? Error)> ArmarQuery)
{
    /// <summary>
    /// Anything that formats the record as text shows only its name.
    /// </summary>
    public override string ToString() => Nombre;
}
