/*
 * Builds a fixed catalog of fiscal queries. Each DefinicionConsulta holds a key, a title, an
 * endpoint path, the accepted content types, a label, a response kind, the parameters shown to the
 * user, and a function that turns the entered values into a query-string dictionary or an error
 * message. The builders look values up by the same keys declared in their Parametro lists, so a
 * key renamed in one place must be renamed in the other. Todas sets the menu order, and PorClave
 * finds a definition by its key. The date format and the range limit come from ConsultaFacturas,
 * so the checks here use the same values.
 */
using System.Globalization;
using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local.Consultas;

/// <summary>
/// Las consultas fiscales que RalriRex ofrece al usuario.
/// </summary>
public static class CatalogoConsultas
{
    /// <summary>
    /// Accept header shared by the queries that answer with JSON; the PDF and ZIP queries pass
    /// their own.
    /// </summary>
    private const string Json = "application/json, text/plain";

    /// <summary>Formato de fecha que usa la API: &quot;yyyy-MM-dd HH:mm:ss&quot;.</summary>
    public const string FormatoFechaApi = ConsultaFacturas.FormatoFechaApi;

    /// <summary>Maximo de dias que acepta el SAT entre la fecha inicial y la final de facturacion.</summary>
    public const int MaxDiasRango = ConsultaFacturas.MaxDiasRango;

    /// <summary>
    /// Turns (key, text) tuples into choice options and keeps their order, so the first tuple
    /// becomes the first option listed.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Opciones(params (string Clave, string Texto)[] o) =>
        o.Select(x => new KeyValuePair<string, string>(x.Clave, x.Texto)).ToList();

    /// <summary>
    /// Builder result for parameterless queries: an empty query and no error.
    /// </summary>
    private static (Dictionary<string, string> Query, string? Error) SinParametros() => (new Dictionary<string, string>(), null);

    // -- Constancia de Situación Fiscal --
    // La CSF y la Opinión usan el endpoint que publica el módulo de documentos.
    public static readonly DefinicionConsulta Csf = new(
        "csf",
        "Constancia de Situación Fiscal",
        RalriRex.Mcp.Core.Documento.ConstanciaSituacionFiscal.Endpoint,
        "application/pdf, text/plain",
        "CSF",
        TipoRespuesta.Pdf,
        Array.Empty<Parametro>(),
        _ => SinParametros());

    /// <summary>
    /// Same shape as Csf: a PDF response, no parameters, and an endpoint taken from the documents
    /// module.
    /// </summary>
    public static readonly DefinicionConsulta Opinion = new(
        "oc",
        "Opinión de Cumplimiento",
        RalriRex.Mcp.Core.Documento.OpinionCumplimiento.Endpoint,
        "application/pdf, text/plain",
        "OC",
        TipoRespuesta.Pdf,
        Array.Empty<Parametro>(),
        _ => SinParametros());

    public static readonly DefinicionConsulta InformacionFiscal = new(
        "infofiscal",
        "Información fiscal (datos de la CSF)",
        "api/v2/Consultar/informacionfiscalfiel",
        Json,
        "InfoFiscal",
        TipoRespuesta.InformacionFiscal,
        Array.Empty<Parametro>(),
        _ => SinParametros());

    /// <summary>
    /// There are no user parameters, but descargar=true is always sent.
    /// </summary>
    public static readonly DefinicionConsulta Comunicados = new(
        "comunicados",
        "Comunicados del SAT",
        "api/v2/Consultar/comunicadosfiel",
        Json,
        "Comunicados",
        TipoRespuesta.Comunicados,
        Array.Empty<Parametro>(),
        _ => (new Dictionary<string, string> { ["descargar"] = "true" }, null));

    /// <summary>
    /// The builder repeats the "notificadas" default because GetValueOrDefault returns null when
    /// the key was not entered.
    /// </summary>
    public static readonly DefinicionConsulta Notificaciones = new(
        "notificaciones",
        "Notificaciones del buzón tributario",
        "api/v2/Consultar/notificacionesfiel",
        Json,
        "Notificaciones",
        TipoRespuesta.Notificaciones,
        new[]
        {
            new Parametro("tipoNotificacion", "Tipo", TipoParametro.Eleccion, "notificadas",
                Opciones(("notificadas", "Notificadas"), ("pendientes", "Pendientes"))),
        },
        v => (new Dictionary<string, string>
        {
            ["tipoNotificacion"] = v.GetValueOrDefault("tipoNotificacion") ?? "notificadas",
            ["descargarNotificaciones"] = "true",
        }, null));

    // -- Declaraciones provisionales (DEC) --
    public static readonly DefinicionConsulta Declaraciones = new(
        "dec",
        "Declaraciones provisionales",
        "api/v2/Consultar/decfiel",
        "application/zip, text/plain",
        "DEC",
        TipoRespuesta.Archivo,
        new Parametro[]
        {
            new("ejercicio", "Ejercicio", TipoParametro.Entero, Ayuda: "Año, por ejemplo 2025."),
            new("mes", "Mes", TipoParametro.Eleccion, "0",
                Opciones(new[] { ("0", "Todo el año") }
                    .Concat(Enumerable.Range(1, 12).Select(m =>
                        (m.ToString(CultureInfo.InvariantCulture),
                         CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(m))))
                    .ToArray())),
            new("tipoDocumento", "Documento", TipoParametro.Eleccion, "declaracion",
                Opciones(("declaracion", "Declaración"), ("pago", "Línea de captura / pago"),
                    ("acuse", "Acuse"))),
        },
        v =>
        {
            // The year is checked first; on failure an empty query goes back with the message, and
            // the month is never examined.
            var err = ValidarEjercicio(v.GetValueOrDefault("ejercicio"), out var ejercicio);
            if (err != null) return (new(), err);
            // A missing month means "0" (whole year); the text as entered is what gets sent, not
            // the parsed number.
            var mes = v.GetValueOrDefault("mes") ?? "0";
            // Accepts 0 through 12; for example "13", "-1" or "abc" get the error message.
            if (!int.TryParse(mes, out var m) || m is < 0 or > 12)
                return (new(), "El mes debe ser de 1 a 12 (o 0 para todo el año).");
            return (new Dictionary<string, string>
            {
                ["ejercicio"] = ejercicio,
                ["mes"] = mes,
                ["tipoDocumento"] = v.GetValueOrDefault("tipoDocumento") ?? "declaracion",
            }, null);
        });

    // -- Declaraciones anuales (DECANUAL) --
    public static readonly DefinicionConsulta DeclaracionesAnuales = new(
        "decanual",
        "Declaraciones anuales (personas físicas)",
        "api/v2/Consultar/decanualfiel",
        "application/zip, text/plain",
        "DECANUAL",
        TipoRespuesta.Archivo,
        new Parametro[]
        {
            new("ejercicio", "Ejercicio", TipoParametro.Entero,
                Ayuda: "Año de la declaración, por ejemplo 2024."),
            new("tipoDocumento", "Documento", TipoParametro.Eleccion, "declaracion",
                Opciones(("declaracion", "Declaración"), ("acuse", "Acuse"))),
        },
        v =>
        {
            // Same year check as the provisional declarations; the annual query has no month.
            var err = ValidarEjercicio(v.GetValueOrDefault("ejercicio"), out var ejercicio);
            if (err != null) return (new(), err);
            return (new Dictionary<string, string>
            {
                ["ejercicio"] = ejercicio,
                ["tipoDocumento"] = v.GetValueOrDefault("tipoDocumento") ?? "declaracion",
            }, null);
        });

    /// <summary>
    /// Returns null when the year is valid, otherwise the message to show; the out value is set in
    /// both cases.
    /// </summary>
    private static string? ValidarEjercicio(string? texto, out string ejercicio)
    {
        // Null input becomes an empty string, which then fails the parse below.
        ejercicio = texto?.Trim() ?? "";
        // The upper bound is the current year in UTC, so next year is rejected.
        var max = DateTime.UtcNow.Year;
        // NumberStyles.None rejects signs and separators, so "+2024" or "2,024" fail; the accepted
        // range is PrimerEjercicio through the current year.
        if (!int.TryParse(ejercicio, NumberStyles.None, CultureInfo.InvariantCulture, out var y) || y < DeclaracionesApi.PrimerEjercicio || y > max)
            return $"Escribe el ejercicio (año entre {DeclaracionesApi.PrimerEjercicio} y {max}).";
        return null;
    }

    // Arma query + error de validacion; convierte fechas bonitas a formato API.
    private static (Dictionary<string, string> Query, string? Error) ArmarQueryFacturas(
        IReadOnlyDictionary<string, string> v)
    {
        // This base query is built before any check, and every error path returns it together with
        // the message. descargaPdfs becomes "true" only for the exact text "true"; anything else
        // sends "false".
        var query = new Dictionary<string, string>
        {
            ["tipo"] = v.GetValueOrDefault("tipo") ?? "recibidos",
            ["estatusFactura"] = v.GetValueOrDefault("estatusFactura") ?? "-1",
            ["descargaComprobantes"] = "true",
            ["descargaPdfs"] = v.GetValueOrDefault("descargaPdfs") == "true" ? "true" : "false",
            ["solicitaMetadata"] = "false",
        };

        // A UUID search returns here, so desde and hasta are never read or validated.
        if (v.GetValueOrDefault("tipoBusqueda") == "UUID")
        {
            var uuid = v.GetValueOrDefault("uuid")?.Trim();
            // A null or empty field fails TryParse and gets the example message.
            if (!Guid.TryParse(uuid, out _))
                return (query, "Escribe un UUID (folio fiscal) válido, por ejemplo 6F9619FF-8B86-D011-B42D-00C04FC964FF.");
            query["tipoBusqueda"] = "UUID";
            // Non-null here, because TryParse succeeded on this value.
            query["UUID"] = uuid!;
            return (query, null);
        }

        // Both dates must match yyyy-MM-dd exactly; if either one is missing or malformed, the
        // same single message is returned.
        if (!DateOnly.TryParseExact(v.GetValueOrDefault("desde"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var desde)
            || !DateOnly.TryParseExact(v.GetValueOrDefault("hasta"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hasta))
            return (query, "Elige la fecha inicial y la final.");
        // Equal dates are allowed and cover a single day.
        if (desde > hasta)
            return (query, "La fecha inicial no puede ser posterior a la final.");
        // The range runs from 00:00:00 on the first day to 23:59:59 on the last. N calendar days
        // therefore measure just under N days. For example, 2025-01-01 to 2025-01-31 gives about
        // 30.99999 and passes only when MaxDiasRango is at least 31.
        var dtDesde = desde.ToDateTime(TimeOnly.MinValue);
        var dtHasta = hasta.ToDateTime(new TimeOnly(23, 59, 59));
        if ((dtHasta - dtDesde).TotalDays > MaxDiasRango)
            return (query, $"El rango no puede pasar de {MaxDiasRango} días.");

        query["tipoBusqueda"] = "Fecha";
        // Invariant culture keeps the API format independent of the machine's locale settings.
        query["fecha_inicial"] = dtDesde.ToString(FormatoFechaApi, CultureInfo.InvariantCulture);
        query["fecha_final"] = dtHasta.ToString(FormatoFechaApi, CultureInfo.InvariantCulture);
        return (query, null);
    }

    // -- Facturas CFDI --
    public static readonly DefinicionConsulta Facturas = new(
        "fac",
        "Facturas (CFDI)",
        "api/v2/Consultar/facfiel",
        Json,
        "Facturas",
        TipoRespuesta.Facturas,
        new Parametro[]
        {
            new("tipo", "Facturas", TipoParametro.Eleccion, "recibidos",
                Opciones(("recibidos", "Recibidas"), ("emitidos", "Emitidas"))),
            new("tipoBusqueda", "Buscar por", TipoParametro.Eleccion, "Fecha",
                Opciones(("Fecha", "Rango de fechas"), ("UUID", "Folio fiscal (UUID)"))),
            new("desde", "Desde", TipoParametro.Fecha, VisibleSi: ("tipoBusqueda", "Fecha")),
            new("hasta", "Hasta", TipoParametro.Fecha,
                Ayuda: $"Máximo {MaxDiasRango} días entre las dos fechas.",
                VisibleSi: ("tipoBusqueda", "Fecha")),
            new("uuid", "UUID", TipoParametro.Texto, VisibleSi: ("tipoBusqueda", "UUID")),
            new("estatusFactura", "Estatus", TipoParametro.Eleccion, "-1",
                Opciones(("-1", "Todas"), ("1", "Vigentes"), ("0", "Canceladas"))),
            new("descargaPdfs", "Descargar también el PDF de cada factura", TipoParametro.Booleano, "false",
                Ayuda: "Tarda más: el SAT genera un PDF por factura."),
        },
        ArmarQueryFacturas);

    /// <summary>Todas las consultas, en el orden del menú de RalriRex.</summary>
    public static IReadOnlyList<DefinicionConsulta> Todas { get; } = new[]
    {
        Csf, Opinion, InformacionFiscal, Comunicados, Notificaciones, Declaraciones,
        DeclaracionesAnuales, Facturas,
    };

    /// <summary>
    /// Exact, case-sensitive comparison on Clave, returning null when no query matches.
    /// </summary>
    public static DefinicionConsulta? PorClave(string clave) =>
        Todas.FirstOrDefault(c => c.Clave == clave);
}
