using System.Text.RegularExpressions;

namespace RalriRex.Mcp.Local;

/// <summary>
/// El entorno del que un proceso sabe qué contraseña usar.
/// </summary>
/// <param name="leer">
/// Devuelve el valor de una variable, o <see langword="null"/> si no está puesta.
/// </param>
/// <param name="desdeArchivo">
/// Dice si el valor de una variable salió del archivo de configuración guardado; si no se da,
/// ninguna cuenta como del archivo.
/// </param>
public sealed partial class Entorno(
    Func<string, string?> leer,
    Func<string, bool>? desdeArchivo = null)
{
    /// <summary>
    /// Without this function no value counts as coming from the saved file, so EsDelArchivo always
    /// returns false.
    /// </summary>
    private readonly Func<string, bool> _desdeArchivo = desdeArchivo ?? (static _ => false);

    /// <summary>
    /// Las variables de entorno del proceso y, atrás, el archivo que la ventana
    /// "Configurar RalriRex" guardó.
    /// </summary>
    public static Entorno ProcesoYArchivo(AlmacenConfiguracion almacen) =>
        new(ConArchivo(n => Environment.GetEnvironmentVariable(n), almacen.Leer),
            DesdeArchivo(n => Environment.GetEnvironmentVariable(n), almacen.Leer));

    /// <summary>
    /// La variable de entorno manda: quien la pone sabe lo que hace, y debe poder probar algo
    /// distinto sin tocar el archivo. Si no está, se usa el valor guardado en el archivo.
    /// </summary>
    public static Func<string, string?> ConArchivo(
        Func<string, string?> env, Func<ConfiguracionGuardada?> archivo) =>
        nombre =>
        {
            // The process value is normalised first. A blank variable or an unreplaced ${...}
            // placeholder falls through to the saved value as if it were unset.
            var valor = Normalizar(env(nombre));
            // The saved configuration is consulted only when the process gives nothing, and it is
            // called on each such lookup. Its value gets the same normalisation, so an empty saved
            // entry also gives null.
            return valor is not null ? valor : Normalizar(archivo()?.Valor(nombre));
        };

    /// <summary>
    /// Vale <see langword="true"/> solo si lo que manda es lo guardado: la variable del proceso
    /// no está puesta y el archivo sí tiene el dato.
    /// </summary>
    public static Func<string, bool> DesdeArchivo(
        Func<string, string?> env, Func<ConfiguracionGuardada?> archivo) =>
        nombre => Normalizar(env(nombre)) is null && Normalizar(archivo()?.Valor(nombre)) is not null;

    /// <summary>Lee el valor de cada dato.</summary>
    public Func<string, string?> Leer { get; } = leer;
    /// <summary>De dónde vino cada dato, para poder decir luego dónde cambiarlo.</summary>
    public Func<string, bool> EsDelArchivo => _desdeArchivo;

    /// <summary>El valor del dato, o <see langword="null"/> si ninguno lo dio.</summary>
    public string? this[string nombre] => leer(nombre);

    /// <summary>
    /// El entorno del proceso.
    /// </summary>
    public static readonly Entorno Proceso = new(nombre => Normalizar(Environment.GetEnvironmentVariable(nombre)));

    /// <summary>
    /// Un valor vacío o un marcador sin reemplazar (p. ej. <c>${env:RALRIREX_FIEL_PASSWORD}</c>)
    /// cuentan como no dados.
    /// </summary>
    public static string? Normalizar(string? valor) =>
        string.IsNullOrWhiteSpace(valor) || MarcadorSinReemplazar().IsMatch(valor)
            ? null
            : valor;

    // ^\s*\$\{[^}]*\}\s*$ — acepta cualquier ${nombre}, no solo ${env:RALRIREX_*}.
    [GeneratedRegex(@"^\s*\$\{[^}]*\}\s*$")]
    private static partial Regex MarcadorSinReemplazar();
}
