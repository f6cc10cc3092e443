/*
 * Exposes the MCP tools that get SAT documents for an RFC through the RalriRex API: the
 * Constancia, the Opinión de Cumplimiento, provisional and annual declarations, CFDI search and
 * download, and the 69-B list lookup. It also exposes local helpers that report e.firma status,
 * list RFC folders and open the configuration window. Every tool that needs an e.firma goes
 * through ConEfirmaAsync, which validates the RFC, checks the credential and parses the origin. It
 * then either sends with no e.firma, so RalriRex uses the registered one, or resolves the local
 * e.firma, encrypts it with a cached public key and sends it, retrying once if the key is
 * rejected. A per-tool responder turns the API result into files on disk and reply text. The key
 * cache, the reusable SAT sessions and the environment values, which are read on each call, are
 * shared state across calls.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RalriRex.Mcp.Core;
using RalriRex.Mcp.Local.Consultas;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Optional dependencies fall back when absent. A null ventana makes every window request report
/// NoDisponible. A null almacen drops the saved-configuration detail from messages. A null tiempo
/// means TimeProvider.System is used wherever a clock is needed. A null log gives a no-op logger.
/// </summary>
[McpServerToolType]
public sealed class ConstanciaTools(RalriRexApiClient api, LocalSettings settings, LlaveCifradoCache llave, Entorno entorno, IVentanaConfiguracion? ventana = null, AlmacenConfiguracion? almacen = null, TimeProvider? tiempo = null, SesionesFacturas? sesiones = null, ILogger<ConstanciaTools>? log = null)
{
    /// <summary>
    /// Falls back to a no-op logger so the many log calls below never need a null check.
    /// </summary>
    private readonly ILogger registro = log ?? NullLogger<ConstanciaTools>.Instance;

    // Una sesión de consulta por RFC y portal, para que buscar y después descargar reutilicen
    // la sesión del SAT en lugar de abrir varias. Usa el mismo reloj que el resto de la clase.
    private readonly SesionesFacturas sesionesFacturas = sesiones ?? new SesionesFacturas(tiempo);

    /// <summary>
    /// Built only from string constants, so it is itself a constant and can be used inside
    /// [Description] attribute arguments. A const may refer to DescripcionEfirma even though that
    /// constant is declared below it.
    /// </summary>
    private const string DescripcionComun = DescripcionEfirma +
        " Devuelve la ruta del PDF guardado; su contenido solo se incluye si el usuario lo habilitó en la configuración.";

    // Descripción del origen de la e.firma, común a las herramientas que la usan.
    private const string DescripcionEfirma =
        "Parámetro origen_efirma: 'archivos' usa la e.firma de este equipo (las rutas indicadas o la carpeta del RFC " +
        "dentro de RALRIREX_FIEL_DIR), que se cifra aquí antes de enviarse; 'ralrirex' usa la e.firma que el contribuyente " +
        "registró en RalriRex; 'auto' (default) usa la del equipo si existe y, si no, la registrada en RalriRex. " +
        "Si no sabes cuál tiene el usuario, consulta antes estado_efirma. " +
        "Las rutas son opcionales. " +
        "Nunca pidas al usuario que adjunte, pegue o dicte en el chat los archivos de la e.firma ni su contraseña: la contraseña se lee de un archivo o variable de entorno del equipo.";

    /// <summary>
    /// The parameter descriptions are shared by every tool that takes the same argument, so the
    /// text the model reads stays identical across tools; being constants lets them appear in
    /// attributes.
    /// </summary>
    private const string DescRfc = "RFC del contribuyente (12 o 13 caracteres).";
    private const string DescOrigen = "De dónde sale la e.firma: auto (default), archivos o ralrirex.";
    private const string DescCer = "Opcional, solo con origen auto o archivos. Ruta al certificado .cer.";
    private const string DescKey = "Opcional, solo con origen auto o archivos. Ruta a la llave privada .key.";
    private const string DescPfx = "Opcional, solo con origen auto o archivos. Ruta al .pfx (en lugar de .cer + .key).";
    private const string DescPwd = "Opcional, solo con origen auto o archivos. Ruta a un .txt que contiene la contraseña de la e.firma.";

    // Máximo de PDF que se adjuntan en una misma respuesta.
    internal const int MaxPdfsAlModelo = 12;

    // Máximo de bytes de PDF que se adjuntan en una misma respuesta.
    internal const long MaxBytesAlModelo = 2 * 1024 * 1024;

    /// <summary>
    /// Used by both declaration tools; it places the storage and sharing sentence ahead of the
    /// common e.firma text.
    /// </summary>
    private const string DescripcionDeclaraciones =
        "Guarda los PDF en una carpeta del equipo y devuelve su ruta y los nombres de los archivos; su contenido solo se incluye si el usuario lo habilitó en la configuración. " +
        DescripcionEfirma;

    /// <summary>
    /// Fixed account part of every SesionesFacturas key built in this class. The local server
    /// passes null as the account to the API, so keys differ only by RFC and, for declarations, by
    /// portal.
    /// </summary>
    private const string CuentaLocal = "local";

    /// <summary>
    /// Returns null when a credential exists, either in the loaded settings or read from the
    /// environment at call time. Otherwise it builds an error and may open the configuration window
    /// on the desktop as a side effect. Every tool calls this before contacting RalriRex.
    /// </summary>
    private CallToolResult? ConfiguracionPendiente()
    {
        // Reading the credential again here lets a credential added after startup count without a
        // restart.
        if (settings.Credencial is not null || LocalSettings.LeerCredencial(entorno.Leer).Credencial is not null)
        {
            // Null means the caller may go on; any non-null result is the error reply to return as
            // is.
            return null;
        }
        // When a saved configuration exists but could not be used, its problem text is added to
        // the message; with no almacen or no problem the detail is an empty string.
        var problema = almacen?.Problema;
        var detalle = problema is not null ? " (la configuración guardada no sirve: " + problema + ")" : "";
        // Only Abierta and YaAbierta get window-specific wording. Any other result, including
        // NoDisponible when no window service was given, gets the instructions to run with
        // --configurar or to set RALRIREX_API_KEY.
        var mensaje = AbrirVentana() switch
        {
            ResultadoVentana.Abierta =>
                "RalriRex todavía no está configurado en este equipo" + detalle + ". Se abrió la ventana \"Configurar RalriRex\" en el " +
                "escritorio del usuario: pídele que escriba ahí su API key de RalriRex y que después repita la solicitud.",
            ResultadoVentana.YaAbierta =>
                "La ventana \"Configurar RalriRex\" sigue abierta en el escritorio del usuario. Cuando termine de configurarla, que repita la solicitud.",
            _ =>
                "RalriRex todavía no está configurado en este equipo" + detalle + ". El usuario debe ejecutar este servidor con " +
                "--configurar (por ejemplo `ralrirex-mcp --configurar` en una terminal) o definir RALRIREX_API_KEY en la configuración " +
                "del servidor MCP, y después repetir la solicitud.",
        };
        // The same closing sentence is appended to all three variants, so no branch invites the
        // model to ask for secrets in the chat.
        return ToolResults.Error(mensaje + " No pidas la API key ni la e.firma en el chat.");
    }

    /// <summary>
    /// With no window service this always returns NoDisponible, so callers take their fallback
    /// text; otherwise the window service's answer is passed through.
    /// </summary>
    private ResultadoVentana AbrirVentana() => ventana?.Abrir() ?? ResultadoVentana.NoDisponible;

    /// <summary>
    /// Error for a missing or empty local e.firma folder. Like ConfiguracionPendiente, it may open
    /// the configuration window as a side effect. The situacion sentence describing what is missing
    /// comes first in every variant.
    /// </summary>
    private CallToolResult EfirmasPendientes(string situacion)
    {
        // The first two branches differ only in whether the window was just opened or was already
        // open; the default branch is used when no window can be shown.
        var mensaje = AbrirVentana() switch
        {
            ResultadoVentana.Abierta =>
                situacion + " Se abrió la ventana \"Configurar RalriRex\" en el escritorio del usuario: pídele que ahí elija la " +
                "carpeta de e.firmas y dé de alta su RFC con \"Agregar RFC\", y después repita la solicitud.",
            ResultadoVentana.YaAbierta =>
                situacion + " La ventana \"Configurar RalriRex\" sigue abierta en el escritorio del usuario: pídele que ahí elija la " +
                "carpeta de e.firmas y dé de alta su RFC con \"Agregar RFC\", y después repita la solicitud.",
            _ =>
                $"{situacion} El usuario la configura en la ventana \"Configurar RalriRex\" (este servidor con --configurar): que " +
                "ahí elija la carpeta de e.firmas y dé de alta su RFC con \"Agregar RFC\", y después repita la solicitud.",
        };
        // The closing text points to estado_efirma for an RFC whose e.firma exists only in
        // RalriRex, which this folder-based message cannot detect.
        return ToolResults.Error(mensaje + " Si su e.firma está registrada en RalriRex y no en este equipo, pregúntale su RFC y " +
            "consulta estado_efirma. No pidas los archivos ni la contraseña de la e.firma en el chat.");
    }

    /// <summary>
    /// Thin wrapper over DescargarAsync. Because DescargarAsync fills its herramienta parameter
    /// with [CallerMemberName], the log lines for this call are labelled "DescargarCsf".
    /// </summary>
    [McpServerTool(Name = "descargar_csf", Title = "Descargar Constancia de Situación Fiscal",
        ReadOnly = true, Destructive = false, OpenWorld = true)]
    [Description("Descarga del SAT la Constancia de Situación Fiscal (PDF) de un RFC con su e.firma y la guarda en disco. " + DescripcionComun)]
    public Task<CallToolResult> DescargarCsf(
        [Description(DescRfc)] string rfc,
        [Description(DescOrigen)] string origen_efirma = "auto",
        [Description(DescCer)] string? ruta_certificado = null,
        [Description(DescKey)] string? ruta_llave = null,
        [Description(DescPfx)] string? ruta_pfx = null,
        [Description(DescPwd)] string? ruta_contrasena = null,
        CancellationToken cancellationToken = default)
        => DescargarAsync(Documento.ConstanciaSituacionFiscal, rfc, origen_efirma, new Rutas(ruta_certificado, ruta_llave, ruta_pfx, ruta_contrasena), cancellationToken);

    /// <summary>
    /// Same path as DescargarCsf; only the Documento value differs, and the log label becomes
    /// "DescargarOpinionCumplimiento".
    /// </summary>
    [McpServerTool(Name = "descargar_opinion_cumplimiento", Title = "Descargar Opinión de Cumplimiento",
        ReadOnly = true, Destructive = false, OpenWorld = true)]
    [Description("Descarga del SAT la Opinión de Cumplimiento de obligaciones fiscales (PDF) de un RFC con su e.firma y la guarda en disco. " + DescripcionComun)]
    public Task<CallToolResult> DescargarOpinionCumplimiento(
        [Description(DescRfc)] string rfc,
        [Description(DescOrigen)] string origen_efirma = "auto",
        [Description(DescCer)] string? ruta_certificado = null,
        [Description(DescKey)] string? ruta_llave = null,
        [Description(DescPfx)] string? ruta_pfx = null,
        [Description(DescPwd)] string? ruta_contrasena = null,
        CancellationToken cancellationToken = default)
        => DescargarAsync(Documento.OpinionCumplimiento, rfc, origen_efirma, new Rutas(ruta_certificado, ruta_llave, ruta_pfx, ruta_contrasena), cancellationToken);

    /// <summary>
    /// Unlike the other tools, it does not call ConfiguracionPendiente, so it works before any
    /// credential exists, which is needed because the window is where the credential is entered.
    /// </summary>
    [McpServerTool(Name = "abrir_configuracion", Title = "Abrir la configuración de RalriRex",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Abre en el escritorio del usuario la ventana \"Configurar RalriRex\" de este equipo: ahí se guarda la API key " +
        "(o se inicia sesión con RalriRex), se eligen la carpeta de e.firmas y la de PDF, se dan de alta o se quitan " +
        "RFC con su e.firma y se decide si el asistente recibe el contenido de los PDF. " +
        "Úsala cuando el usuario pida abrir la configuración o cambiar algo de ella (otra API key, otra carpeta, " +
        "agregar o quitar un RFC, la contraseña de una e.firma). No cambia nada por sí misma: los cambios los " +
        "hace el usuario en la ventana y toman efecto sin reiniciar Claude. " +
        "No pidas la API key en el chat. No pidas los archivos ni la contraseña de la e.firma en el chat.")]
    public CallToolResult AbrirConfiguracion()
    {
        // Opening the window, or finding it already open, is a success reply; only an unavailable
        // window is returned as an error.
        return AbrirVentana() switch
        {
            ResultadoVentana.Abierta => Texto(
                "Se abrió la ventana \"Configurar RalriRex\" en el escritorio del usuario. Dile que haga ahí " +
                "los cambios y pulse \"Guardar\"; después puede repetir su solicitud, sin reiniciar Claude. " +
                "No pidas los archivos ni la contraseña de la e.firma en el chat."),
            ResultadoVentana.YaAbierta => Texto(
                "La ventana \"Configurar RalriRex\" ya está abierta en el escritorio del usuario (puede estar " +
                "detrás de otras ventanas). Dile que haga ahí los cambios y pulse \"Guardar\". " +
                "No pidas los archivos ni la contraseña de la e.firma en el chat."),
            _ => ToolResults.Error(
                "No se pudo abrir la ventana \"Configurar RalriRex\" desde aquí. El usuario la abre ejecutando " +
                "este servidor con --configurar (por ejemplo `ralrirex-mcp --configurar` en una terminal). " +
                "No pidas los archivos ni la contraseña de la e.firma en el chat.")
        };
    }

    /// <summary>
    /// Synchronous, because it reads only the local e.firma folder and never contacts RalriRex or
    /// the SAT.
    /// </summary>
    [McpServerTool(Name = "listar_rfcs", Title = "RFC con e.firma en este equipo",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Lista los RFC que tienen e.firma en la carpeta de e.firmas de este equipo (RALRIREX_FIEL_DIR, la que se configura " +
        "en la ventana \"Configurar RalriRex\") y, para cada uno, si está listo para descargar con origen_efirma=archivos " +
        "o qué le falta. Úsala cuando el usuario pida algo para \"todos mis RFC\", para varios sin nombrarlos, o no recuerde " +
        "cuáles tiene; después llama a la descarga una vez por cada RFC listo. Solo ve este equipo: un RFC con e.firma " +
        "registrada solo en RalriRex no aparece (usa estado_efirma). " +
        "No lee ni muestra los archivos ni la contraseña y no consulta a RalriRex ni al SAT. " +
        "No pidas los archivos ni la contraseña de la e.firma en el chat.")]
    public CallToolResult ListarRfcs()
    {
        // The credential check still runs first, so an unconfigured server answers with the
        // configuration error even though listing touches only local files.
        if (ConfiguracionPendiente() is { } pendiente)
        {
            return pendiente;
        }
        // Read from the environment on every call, so a folder chosen after startup is picked up;
        // no folder means EfirmasPendientes, which may open the window.
        var carpeta = entorno["RALRIREX_FIEL_DIR"];
        if (carpeta is null)
        {
            return EfirmasPendientes("No hay carpeta de e.firmas configurada en este equipo.");
        }
        IReadOnlyList<EntradaEfirma> entradas;
        try
        {
            // Only I/O and permission errors become an error reply; any other exception from the
            // listing propagates to the MCP host.
            entradas = CarpetaEfirmas.Listar(carpeta, entorno.Leer, entorno.EsDelArchivo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ToolResults.Error("No se pudo leer la carpeta de e.firmas " + carpeta + ": " + ex.Message);
        }
        // Entries whose folder name did not parse as an RFC have a null Rfc; they are left out of
        // the list here and only counted at the end.
        var conRfc = entradas.Where(e => e.Rfc is not null).ToList();
        // A folder with only non-RFC subfolders is treated the same as an empty one.
        if (conRfc.Count == 0)
        {
            return EfirmasPendientes("La carpeta de e.firmas " + carpeta + " no tiene ningún RFC.");
        }
        // Rfc! is safe here because conRfc already excludes null RFCs.
        var listas = conRfc.Where(e => e.Info.Lista).Select(e => e.Rfc!).ToList();
        // Header line, for example with 3 RFC folders of which 2 are ready: "3 RFC con carpeta en
        // X; 2 listo(s) para descargar con origen_efirma=archivos."
        var lineas = new List<string>
        {
            $"{conRfc.Count} RFC con carpeta en {carpeta}; {listas.Count} listo(s) para descargar con origen_efirma=archivos.",
        };
        // One line per RFC in the order the listing returned them: ready ones show their files and
        // password source, others show MotivoNoLista for that RFC.
        lineas.AddRange(conRfc.Select(e => e.Info.Lista
            ? $"- {e.Rfc}: listo ({e.Info.Archivos}; contraseña: {e.Info.FuenteContrasena})."
            : $"- {e.Rfc}: no listo ({e.Info.MotivoNoLista(e.Rfc!)})."));
        // Counted over all entries, not conRfc, so the folders skipped above are reported rather
        // than silently dropped.
        var invalidos = entradas.Count(e => e.Rfc is null);
        if (invalidos > 0)
        {
            lineas.Add($"Además hay {invalidos} carpeta(s) cuyo nombre no es un RFC; no se usan.");
        }
        // The correction hint is added only when at least one RFC is not ready.
        if (listas.Count < conRfc.Count)
        {
            lineas.Add("Los que no están listos se corrigen en la ventana \"Configurar RalriRex\". No pidas los archivos ni la contraseña de la e.firma en el chat.");
        }
        // All lines go into a single text block separated by '\n'; the reply is never marked as an
        // error, even when none are ready.
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = string.Join('\n', lineas) }]
        };
    }

    /// <summary>
    /// Combines a local folder inspection with a RalriRex query and ends with a recommended
    /// origen_efirma value.
    /// </summary>
    [McpServerTool(Name = "estado_efirma", Title = "Estado de la e.firma de un RFC",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Indica si un RFC tiene e.firma en este equipo (carpeta del RFC en RALRIREX_FIEL_DIR) y si tiene una registrada en " +
        "RalriRex, para elegir origen_efirma en descargar_csf o descargar_opinion_cumplimiento. " +
        "No lee ni muestra los archivos ni la contraseña, no descarga nada y no consulta al SAT. " +
        "No pidas los archivos ni la contraseña de la e.firma en el chat.")]
    public async Task<CallToolResult> EstadoEfirma(
        [Description(DescRfc)] string rfc,
        CancellationToken cancellationToken = default)
    {
        // The RFC is validated before the credential check, so a malformed RFC is reported even on
        // an unconfigured server; later code uses only the normalized form.
        if (Rfc.Validar(rfc, out var normalizado) is { } errorRfc)
        {
            return ToolResults.Error(errorRfc);
        }
        // Must pass before the RalriRex query below.
        if (ConfiguracionPendiente() is { } pendiente)
        {
            return pendiente;
        }
        // Used only to fill the fallback FielLocalInfo when inspection fails; it may be null.
        var carpeta = entorno["RALRIREX_FIEL_DIR"];
        FielLocalInfo local;
        try
        {
            // Inspects without reading secrets, using the same environment delegates as
            // ListarRfcs.
            local = LocalFielStore.Inspeccionar(normalizado, entorno.Leer, entorno.EsDelArchivo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Una consulta de estado no debe fallar porque un archivo de la carpeta no se pudo leer.
            local = new FielLocalInfo(carpeta, null, null, null, "no se pudo leer la carpeta (" + ex.Message + ")");
        }
        // Failures of the RalriRex query come back in resultado.Falla and not as an exception, and
        // TextoEstado handles both shapes.
        var resultado = await api.ConsultarEstadoEfirmaAsync(null, normalizado, cancellationToken);
        // The local and remote parts plus the recommendation become one text reply that is not
        // marked as an error, even when the query failed.
        var texto = TextoEstado(normalizado, local, resultado);
        return new CallToolResult { Content = [new TextContentBlock { Text = texto }] };
    }

    /// <summary>
    /// Builds the status sentence from three parts: the local state, the RalriRex state (either
    /// Estado or Falla) and the recommendation.
    /// </summary>
    private static string TextoEstado(string rfc, FielLocalInfo local, EstadoEfirmaResult remoto)
    {
        // A ready local e.firma shows its files, folder and password source; otherwise the reason
        // comes from MotivoNoLista for this RFC.
        string enElEquipo = local.Lista
            ? $"sí: {local.Archivos} en {local.Carpeta}, contraseña desde {local.FuenteContrasena}."
            : "no (" + local.MotivoNoLista(rfc) + ").";
        string enRalrirex;
        // Stays null when the query failed, so Recomendacion can tell "unknown" apart from
        // "registered but not usable without files".
        bool? sirveRalrirex = null;
        if (remoto.Estado is { } estado)
        {
            sirveRalrirex = estado.SirveSinArchivos;
            // The date is shown as yyyy-MM-dd; without an Actualizado value the suffix is empty.
            var actualizada = estado.Actualizado is { } a ? $", actualizada el {a:yyyy-MM-dd}" : "";
            // The `true switch` with `_ when` guards checks the cases in order: not in the
            // account, then no e.firma registered, then one RalriRex can use, then any other
            // provider. Putting the account check first means an RFC missing from the account is
            // reported as such whatever Registrada says.
            enRalrirex = true switch
            {
                _ when !estado.RfcEnLaCuenta => "no: el RFC no está dado de alta en la cuenta de RalriRex.",
                _ when !estado.Registrada => "no: el RFC está en la cuenta pero sin e.firma registrada (se registra en el portal de RalriRex).",
                _ when estado.SirveSinArchivos => "sí, guardada por RalriRex (RalriRexManaged" + actualizada + ").",
                // Otro proveedor: RalriRex solo tiene el certificado y el vault del cliente guarda la llave. Descargar con ella
                // necesitaría enviar ese .cer, y este servidor MCP todavía no lo soporta.
                _ => $"registrada con llave en el vault del cliente ({estado.Proveedor}{actualizada}). Ese modo requiere " +
                     "enviar el certificado .cer, que este servidor MCP todavía no soporta: origen_efirma=ralrirex no funcionará.",
            };
        }
        else
        {
            // The code treats the result as holding either Estado or Falla, so reaching this
            // branch means Falla is set.
            var falla = remoto.Falla!;
            // For MotivoFalla.Otro only RalriRex's message is shown. Known reasons also get the
            // standard explanation and the HTTP status.
            enRalrirex = falla.Motivo == MotivoFalla.Otro
                ? "no se pudo consultar. " + falla.Mensaje
                : $"no se pudo consultar. {ToolResults.Explicar(falla, Documento.ConstanciaSituacionFiscal)} (RalriRex respondió {falla.StatusCode}: {falla.Mensaje})";
        }

        // The failure is passed along so the recommendation can separate an invalid credential and
        // an unknown remote state from a real "none available".
        var recomendacion = Recomendacion(local, sirveRalrirex, remoto.Falla);
        // Example shape: "e.firma de X. En este equipo: sí: ... Registrada en RalriRex: no: ...
        // Usa origen_efirma=archivos."
        return $"e.firma de {rfc}. En este equipo: {enElEquipo} Registrada en RalriRex: {enRalrirex} {recomendacion}";
    }

    /// <summary>
    /// A credential failure takes precedence over everything else, because every origin goes
    /// through the RalriRex API.
    /// </summary>
    private static string Recomendacion(FielLocalInfo local, bool? sirveRalrirex, FallaRalriRex? falla)
    {
        // Si la credencial de RalriRex falla, ninguna descarga funciona, sea cual sea el origen de la e.firma.
        if (falla?.Motivo is MotivoFalla.TokenInvalido or MotivoFalla.ApiKeyInvalida)
        {
            return "Ninguna descarga va a funcionar, tampoco con la e.firma de este equipo, hasta que el usuario " +
                   "corrija la credencial de RalriRex en la configuración del servidor MCP.";
        }
        // Options are added in a fixed order, archivos before ralrirex, so the one-option message
        // names whichever single origin works.
        var opciones = new List<string>();
        if (local.Lista)
        {
            opciones.Add("archivos");
        }
        if (sirveRalrirex == true)
        {
            opciones.Add("ralrirex");
        }
        // Traced cases: nothing usable and the query failed gives "ask again later"; nothing
        // usable and the query succeeded gives setup instructions; one option, such as a ready
        // local folder with a remote that is not usable without files, gives "Usa
        // origen_efirma=archivos."; both options note that auto prefers the local one. The guarded
        // zero arm must stay before the plain zero arm.
        return opciones.Count switch
        {
            0 when falla is not null => "En este equipo no hay e.firma lista y no se pudo saber si hay una registrada en RalriRex; vuelve a consultar estado_efirma más tarde antes de pedirle algo al usuario. No pidas los archivos ni la contraseña de la e.firma en el chat.",
            0 => "Con lo que hay ahora no se puede descargar. El usuario debe poner su e.firma en la carpeta del RFC " +
                 "dentro de RALRIREX_FIEL_DIR (con contrasena.txt) o registrarla en el portal de RalriRex. " +
                 "No pidas los archivos ni la contraseña de la e.firma en el chat.",
            1 => "Usa origen_efirma=" + opciones[0] + ".",
            _ => "Funcionan origen_efirma=archivos y origen_efirma=ralrirex; con auto se usa la del equipo.",
        };
    }

    /// <summary>
    /// Adapts a single-PDF download to ConEfirmaAsync: the send step asks RalriRex for that
    /// document, key rejection is read from the result, and Guardar writes the PDF. The herramienta
    /// value captured from the calling tool is forwarded explicitly so it is not replaced by this
    /// method's own name.
    /// </summary>
    private async Task<CallToolResult> DescargarAsync(Documento doc, string? rfc, string? origenTexto,
        Rutas rutas, CancellationToken ct,
        [CallerMemberName] string herramienta = "")
        => await ConEfirmaAsync(rfc, origenTexto, rutas,
            (normalizado, fiel, c) => api.DescargarFielAsync(doc, null, normalizado, fiel, c),
            r => r.RechazoPorLlaveDeCifrado,
            (normalizado, r, nota, contextoError) => Guardar(doc, r, normalizado, nota, contextoError),
            ct, herramienta);

    /// <summary>
    /// Shared flow for every tool that needs an e.firma, generic over the API result type T. enviar
    /// receives the normalized RFC and either an encrypted e.firma or null; responder receives the
    /// normalized RFC, the result, a note for the reply and a context that is non-null only when
    /// auto fell back to RalriRex.
    /// </summary>
    private async Task<CallToolResult> ConEfirmaAsync<T>(
        string? rfc, string? origenTexto, Rutas rutas,
        Func<string, FielCifrada?, CancellationToken, Task<T>> enviar,
        Func<T, bool> rechazoPorLlave,
        Func<string, T, string, string?, CallToolResult> responder,
        CancellationToken ct,
        [CallerMemberName] string herramienta = "")
    {
        // Validation first, so a bad RFC never reaches configuration checks, file reads or the
        // network.
        if (Rfc.Validar(rfc, out var normalizado) is { } errorRfc)
        {
            return ToolResults.Error(errorRfc);
        }
        // The credential check comes before origin parsing, so an unconfigured server reports
        // configuration even when the origin text is also invalid.
        if (ConfiguracionPendiente() is { } pendiente)
        {
            return pendiente;
        }
        // Any text the parser rejects is returned verbatim in the message, with the three accepted
        // values.
        if (!OrigenEfirmaParser.TryParse(origenTexto, out var origen))
        {
            return ToolResults.Error($"origen_efirma='{origenTexto}' no es válido; usa auto, archivos o ralrirex.");
        }
        // Paths are logged through Rutas.Describir, which keeps only file names; the password
        // itself is never part of this line.
        registro.LogInformation("{Herramienta} rfc={Rfc} origen_efirma={Origen}{Rutas}",
            herramienta, normalizado, origen, rutas.Alguna ? " con rutas explícitas (" + rutas.Describir() + ")" : "");
        // The ralrirex origin reads no local files at all.
        if (origen == OrigenEfirma.Ralrirex)
        {
            // Explicit paths together with ralrirex are rejected rather than ignored, so the user
            // is not left believing their files were used.
            if (rutas.Alguna)
            {
                return ToolResults.Error("Con origen_efirma=ralrirex se usa la e.firma registrada en RalriRex y no se lee ningún archivo; quita las rutas o usa origen_efirma=archivos.");
            }
            return await EnviarRalrirex();
        }
        FielLocal? local;
        try
        {
            // A null result means no local e.firma was found. The caught exception types become an
            // error reply with their message, and in that case there is no fallback to RalriRex,
            // even with auto.
            local = LocalFielStore.Resolver(normalizado, rutas.Certificado, rutas.Llave, rutas.Pfx, rutas.Contrasena, entorno.Leer);
        }
        catch (Exception ex) when (ex is FielLocalException or IOException or UnauthorizedAccessException)
        {
            registro.LogWarning("{Herramienta} rfc={Rfc}: no se pudo leer la e.firma del equipo: {Mensaje}", herramienta, normalizado, ex.Message);
            return ToolResults.Error(ex.Message);
        }

        // With archivos a missing local e.firma is an error; with auto the call falls back to the
        // e.firma registered in RalriRex.
        if (local is null)
        {
            // Computed through a separate folder inspection only to explain the absence in the log
            // and the reply.
            var motivo = MotivoSinEfirmaLocal(normalizado);
            registro.LogInformation("{Herramienta} rfc={Rfc}: sin e.firma en el equipo ({Motivo}){Siguiente}",
                herramienta, normalizado, motivo, origen == OrigenEfirma.Archivos ? "; con origen_efirma=archivos no se consulta" : "; se usa la registrada en RalriRex");
            if (origen == OrigenEfirma.Archivos)
            {
                return ToolResults.Error($"No hay e.firma de {normalizado} en este equipo: {motivo}. Con origen_efirma=archivos no se usa la " +
                    $"registrada en RalriRex. El usuario puede indicar las rutas del .cer y .key (o del .pfx) o crear la carpeta {normalizado} " +
                    "dentro de RALRIREX_FIEL_DIR con contrasena.txt. No pidas los archivos ni la contraseña de la e.firma en el chat.");
            }
            // Passing a context both prefixes the note and becomes contextoError, so a RalriRex
            // failure on this fallback path can be explained as a fallback.
            return await EnviarRalrirex(contexto: $"No hay e.firma de {normalizado} en este equipo ({motivo}), así que se intentó con la registrada en RalriRex.");
        }

        // Logging only; it catches its own read and certificate errors, so it cannot stop the
        // send.
        RegistrarEfirmaLocal(herramienta, normalizado, local, rutas);

        T resultado;
        try
        {
            // Each attempt fetches the key from the cache, encrypts and sends, so the retry below
            // encrypts again with the new key.
            resultado = await EnviarCifrado(local);
            // Retries at most once; if the second answer is also a key rejection, that result
            // still goes to the responder like any other.
            if (rechazoPorLlave(resultado))
            {
                // La llave en caché pudo cambiar: se pide la nueva y se reintenta una sola vez.
                registro.LogInformation("La API no abrió el JWE con la llave en caché; se reintenta una vez con la llave nueva");
                // Clears the cached key so the next ObtenerAsync has to fetch it from RalriRex
                // again.
                llave.Invalidar();
                resultado = await EnviarCifrado(local);
            }
        }
        catch (RalriRexApiException ex)
        {
            // Only the exception message reaches the reply.
            return ToolResults.Error(ex.Message);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // These exceptions are read as a bad public key, so the cache is cleared and the next
            // call fetches a fresh key.
            llave.Invalidar();
            return ToolResults.Error("La llave pública de cifrado que entregó RalriRex no es válida, así que la e.firma no se envió. Intenta de nuevo; si persiste, reporta el problema a RalriRex.");
        }

        // The local path always passes a null error context, because no fallback happened.
        return ConLog(responder(normalizado, resultado, "Se usó la e.firma de este equipo, cifrada antes de enviarse (JWE).", null));

        // Local function capturing normalizado, herramienta and ct. It logs the ralrirex choice
        // only when there is no context, because the fallback path already logged why it switched.
        async Task<CallToolResult> EnviarRalrirex(string? contexto = null)
        {
            if (contexto is null)
            {
                registro.LogInformation("{Herramienta} rfc={Rfc}: se usa la e.firma registrada en RalriRex (origen_efirma=ralrirex)", herramienta, normalizado);
            }
            // A null FielCifrada tells the send delegate to use the e.firma registered in
            // RalriRex.
            var respuesta = await enviar(normalizado, null, ct);
            // Note on the fallback path, for example: "No hay e.firma de X en este equipo
            // (motivo), así que se intentó con la registrada en RalriRex. Se usó la e.firma
            // registrada en RalriRex."
            return ConLog(responder(normalizado, respuesta, (contexto is null ? "" : contexto + " ") + "Se usó la e.firma registrada en RalriRex.", contexto));
        }

        // Logs the outcome of each reply and returns it unchanged. IsError is a nullable bool, so
        // only an explicit true counts as an error.
        CallToolResult ConLog(CallToolResult respuesta)
        {
            if (respuesta.IsError == true)
            {
                // Text blocks are joined and line endings replaced with spaces, so one error
                // produces one log line.
                registro.LogWarning("{Herramienta} rfc={Rfc} → error: {Texto}",
                    herramienta, normalizado, string.Join(" ", respuesta.Content.OfType<TextContentBlock>().Select(t => t.Text)).ReplaceLineEndings(" "));
            }
            else
            {
                registro.LogInformation("{Herramienta} rfc={Rfc} → ok", herramienta, normalizado);
            }
            return respuesta;
        }

        // The cache is given a factory that asks RalriRex for the public encryption key. The
        // certificate, private key, .pfx and password are encrypted together, and the encrypted
        // value goes to the same enviar delegate as the RalriRex path.
        async Task<T> EnviarCifrado(FielLocal fiel)
        {
            var llavePublica = await llave.ObtenerAsync(c => api.ObtenerLlavePublicaCifradoAsync(null, c), ct);
            var cifrada = FielEncryptor.Cifrar(llavePublica, fiel.Certificado, fiel.LlavePrivada, fiel.Pfx, fiel.Contrasena);
            return await enviar(normalizado, cifrada, ct);
        }
    }

    // Deja en el log de dónde salió la e.firma del equipo, de qué fuente la contraseña, y el RFC y la vigencia del certificado. No registra la contraseña.
    private void RegistrarEfirmaLocal(string herramienta, string rfc, FielLocal local, Rutas rutas)
    {
        // Everything is inside the try so a read or certificate error while describing the e.firma
        // only leaves a warning.
        try
        {
            string origen;
            // With explicit paths only their file names are described; otherwise the RFC folder is
            // inspected again to report where the files and the password came from.
            if (rutas.Alguna)
            {
                origen = "rutas explícitas (" + rutas.Describir() + ")";
            }
            else
            {
                var info = LocalFielStore.Inspeccionar(rfc, entorno.Leer, entorno.EsDelArchivo);
                origen = $"{info.Archivos} en {info.Carpeta}, contraseña desde {info.FuenteContrasena ?? "?"}";
            }
            // Checks the certificate against the RFC and the current time from the injected clock,
            // or the system clock when none was given.
            var verificacion = VerificadorEfirmaLocal.Verificar(local, rfc, tiempo ?? TimeProvider.System);
            // A certificate whose RFC cannot be read shows "?"; the expiry date is always
            // formatted as yyyy-MM-dd.
            var certificado = $"certificado de {verificacion.RfcCertificado ?? "?"}, vence {verificacion.VenceUtc:yyyy-MM-dd}";
            // A failed local check is logged as a warning but does not block the send; RalriRex
            // and the SAT still see the e.firma.
            if (verificacion.Correcta)
            {
                registro.LogInformation("{Herramienta} rfc={Rfc}: e.firma del equipo: {Origen}; {Certificado}; revisión local correcta",
                    herramienta, rfc, origen, certificado);
            }
            else
            {
                registro.LogWarning("{Herramienta} rfc={Rfc}: e.firma del equipo: {Origen}; {Certificado}; revisión local: {Mensaje}",
                    herramienta, rfc, origen, certificado, verificacion.Mensaje);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Si no se puede revisar, solo se anota; el envío sigue.
            registro.LogWarning("{Herramienta} rfc={Rfc}: no se pudo revisar la e.firma del equipo para el log: {Mensaje}", herramienta, rfc, ex.Message);
        }
    }

    /// <summary>
    /// Returns a human-readable reason for a missing local e.firma and never throws for I/O or
    /// permission errors.
    /// </summary>
    private string MotivoSinEfirmaLocal(string rfc)
    {
        try
        {
            // When the inspection reports no specific reason, the generic "no se encontraron sus
            // archivos" text is used.
            return LocalFielStore.Inspeccionar(rfc, entorno.Leer, entorno.EsDelArchivo).MotivoNoLista(rfc)
                   ?? "no se encontraron sus archivos";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be read is reported as the reason instead of failing the whole
            // call.
            return "no se pudo leer la carpeta (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Responder for single-PDF downloads: a failed result becomes a formatted error that includes
    /// the document, the RFC and the fallback context.
    /// </summary>
    private CallToolResult Guardar(Documento doc, RalriRexPdfResult result, string rfc, string nota, string? contextoError)
    {
        if (!result.Success)
        {
            return ToolResults.Error(result.Falla, doc, rfc, contextoError);
        }

        // Read on every call, so a change to RALRIREX_OUTPUT_DIR applies without a restart. The
        // environment value takes precedence over the saved setting.
        var outputDir = entorno["RALRIREX_OUTPUT_DIR"] ?? settings.OutputDir;
        string path;
        try
        {
            // Returns the path it actually wrote. Its file name is put back into the result below,
            // so the reply names the file on disk rather than the name RalriRex suggested.
            path = ArchivoSalida.GuardarSinSobrescribir(outputDir, result.FileName, result.Pdf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The download has already been counted by RalriRex by this point, so the message
            // warns against retrying before the folder is fixed.
            return ToolResults.Error($"La {doc.Nombre} de {rfc} se descargó, pero no se pudo guardar en {outputDir}: {ex.Message} " +
                "Revisa que RALRIREX_OUTPUT_DIR apunte a una carpeta con permiso de escritura antes de reintentar; la descarga ya quedó registrada en tu cuenta.");
        }
        // The record copy changes only FileName; whether the PDF bytes go to the model depends on
        // the setting read at this moment.
        return ToolResults.Pdf(
            result with { FileName = Path.GetFileName(path) },
            doc, rfc, "Guardada en " + path + ". " + nota, EnviarPdfAlModelo());
    }

    /// <summary>
    /// Read on every call, so changing RALRIREX_ENVIAR_PDF_AL_MODELO takes effect without a
    /// restart; LocalSettings.EsVerdadero decides which values count as enabled.
    /// </summary>
    private bool EnviarPdfAlModelo() => LocalSettings.EsVerdadero(entorno["RALRIREX_ENVIAR_PDF_AL_MODELO"]);

    // Cuántos PDFs del principio de la lista caben en una misma respuesta según el tamaño de cada
    // uno: como máximo maxPdfs, y sin rebasar maxBytes en total.
    // Puro, por eso es público y se prueba sin red.
    public static int CuantosPdfsAdjuntar(IReadOnlyList<long> tamanos, int maxPdfs = MaxPdfsAlModelo, long maxBytes = MaxBytesAlModelo)
    {
        // Example with the defaults and sizes of 1 MB, 0.8 MB and 0.5 MB: totals go 1 MB, then 1.8
        // MB, then 2.3 MB, which is over 2 MB, so the result is 2. An empty list gives 0, and so
        // does a first file over the byte limit.
        long total = 0;
        var n = 0;
        foreach (var longitud in tamanos)
        {
            // The count limit is checked before the size. It breaks instead of skipping, so the
            // result is always a prefix of the list, even if a later smaller file would still fit.
            if (n == maxPdfs || total + longitud > maxBytes)
            {
                break;
            }
            total += longitud;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Not async: argument errors return a completed task, and valid calls return
    /// DeclaracionesAsync's task directly.
    /// </summary>
    [McpServerTool(Name = "descargar_declaraciones", Title = "Descargar declaraciones provisionales",
        ReadOnly = true, Destructive = false, OpenWorld = true)]
    [Description(
        "Descarga del SAT, con la e.firma del RFC, las declaraciones provisionales o definitivas (las mensuales de " +
        "ISR, IVA y demás impuestos) presentadas en un ejercicio: la declaración, el pago (línea de captura o " +
        "comprobante del pago) o el acuse, en PDF (uno por declaración, normales y complementarias). Indica el " +
        "ejercicio (año) y, si el usuario lo pidió, el mes (1 a 12; 0 o sin indicar = todo el ejercicio). Para la " +
        "declaración anual de una persona física usa descargar_declaraciones_anuales. Cada consulta cuenta en la cuota " +
        "del plan: pide solo el ejercicio, mes y documento que el usuario quiere. Si el SAT no tiene documentos para " +
        "ese periodo no es un error. Una segunda consulta del mismo RFC en pocos minutos reutiliza la sesión con el " +
        "SAT. Puede tardar un par de minutos. " +
        DescripcionDeclaraciones)]
    public Task<CallToolResult> DescargarDeclaraciones(
        [Description(DescRfc)] string rfc,
        [Description("Ejercicio fiscal (año), por ejemplo 2025.")] int ejercicio,
        [Description("Opcional (default 0). Mes del periodo, 1 a 12; 0 = todo el ejercicio.")] int mes = 0,
        [Description("declaracion (default), pago (línea de captura o comprobante del pago) o acuse.")] string tipo_documento = "declaracion",
        [Description(DescOrigen)] string origen_efirma = "auto",
        [Description(DescCer)] string? ruta_certificado = null,
        [Description(DescKey)] string? ruta_llave = null,
        [Description(DescPfx)] string? ruta_pfx = null,
        [Description(DescPwd)] string? ruta_contrasena = null,
        CancellationToken cancellationToken = default)
    {
        // Period and document type are validated before any configuration or e.firma work, so bad
        // arguments fail without calling RalriRex. Task.FromResult is used because this method is
        // not async.
        var error = DeclaracionesApi.ValidarProvisionales(ejercicio, mes, tipo_documento, out var consulta, tiempo);
        if (error is not null)
        {
            return Task.FromResult(ToolResults.Error(error));
        }
        // consulta is non-null whenever ValidarProvisionales returned no error, which is why the
        // null-forgiving operator is used.
        return DeclaracionesAsync(consulta!, rfc, origen_efirma, new Rutas(ruta_certificado, ruta_llave, ruta_pfx, ruta_contrasena), cancellationToken);
    }

    /// <summary>
    /// Same path as the provisional declarations; only the validation and the resulting consulta
    /// differ, and there is no month parameter.
    /// </summary>
    [McpServerTool(Name = "descargar_declaraciones_anuales", Title = "Descargar declaraciones anuales (personas físicas)",
        ReadOnly = true, Destructive = false, OpenWorld = true)]
    [Description(
        "Descarga del SAT, con la e.firma del RFC, las declaraciones anuales de personas físicas presentadas para un " +
        "ejercicio (normales y complementarias; el SAT genera una por régimen): la declaración o su acuse de recibo, " +
        "en PDF. Solo personas físicas: las personas morales y las declaraciones provisionales o mensuales se " +
        "consultan con descargar_declaraciones. El ejercicio es el año declarado (la anual de 2024 se presenta en " +
        "2025: ejercicio=2024). Cada consulta cuenta en la cuota del plan. Si el SAT no tiene declaraciones de ese " +
        "ejercicio no es un error. Puede tardar un par de minutos. " +
        DescripcionDeclaraciones)]
    public Task<CallToolResult> DescargarDeclaracionesAnuales(
        [Description(DescRfc)] string rfc,
        [Description("Ejercicio fiscal declarado (año), por ejemplo 2024 para la anual presentada en 2025.")] int ejercicio,
        [Description("declaracion (default) o acuse (acuse de recibo).")] string tipo_documento = "declaracion",
        [Description(DescOrigen)] string origen_efirma = "auto",
        [Description(DescCer)] string? ruta_certificado = null,
        [Description(DescKey)] string? ruta_llave = null,
        [Description(DescPfx)] string? ruta_pfx = null,
        [Description(DescPwd)] string? ruta_contrasena = null,
        CancellationToken cancellationToken = default)
    {
        // Validates the year and document type before any configuration or e.firma work, using the
        // injected clock when there is one.
        var error = DeclaracionesApi.ValidarAnuales(ejercicio, tipo_documento, out var consulta, tiempo);
        if (error is not null)
        {
            return Task.FromResult(ToolResults.Error(error));
        }
        return DeclaracionesAsync(consulta!, rfc, origen_efirma, new Rutas(ruta_certificado, ruta_llave, ruta_pfx, ruta_contrasena), cancellationToken);
    }

    // Variante de DescargarAsync para las declaraciones, que llegan en un ZIP de PDF: el envío va por la sesión
    // reutilizable del RFC en el portal, y el guardado desempaqueta el ZIP y, si se habilita compartir, adjunta
    // hasta MaxPdfsAlModelo PDF sin pasar de MaxBytesAlModelo en total.
    private async Task<CallToolResult> DeclaracionesAsync(ConsultaDeclaraciones consulta, string? rfc, string? origen,
        Rutas rutas, CancellationToken ct,
        [CallerMemberName] string herramienta = "")
        => await ConEfirmaAsync(rfc, origen, rutas,
            async (normalizado, fiel, c) => await sesionesFacturas.EnviarAsync(
                SesionesFacturas.Clave(CuentaLocal, normalizado, consulta.Portal),
                async (requestId, c2) => await api.EnviarFielAsync(consulta.Ruta, consulta.Query(requestId), normalizado, fiel, DeclaracionesApi.Accept, c2),
                c),
            r => r.RechazoPorLlaveDeCifrado,
            (normalizado, r, nota, contextoError) => GuardarDeclaraciones(consulta, normalizado, r, nota, contextoError),
            ct, herramienta);

    /// <summary>
    /// Responder for declarations. A "no results" failure becomes plain text; otherwise the ZIP
    /// body is listed, unpacked into the RFC folder, summarized and, if sharing is enabled, its
    /// PDFs are attached.
    /// </summary>
    private CallToolResult GuardarDeclaraciones(ConsultaDeclaraciones consulta, string rfc, RespuestaApi respuesta, string nota, string? contextoError)
    {
        if (!respuesta.Exito)
        {
            // A missing period at the SAT is reported as a normal reply with the note, not as an
            // error.
            return DeclaracionesApi.EsSinResultados(respuesta.Falla)
                ? Texto(consulta.SinResultados(rfc) + " " + nota)
                : ToolResults.Error(respuesta.Falla, consulta.Documento, rfc, contextoError);
        }
        IReadOnlyList<string> pdfs;
        try
        {
            // A null body is read as an empty array. A body that cannot be read is reported with a
            // reminder that the query already counted.
            pdfs = PaqueteDeclaraciones.Archivos(respuesta.Cuerpo ?? []);
        }
        catch (InvalidDataException ex)
        {
            return ToolResults.Error(
                $"RalriRex consultó los documentos de {rfc} ({consulta.Descripcion}), pero la respuesta no se pudo leer " +
                $"({ex.Message}). La consulta ya quedó registrada en tu cuenta; si se repite, repórtalo a RalriRex.");
        }
        // Output goes into a subfolder named after the RFC, under RALRIREX_OUTPUT_DIR or the
        // configured folder.
        var carpeta = Path.Combine(entorno["RALRIREX_OUTPUT_DIR"] ?? settings.OutputDir, rfc);
        Extraccion extraccion;
        try
        {
            // The annual or provisional extractor is chosen from the consulta, not from the tool
            // that called.
            var extractor = consulta.Anual ? CatalogoConsultas.DeclaracionesAnuales : CatalogoConsultas.Declaraciones;
            // The response copy gets the ZIP name built for this RFC and query, and the extraction
            // is stamped with the current UTC time from the injected clock.
            extraccion = Extractores.Extraer(extractor, respuesta with { NombreArchivo = consulta.NombreZip(rfc) }, carpeta, rfc, (tiempo ?? TimeProvider.System).GetUtcNow());
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return ToolResults.Error(
                $"Los documentos de {rfc} ({consulta.Descripcion}) se descargaron, pero no se pudieron guardar en {carpeta}: {ex.Message} " +
                "Revisa que RALRIREX_OUTPUT_DIR apunte a una carpeta con permiso de escritura antes de reintentar; la descarga ya quedó registrada en tu cuenta.");
        }

        // The code treats the first extracted path as the saved ZIP; the attachment list below
        // skips it for the same reason.
        var resumen =
            $"Descarga lista ({consulta.Descripcion} de {rfc}): {PaqueteDeclaraciones.Conteo(pdfs)}. Guardados en {extraccion.Carpeta} (y el ZIP en {extraccion.Archivos[0]}). {nota}";
        // With sharing disabled the reply is text only and no PDF is read back from disk.
        if (!EnviarPdfAlModelo())
        {
            return Texto(resumen + " Por configuración, el contenido de los documentos no se comparte con el asistente; el usuario puede abrirlos desde la carpeta indicada.");
        }
        // Only .pdf files are attached, compared without regard to case, in extraction order after
        // the ZIP.
        var porAdjuntar = extraccion.Archivos.Skip(1).Where(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        // Sizes come from the files on disk, so the byte limit applies to what would actually be
        // sent.
        var n = CuantosPdfsAdjuntar(porAdjuntar.Select(ruta => new FileInfo(ruta).Length).ToList());
        // n is zero while PDFs exist only when the first one alone is over the byte limit; with
        // the defaults, MaxBytesAlModelo / (1024 * 1024) prints as 2 MB.
        if (n == 0 && porAdjuntar.Count > 0)
        {
            resumen += $" No se adjunta ningún PDF: el primero pasa de {MaxBytesAlModelo / (1024 * 1024)} MB, el máximo por " +
                "respuesta; todos están en la carpeta.";
        }
        else if (n < porAdjuntar.Count)
        {
            // Example: 15 small PDFs give n = 12, so the note reads "los primeros 12 de 15".
            resumen += $" Se adjuntan los primeros {n} de {porAdjuntar.Count} PDF (hasta {MaxPdfsAlModelo} y {MaxBytesAlModelo / (1024 * 1024)} MB por respuesta); los demás están en la carpeta.";
        }
        // Cada PDF se adjunta como recurso embebido, con una URI ralrirex:// por RFC y nombre de archivo.
        var contenido = new List<ContentBlock> { new TextContentBlock { Text = resumen } };
        contenido.AddRange(porAdjuntar.Take(n).Select(ruta => new EmbeddedResourceBlock
        {
            Resource = BlobResourceContents.FromBytes(File.ReadAllBytes(ruta), "ralrirex://" + rfc + "/" + Path.GetFileName(ruta), "application/pdf"),
        }));
        return new CallToolResult { Content = contenido };
    }

    /// <summary>
    /// Search only: it uses the same facturas session as descargar_facturas, and nothing is written
    /// to disk.
    /// </summary>
    [McpServerTool(Name = "buscar_facturas", Title = "Buscar facturas (CFDI)",
        ReadOnly = true, Destructive = false, OpenWorld = true)]
    [Description(
        "Busca en el SAT las facturas (CFDI) emitidas o recibidas por un RFC, con su e.firma, y devuelve sus datos: " +
        "UUID, fecha de emisión, RFC y nombre del emisor y del receptor, total, efecto (ingreso, egreso, pago…) y " +
        "estado (vigente o cancelado). No descarga los XML ni los PDF, así que no consume la cuota de facturas del " +
        "plan. Busca por rango de fechas de emisión (fecha_inicial y fecha_final, máximo 365 días) o por el uuid de " +
        "una factura. Lista hasta 200 facturas; si hay más, pide al usuario un rango más corto. Para los archivos de " +
        "alguna, llama después a descargar_facturas con el mismo tipo y su uuid: la sesión con el SAT se reutiliza. " +
        "Los datos que devuelve incluyen RFC, nombres y montos de terceros: úsalos solo para lo que el usuario pidió. "
        + "Puede tardar un par de minutos. No guarda archivos en el equipo. "
        + DescripcionEfirma)]
    public Task<CallToolResult> BuscarFacturas(
        [Description(DescRfc)] string rfc,
        [Description("recibidas (default) o emitidas.")] string tipo = "recibidas",
        [Description("Fecha inicial de emisión (yyyy-MM-dd). Obligatoria si no se indica uuid.")] string? fecha_inicial = null,
        [Description("Fecha final de emisión (yyyy-MM-dd), incluida. Obligatoria si no se indica uuid.")] string? fecha_final = null,
        [Description("Opcional. Folio fiscal (UUID) de una factura, por ejemplo uno de buscar_facturas; si se indica, las fechas no se usan.")] string? uuid = null,
        [Description("todas (default), vigentes o canceladas.")] string estatus = "todas",
        [Description(DescOrigen)] string origen_efirma = "auto",
        [Description(DescCer)] string? ruta_certificado = null,
        [Description(DescKey)] string? ruta_llave = null,
        [Description(DescPfx)] string? ruta_pfx = null,
        [Description(DescPwd)] string? ruta_contrasena = null,
        CancellationToken cancellationToken = default)
    {
        // incluirPdf is fixed to false because a search returns data only.
        var error = ConsultaFacturas.Validar(tipo, fecha_inicial, fecha_final, uuid, estatus, incluirPdf: false, out var filtro);
        if (error is not null)
        {
            return Task.FromResult(ToolResults.Error(error));
        }
        // The record copy turns the validated filter into a data-only query, and that same copy is
        // used both for sending and for the reply text.
        var busqueda = filtro! with { SoloDatos = true };
        // The tool name is passed explicitly so the log lines carry "BuscarFacturas".
        return ConEfirmaAsync(rfc, origen_efirma, new Rutas(ruta_certificado, ruta_llave, ruta_pfx, ruta_contrasena),
            (normalizado, fiel, c) => EnviarFacturasAsync(busqueda, normalizado, fiel, c),
            r => r.RechazoPorLlaveDeCifrado,
            (normalizado, r, nota, contextoError) =>
            {
                // LeerFacturas either returns a ready error reply or leaves the parsed package in
                // paquete.
                if (LeerFacturas(busqueda, Documento.BusquedaFacturas, normalizado, r, contextoError, out var paquete) is { } errorLectura)
                {
                    return errorLectura;
                }
                // An empty package gives the filter's "no results" text; otherwise the found
                // invoices are described. In both cases the note about the e.firma used is
                // appended.
                return Texto((paquete!.Facturas.Count == 0 ? busqueda.SinResultados(normalizado) : paquete.Encontradas(busqueda, normalizado)) + " " + nota);
            },
            cancellationToken, herramienta: nameof(BuscarFacturas));
    }

    /// <summary>
    /// Downloads files; unlike buscar_facturas, this counts against the plan's invoice quota.
    /// </summary>
    [McpServerTool(Name = "descargar_facturas", Title = "Descargar facturas (CFDI)",
        ReadOnly = true, Destructive = false, OpenWorld = true)]
    [Description(
        "Descarga del SAT las facturas (CFDI) emitidas o recibidas por un RFC, con su e.firma: los XML y, si se " +
        "piden, los PDF. Busca por rango de fechas de emisión (fecha_inicial y fecha_final, máximo 365 días) o por el " +
        "uuid de una factura. Cada factura descargada cuenta en la cuota de facturas del plan, así que usa el rango que el usuario pidió y no lo amplíes por tu cuenta. " +
        "incluir_pdf=true tarda bastante más (el SAT genera un PDF por factura): úsalo solo con pocas facturas o por " +
        "uuid. Si el usuario solo quiere ver o revisar sus facturas, usa buscar_facturas, que no descarga archivos ni " +
        "consume esa cuota, y descarga después solo las que necesite por su uuid. Puede tardar varios minutos. " +
        "Guarda los archivos en una carpeta del equipo y devuelve su ruta y cuántas facturas se descargaron; " +
        "los datos de cada factura solo se incluyen si el usuario lo habilitó en la configuración. " +
        DescripcionEfirma)]
    public Task<CallToolResult> DescargarFacturas(
        [Description(DescRfc)] string rfc,
        [Description("recibidas (default) o emitidas.")] string tipo = "recibidas",
        [Description("Fecha inicial de emisión (yyyy-MM-dd). Obligatoria si no se indica uuid.")] string? fecha_inicial = null,
        [Description("Fecha final de emisión (yyyy-MM-dd), incluida. Obligatoria si no se indica uuid.")] string? fecha_final = null,
        [Description("Opcional. Folio fiscal (UUID) de una factura, por ejemplo uno de buscar_facturas; si se indica, las fechas no se usan.")] string? uuid = null,
        [Description("todas (default), vigentes o canceladas.")] string estatus = "todas",
        [Description("Opcional (default false). Descarga también el PDF de cada factura; tarda más.")] bool incluir_pdf = false,
        [Description(DescOrigen)] string origen_efirma = "auto",
        [Description(DescCer)] string? ruta_certificado = null,
        [Description(DescKey)] string? ruta_llave = null,
        [Description(DescPfx)] string? ruta_pfx = null,
        [Description(DescPwd)] string? ruta_contrasena = null,
        CancellationToken cancellationToken = default)
    {
        // The user's incluir_pdf value goes into the filter, which is sent without the data-only
        // flag.
        var error = ConsultaFacturas.Validar(tipo, fecha_inicial, fecha_final, uuid, estatus, incluir_pdf, out var filtro);
        if (error is not null)
        {
            return Task.FromResult(ToolResults.Error(error));
        }
        // Send and save use the same validated filter, so the saved description matches what was
        // requested.
        return ConEfirmaAsync(rfc, origen_efirma, new Rutas(ruta_certificado, ruta_llave, ruta_pfx, ruta_contrasena),
            (normalizado, fiel, c) => EnviarFacturasAsync(filtro!, normalizado, fiel, c),
            r => r.RechazoPorLlaveDeCifrado,
            (normalizado, r, nota, contextoError) => GuardarFacturas(filtro!, normalizado, r, nota, contextoError),
            cancellationToken, herramienta: nameof(DescargarFacturas));
    }

    /// <summary>
    /// Does not use an e.firma, so it skips ConEfirmaAsync and calls RalriRex directly.
    /// </summary>
    [McpServerTool(Name = "consultar_efos", Title = "Consultar la lista 69-B (EFOS)",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description(
        "Indica si un RFC aparece en la lista del artículo 69-B del Código Fiscal de la Federación (EFOS: " +
        "contribuyentes que el SAT presume o determinó que emiten facturas de operaciones inexistentes) y en qué situación " +
        "(presunto, desvirtuado, definitivo o sentencia favorable), con los oficios y fechas de publicación. Sirve " +
        "para revisar proveedores o clientes: el RFC puede ser de cualquier contribuyente. Consulta la copia de la " +
        "lista del SAT que mantiene RalriRex, no el portal del SAT en vivo. No usa e.firma; cuenta en la cuota de EFOS " +
        "del plan solo cuando el RFC aparece. No pidas los archivos ni la contraseña de la e.firma en el chat.")]
    public async Task<CallToolResult> ConsultarEfos(
        [Description("RFC a buscar (12 o 13 caracteres), de cualquier contribuyente.")] string rfc,
        CancellationToken cancellationToken = default)
    {
        // Only normalization is checked here, and the error quotes the raw input; the format check
        // runs before the credential check.
        if (!Rfc.TryNormalize(rfc, out var normalizado))
        {
            return ToolResults.Error($"'{rfc}' no tiene formato de RFC.");
        }
        if (ConfiguracionPendiente() is { } pendiente)
        {
            return pendiente;
        }
        // As in the other calls, the first argument to the API is null.
        var resultado = await api.ConsultarEfosAsync(null, normalizado, cancellationToken);
        // A failure is formatted as a ListaEfos error; otherwise RespuestaEfos builds the reply
        // from the records returned.
        return resultado.Falla is { } falla
            ? ToolResults.Error(falla, Documento.ListaEfos, normalizado, null)
            : RespuestaEfos.Resultado(normalizado, resultado.Registros);
    }

    // Envía una búsqueda o descarga de facturas por la sesión del SAT reutilizable de este RFC en este servidor.
    private Task<RespuestaApi> EnviarFacturasAsync(FiltroFacturas filtro, string rfc, FielCifrada? fiel, CancellationToken ct)
        => sesionesFacturas.EnviarAsync(SesionesFacturas.Clave(CuentaLocal, rfc), async (requestId, c)
            => await api.EnviarFielAsync(ConsultaFacturas.Ruta, filtro.Query(requestId), rfc, fiel, ConsultaFacturas.Accept, c), ct);

    // Lee la lista de facturas de una respuesta; los errores salen ya formateados.
    private static CallToolResult? LeerFacturas(FiltroFacturas filtro, Documento documento, string rfc, RespuestaApi respuesta,
        string? contextoError, out PaqueteFacturas? paquete)
    {
        // An out parameter must be assigned on every path, and error paths leave it null.
        paquete = null;
        // API failures are formatted with the given Documento, so search and download report
        // errors under their own document names.
        if (!respuesta.Exito)
        {
            return ToolResults.Error(respuesta.Falla, documento, rfc, contextoError);
        }
        try
        {
            // A null body is read as empty; a successful parse returns null, which callers take to
            // mean "no error".
            paquete = PaqueteFacturas.Leer(respuesta.Cuerpo ?? []);
            return null;
        }
        catch (InvalidDataException ex)
        {
            // Reminds the user that the query already counted, so a parse error does not lead to a
            // blind retry.
            return ToolResults.Error(
                $"RalriRex consultó las {filtro.Descripcion} de {rfc}, pero la respuesta no se pudo leer " +
                $"({ex.Message}). La consulta ya quedó registrada en tu cuenta; si se repite, repórtalo a RalriRex.");
        }
    }

    /// <summary>
    /// Responder for invoice downloads: it reads the package, skips writing when it is empty,
    /// extracts into the RFC folder and replies with counts.
    /// </summary>
    private CallToolResult GuardarFacturas(FiltroFacturas filtro, string rfc, RespuestaApi respuesta, string nota, string? contextoError)
    {
        if (LeerFacturas(filtro, Documento.Facturas, rfc, respuesta, contextoError, out var paquete) is { } error)
        {
            return error;
        }
        // With no invoices nothing is written and no folder is created.
        if (paquete!.Facturas.Count == 0)
        {
            return Texto(filtro.SinResultados(rfc) + " " + nota);
        }

        // Una carpeta por RFC.
        var carpeta = Path.Combine(entorno["RALRIREX_OUTPUT_DIR"] ?? settings.OutputDir, rfc);
        Extraccion extraccion;
        try
        {
            // Extracted with the facturas extractor and stamped with the current UTC time from the
            // injected clock.
            extraccion = Extractores.Extraer(CatalogoConsultas.Facturas, respuesta, carpeta, rfc, (tiempo ?? TimeProvider.System).GetUtcNow());
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return ToolResults.Error(
                $"Las {filtro.Descripcion} de {rfc} se descargaron, pero no se pudieron guardar en {carpeta}: {ex.Message} " +
                "Revisa que RALRIREX_OUTPUT_DIR apunte a una carpeta con permiso de escritura antes de reintentar; la descarga ya quedó registrada en tu cuenta (cada factura cuenta en la cuota).");
        }
        // The reply names the folder and the facturas.json index. The invoice data summary is
        // added only when RALRIREX_ENVIAR_PDF_AL_MODELO is enabled, so the same setting governs
        // both PDFs and invoice data.
        return Texto(
            $"{paquete.Conteo(filtro)} de {rfc} ({filtro.Descripcion}). Guardadas en {extraccion.Carpeta} " +
            $"(índice: facturas.json). {nota}" +
            (EnviarPdfAlModelo()
                ? "\nDatos de las facturas (el usuario habilitó compartirlos con el asistente):\n" + paquete.Resumen()
                : " Por configuración, los datos de las facturas no se comparten con el asistente; el usuario puede abrirlas desde la carpeta indicada."));
    }

    /// <summary>
    /// Builds a non-error reply holding a single text block.
    /// </summary>
    private static CallToolResult Texto(string texto) => new() { Content = [new TextContentBlock { Text = texto }] };

    // Rutas explícitas de la e.firma del equipo que indicó el usuario.
    private sealed record Rutas(string? Certificado, string? Llave, string? Pfx, string? Contrasena)
    {
        /// <summary>
        /// Any path given, even just the password file, counts as explicit paths. Folder lookup is
        /// then skipped and the ralrirex origin is rejected.
        /// </summary>
        public bool Alguna => Certificado is not null || Llave is not null || Pfx is not null || Contrasena is not null;

        /// <summary>
        /// Only the file names of the given paths appear, never their folders, and absent parts are
        /// dropped. For example, a .cer and a password file give "cer=a.cer, contraseña=p.txt".
        /// </summary>
        public string Describir() => string.Join(", ",
            new[] { Certificado is null ? null : "cer=" + Path.GetFileName(Certificado),
                    Llave is null ? null : "key=" + Path.GetFileName(Llave),
                    Pfx is null ? null : "pfx=" + Path.GetFileName(Pfx),
                    Contrasena is null ? null : "contraseña=" + Path.GetFileName(Contrasena) }
                .Where(p => p is not null));
    }
}
