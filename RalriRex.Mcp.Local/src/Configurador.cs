using System.Net;
using System.Text;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Consola de configuración (<c>configurar.cmd</c>). También le sirve a la usuaria para
/// <b>cambiar</b> algo después.
///
/// Flujo:
/// <list type="number">
/// <item><description>pregunta la API key (se teclea oculta) y la verifica con RalriRex
///   (<see cref="VerificarAsync"/>)</description></item>
/// <item><description>dónde están las e.firmas</description></item>
/// <item><description>dónde guardar los PDF</description></item>
/// <item><description>la contraseña común de las e.firmas, opcional</description></item>
/// <item><description>«Listo. La configuración quedó guardada.» + «Vuelve a Claude y repite la
///   solicitud» (sin reiniciar)</description></item>
/// </list>
///
/// Las contraseñas se leen enmascaradas con <see cref="IConsola.LeerSecreto"/>.
/// </summary>
public sealed class Configurador(
    AlmacenConfiguracion almacen,
    Func<string, CancellationToken, Task<(Verificacion, string?)>> verificarApiKey,
    IConsola consola)
{
    /// <summary>Intentos de la API key antes de rendirse con ella.</summary>
    public const int IntentosApiKey = 3;

    public static async Task<int> EjecutarEnConsolaAsync(AlmacenConfiguracion almacen, string apiBaseUrl)
    {
        try { Console.Title = "Configurar RalriRex"; }
        catch (IOException) { }                    // redirigida o sin consola asignada
        // Without UTF-8 output, accents, «», — and … in the messages can come out garbled.
        Console.OutputEncoding = Encoding.UTF8;

        Configurador configurador = new(almacen,
            (key, ct) => VerificarAsync(apiBaseUrl, key, ct),
            new ConsolaSistema());
        int resultado = await configurador.EjecutarAsync(CancellationToken.None);

        // La ventana se cierra en cuanto termina el proceso: sin esto, la usuaria no alcanza a
        // leer si la configuración quedó guardada o si hubo un error.
        Console.WriteLine();
        Console.Write("Presiona Enter para cerrar esta ventana.");
        // The program waits here on both success and failure, so the exit code is returned only
        // after Enter.
        Console.ReadLine();
        return resultado;
    }

    public async Task<int> EjecutarAsync(CancellationToken ct)
    {
        consola.Escribir("RalriRex — configuración del servidor MCP en este equipo\n");
        consola.Escribir("Lo que escribas aquí se guarda cifrado para tu usuario de Windows en\n");
        consola.Escribir("  " + almacen.Ruta + "\n");
        consola.Escribir("y nunca pasa por el chat con el asistente.\n\n");

        if (!almacen.PuedeGuardarSecretos)
        {
            consola.Escribir("Este modo solo funciona en Windows. Configura la API key con la " +
                             "variable de entorno RALRIREX_API_KEY en la configuración del servidor MCP.\n");
            return 1;
        }

        // With `with` at the save step, this fallback leaves FielPasswords null and
        // EnviarPdfAlModelo false.
        ConfiguracionGuardada actual = almacen.Leer() ?? new ConfiguracionGuardada(null, null, null, null, null, false);
        string? avisoLectura = almacen.Problema;
        // A read problem is shown, but the session continues; a successful save replaces the
        // unreadable file.
        if (avisoLectura is not null) consola.Escribir("Aviso: " + avisoLectura + ".\n\n");

        string? apiKey = await PedirApiKeyAsync(actual.ApiKey, ct);
        if (apiKey is null)
        {
            // La usuaria se rindió con la API key: no se guarda nada de la sesión.
            consola.Escribir("\nNo se guardó nada.\n");
            return 1;
        }

        string? fielDir = PedirCarpeta("Carpeta de e.firmas (una subcarpeta por RFC con el .cer y .key " +
                                       "o el .pfx). Opcional", actual.FielDir, debeExistir: true);
        string? outputDir = PedirCarpeta("Carpeta para los PDF. Opcional; si no, " +
                                         LocalSettings.OutputDirPorDefecto, actual.OutputDir, debeExistir: false);

        string? fielPassword = PedirOpcionalSecreto(
            "Contraseña común de las e.firmas (solo si todas usan la misma; si no, pon un " +
            "contrasena.txt en la carpeta de cada RFC). Opcional", actual.FielPassword);

        try
        {
            // `with` keeps FielPasswords and EnviarPdfAlModelo from the loaded file, because this
            // console never asks for them.
            almacen.Guardar(actual with { ApiKey = apiKey, FielDir = fielDir,
                                          FielPassword = fielPassword, OutputDir = outputDir });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       PlatformNotSupportedException)
        { consola.Escribir("\nNo se pudo guardar la configuración: " + ex.Message + "\n"); return 1; }

        consola.Escribir("\nListo. La configuración quedó guardada.\n");
        consola.Escribir("Vuelve a Claude y repite la solicitud; no hace falta reiniciarlo.\n");
        return 0;
    }

    // ---------------------------------------------------------------
    // Entradas: leen de la consola y validan antes de pasar
    // ---------------------------------------------------------------

    /// <returns>
    /// La API key — la escrita (verificada o aceptada sin verificar) o, con Enter, la que ya estaba
    /// guardada. <c>null</c> solo si se rindió: sin API key la sesión no tiene nada que guardar.
    /// </returns>
    private async Task<string?> PedirApiKeyAsync(string? guardada, CancellationToken ct)
    {
        // El ciclo tiene cota: tras IntentosApiKey intentos se rinde.
        for (int intento = 1; intento <= IntentosApiKey; intento++)
        {
            consola.Escribir(guardada is null ? "API key de RalriRex (se genera en el portal): "
                                         : "API key de RalriRex (Enter para conservar la guardada): ");
            // With no saved key, a closed input counts as a failed attempt, so the loop still ends
            // after IntentosApiKey prompts.
            string? clave = consola.LeerSecreto()?.Trim();        // null = se cerró la entrada → lo mismo que dar Enter

            // Enter conserva la guardada sin comprobarla otra vez.
            if (string.IsNullOrEmpty(clave))
            {
                // A saved key is returned at once, without spending a verification call.
                if (guardada is not null) return guardada;
                consola.Escribir("La API key es obligatoria.\n");
                // An empty entry uses up one of the IntentosApiKey attempts.
                continue;
            }

            // Verificarla ahora, antes de dar por «Listo»: si está mal, lo descubre aquí.
            consola.Escribir("Verificando con RalriRex… ");
            (Verificacion veredicto, string? detalle) = await verificarApiKey(clave, ct);
            switch (veredicto)
            {
                case Verificacion.Valida:
                    consola.Escribir("correcta.\n\n");
                    return clave;

                case Verificacion.Rechazada:
                    consola.Escribir("RalriRex rechazó esa API key. Revísala en el portal de RalriRex.\n");
                    break;          // y vuelve a preguntar (hasta los intentos permitidos)

                default:            // no verificada: red caída, DNS, TLS, RalriRex fuera de servicio…
                    consola.Escribir("no se pudo verificar (" + detalle + ").\n" +
                                     "¿Guardarla de todos modos? (s/N): ");
                    string? afirmacion = consola.LeerLinea()?.Trim().ToLowerInvariant();
                    // Only s, si or sí are accepted, in any letter case; any other answer counts
                    // as a failed attempt.
                    if (afirmacion is "s" or "si" or "sí")
                    {
                        consola.Escribir("\n");
                        return clave;
                    }
                    break;
            }
        }

        return null;
    }

    /// <summary>Lo único que confirma la API key es que RalriRex emite un token con ella.</summary>
    internal static async Task<(Verificacion, string?)> VerificarAsync(string apiBaseUrl, string apiKey,
        CancellationToken ct)
    {
        try
        {
            // The factory builds a fresh HttpClient with a 30-second timeout, so a hung server
            // ends as TaskCanceledException.
            ProveedorTokenApiKey proveedor = new(() =>
            {
                HttpClient http = new();
                ClienteRalriRex.Configurar(http, apiBaseUrl, TimeSpan.FromSeconds(30));
                return http;
            }, apiKey, TimeProvider.System);
            await proveedor.ObtenerAsync(ct);
            return (Verificacion.Valida, null);
        }
        // 400/401/403: RalriRex rechazó la llave.
        catch (TokenNoEmitidoException ex) when (ex.Status is HttpStatusCode.BadRequest
                                                  or HttpStatusCode.Unauthorized
                                                  or HttpStatusCode.Forbidden)
        {
            return (Verificacion.Rechazada, null);
        }
        catch (TokenNoEmitidoException ex)
        {
            // Cualquier otra respuesta no dice si la llave sirve.
            return (Verificacion.NoVerificada, $"RalriRex respondió {(int)ex.Status}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Through EjecutarEnConsolaAsync the token is CancellationToken.None, so a
            // cancellation here can only come from the HttpClient timeout.
            string motivo = ex is TaskCanceledException ? "RalriRex no respondió a tiempo"
                                                        : "sin conexión: " + ex.Message;
            return (Verificacion.NoVerificada, motivo);
        }
    }

    /// <summary>
    /// Ruta absoluta de una carpeta que exista (si <paramref name="debeExistir"/>) o que se pueda crear
    /// después. Acepta Enter para conservar la guardada y <c>-</c> para quitarla.
    /// </summary>
    private string? PedirCarpeta(string titulo, string? guardada, bool debeExistir)
    {
        while (true)
        {
            consola.Escribir(guardada is null ? titulo + " (Enter para omitir): "
                                         : titulo + "\n  actual: " + guardada + "\n  (Enter para conservarla, - para quitarla): ");
            // Surrounding double quotes are removed, so a pasted quoted path such as "C:\x" is
            // accepted.
            string? valor = consola.LeerLinea()?.Trim().Trim('"');     // null = se cerró la entrada → lo mismo que dar Enter
            if (string.IsNullOrEmpty(valor)) return guardada;
            if (valor == "-") return null;
            if (!Path.IsPathFullyQualified(valor))
            {
                // Path.GetFullPath() da la ruta relativa a la carpeta desde la que se corrió
                // configurar.cmd, que la usuaria no sabe cuál es: se le pide la ruta completa.
                consola.Escribir("Escribe la ruta completa (por ejemplo C:\\Users\\" +
                                 "tu-usuario\\FIEL).\n");
                continue;
            }

            // When debeExistir is false, the folder's existence is not checked at all.
            if (debeExistir && !Directory.Exists(valor))
            {
                consola.Escribir("No existe la carpeta " + valor + ".\n");
                continue;
            }

            consola.Escribir("\n");
            return valor;
        }
    }

    /// <summary>
    /// Contraseña opcional, <b>enmascarada</b> (y, si no se teclea nada, la guardada).
    /// </summary>
    private string? PedirOpcionalSecreto(string titulo, string? guardado)
    {
        consola.Escribir(guardado is null ? titulo + " (Enter para omitir): "
                                     : titulo + " (Enter para conservar la guardada, - para quitarla): ");
        // The password is not trimmed: leading and trailing spaces are kept, and a whitespace-only
        // entry is saved as the password. Only a lone "-" (after trimming) removes it.
        string? valor = consola.LeerSecreto();
        if (string.IsNullOrEmpty(valor)) return guardado;
        if (valor.Trim() == "-") return null;
        return valor;
    }

    /// <summary>
    /// Consola real. <see cref="IConsola.LeerSecreto"/> lee tecla por tecla y la enmascara.
    /// </summary>
    private sealed class ConsolaSistema : IConsola
    {
        public void Escribir(string texto) => Console.Write(texto);

        public string? LeerLinea() => Console.ReadLine();

        public string? LeerSecreto()
        {
            // ReadKey throws when input is redirected, so redirected input is read as a plain line
            // without masking and returns null at end of input.
            if (Console.IsInputRedirected) return Console.ReadLine();
            StringBuilder secreto = new();
            while (true)
            {
                ConsoleKeyInfo tecla = Console.ReadKey(intercept: true);
                // The intercepted Enter key is not echoed, so the newline is written by hand.
                if (tecla.Key == ConsoleKey.Enter) { Console.WriteLine(); return secreto.ToString(); }
                if (tecla.Key == ConsoleKey.Backspace)
                {
                    // Backspace, space, backspace erases the last asterisk on screen; on an empty
                    // buffer nothing happens.
                    if (secreto.Length > 0) { secreto.Length--; Console.Write("\b \b"); }
                    continue;
                }
                // Tab, Escape and keys with no character, such as the arrow keys (KeyChar '\0'),
                // are ignored.
                if (char.IsControl(tecla.KeyChar)) continue;
                secreto.Append(tecla.KeyChar);
                Console.Write('*');
            }
        }
    }
}
