using System.Globalization;

namespace RalriRex.Mcp.Core;

/// <summary>
/// Las constantes y validaciones de la consulta de declaraciones
/// (<see cref="ConsultaDeclaraciones"/>).
/// </summary>
public static class DeclaracionesApi
{
    /// <summary>
    /// These paths are repeated in Documento.Declaraciones and Documento.DeclaracionesAnuales, so
    /// change them together.
    /// </summary>
    public const string RutaProvisionales = "api/v2/Consultar/decfiel";
    public const string RutaAnuales = "api/v2/Consultar/decanualfiel";

    /// <summary>Lo que acepta la consulta: un ZIP o un mensaje de texto.</summary>
    public const string Accept = "application/zip, text/plain";

    /// <summary>El primer ejercicio que se acepta.</summary>
    public const int PrimerEjercicio = 2000;

    /// <summary>
    /// GetMonthName throws for 0, so callers must handle Mes 0 before asking for a month name, as
    /// Periodo does.
    /// </summary>
    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>El nombre del mes en español.</summary>
    public static string NombreMes(int mes) => EsMx.DateTimeFormat.GetMonthName(mes);

    /// <summary>
    /// Las reglas de las declaraciones provisionales (mensuales). <c>mes=0</c> es todo el
    /// ejercicio. <c>tipo_documento</c> español llano: declaracion, pago o acuse.
    /// </summary>
    public static string? ValidarProvisionales(
        int ejercicio, int mes, string tipoDocumento,
        out ConsultaDeclaraciones? consulta,
        TimeProvider? tiempo = null)
    {
        // consulta is null on every error return, and set only when the method returns null.
        consulta = null;
        if (ValidarEjercicio(ejercicio, tiempo) is { } error)
        {
            return error;
        }

        // 0 is allowed here and stands for the whole year, not for a month.
        if (mes is < 0 or > 12)
        {
            return $"mes={mes} no es válido; usa 1 a 12, o 0 para todo el ejercicio.";
        }

        // A null type defaults to declaracion. Accented and plural forms and any casing map to one
        // canonical value, so " Pagos " becomes "pago".
        var tipo = (tipoDocumento ?? "declaracion").Trim().ToLowerInvariant() switch
        {
            "declaracion" or "declaración" => "declaracion",
            "pago" or "pagos" => "pago",
            "acuse" or "acuses" => "acuse",
            _ => null,
        };
        if (tipo is null)
        {
            return $"tipo_documento='{tipoDocumento}' no es válido; usa declaracion, pago o acuse.";
        }

        // Only the canonical type is stored, never the caller's spelling, because file names and
        // phrases depend on it.
        consulta = new ConsultaDeclaraciones(Anual: false, ejercicio, mes, tipo);
        return null;
    }

    /// <summary>
    /// Las reglas de las declaraciones anuales: declaracion o acuse, de todo el ejercicio.
    /// </summary>
    public static string? ValidarAnuales(
        int ejercicio, string tipoDocumento,
        out ConsultaDeclaraciones? consulta,
        TimeProvider? tiempo = null)
    {
        consulta = null;
        if (ValidarEjercicio(ejercicio, tiempo) is { } error)
        {
            return error;
        }

        var tipo = (tipoDocumento ?? "declaracion").Trim().ToLowerInvariant() switch
        {
            "declaracion" or "declaración" => "declaracion",
            "acuse" or "acuses" => "acuse",
            _ => null,
        };
        if (tipo is null)
        {
            return $"tipo_documento='{tipoDocumento}' no es válido; usa declaracion o acuse.";
        }

        // Mes is forced to 0 so annual queries never send mes.
        consulta = new ConsultaDeclaraciones(Anual: true, ejercicio, Mes: 0, tipo);
        return null;
    }

    private static string? ValidarEjercicio(int ejercicio, TimeProvider? tiempo)
    {
        var ahora = (tiempo ?? TimeProvider.System).GetUtcNow();
        // The current year follows Mexico City time, not UTC. At 2026-01-01T03:00Z it is still
        // 2025 in Mexico, so 2026 is rejected.
        var actual = Documento.EnMexico(ahora).Year;
        // The current year is accepted even though its returns may be incomplete.
        if (ejercicio < PrimerEjercicio || ejercicio > actual)
        {
            return $"ejercicio={ejercicio} no es válido; usa un año entre {PrimerEjercicio} y {actual}.";
        }

        return null;
    }

    /// <summary>
    /// Un 404 de RalriRex con "No se encontraron" es una respuesta válida del SAT — el
    /// contribuyente no tiene nada en ese periodo — no una falla operativa.
    /// </summary>
    public static bool EsSinResultados(FallaRalriRex falla) =>
        falla is not null
        && falla.StatusCode == 404
        && falla.Mensaje.Contains("No se encontraron", StringComparison.OrdinalIgnoreCase);
}
