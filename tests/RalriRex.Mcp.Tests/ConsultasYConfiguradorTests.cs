/*
 * Two end-to-end checks against the simulated API started by ServidorFixture. The first runs a
 * batch query over two RFCs through EjecutorConsultas, with a client stack of authentication
 * handler, token provider and API client. The second drives the console configurator with scripted
 * answers. Each test works in its own Temporal folder and reads variables from a dictionary rather
 * than the process environment. ProtectorDePrueba and ConsolaDePrueba replace the Windows-only
 * secret protection and the real console, so the configurator can run on any system.
 */
using RalriRex.Mcp.Core;
using RalriRex.Mcp.Local;
using RalriRex.Mcp.Local.Consultas;

namespace RalriRex.Mcp.Tests;

/// <summary>La pestaña Consultas (<see cref="EjecutorConsultas"/>) y el configurador de consola, contra la API simulada.</summary>
public sealed class ConsultasYConfiguradorTests
{
    [Fact]
    public async Task Ejecutor_consulta_un_lote_de_dos_rfc_y_guarda_cada_resultado()
    {
        await using var api = await ServidorFixture.IniciarApiAsync();
        using var carpeta = new Temporal();
        // Each RFC gets its own certificate pair with a different password. Each password is
        // matched by its per-RFC RALRIREX_FIEL_PASSWORD_ variable below.
        Efirmas.Crear(carpeta["efirmas"], "GOMA800101AB1", "uno");
        Efirmas.Crear(carpeta["efirmas"], "PERJ750505KL9", "dos");
        var variables = new Dictionary<string, string>
        {
            ["RALRIREX_API_KEY"] = ServidorFixture.ApiKey,
            ["RALRIREX_FIEL_DIR"] = carpeta["efirmas"],
            ["RALRIREX_FIEL_PASSWORD_GOMA800101AB1"] = "uno",
            ["RALRIREX_FIEL_PASSWORD_PERJ750505KL9"] = "dos",
            ["RALRIREX_OUTPUT_DIR"] = carpeta["salida"],
        };
        // Binding GetValueOrDefault makes every variable that is not in the dictionary read as
        // null. The test therefore never sees the machine's real environment.
        Func<string, string?> env = variables.GetValueOrDefault;
        // Built as PanelConsultas.ObtenerEjecutor builds it.
        var url = api.Urls.First();
        // The token provider reads the credential lazily through env and gets a factory for a
        // separate client with a 30-second timeout. The outer client that carries the queries gets
        // ten minutes. Both point at the simulated API's first URL.
        HttpClient http = new(new AutenticacionRalriRexHandler(new ProveedorTokenDinamico(() => LocalSettings.LeerCredencial(env).Credencial, () =>
        {
            HttpClient cliente = new();
            ClienteRalriRex.Configurar(cliente, url, TimeSpan.FromSeconds(30), "app");
            return cliente;
        }, TimeProvider.System)) { InnerHandler = new HttpClientHandler() });
        ClienteRalriRex.Configurar(http, url, TimeSpan.FromMinutes(10), "app");
        var ejecutor = new EjecutorConsultas(new RalriRexApiClient(http, TimeProvider.System), new LlaveCifradoCache(TimeProvider.System), env, TimeProvider.System);

        // The expected file counts, 4 for the first RFC and 2 for the second, come from the
        // simulated API's data and not from anything set in this test.
        var resultados = await ejecutor.EjecutarLoteAsync(CatalogoConsultas.Declaraciones, ["GOMA800101AB1", "PERJ750505KL9"],
            new Dictionary<string, string> { ["ejercicio"] = "2025", ["mes"] = "0", ["tipoDocumento"] = "acuse" }, null, CancellationToken.None);

        Assert.All(resultados, r => Assert.True(r.Exito, r.Mensaje));
        Assert.Equal([4, 2], resultados.Select(r => r.Archivos.Count));
        Assert.All(resultados.SelectMany(r => r.Archivos), a => Assert.True(File.Exists(a)));
        // Each RFC's output lands under a subfolder named after it inside RALRIREX_OUTPUT_DIR.
        // StartsWith allows Carpeta to be a deeper folder within it.
        Assert.StartsWith(Path.Combine(carpeta["salida"], "PERJ750505KL9"), resultados[1].Carpeta);
    }

    [Fact]
    public async Task Configurador_verifica_la_api_key_con_ralrirex_y_guarda_config_json()
    {
        await using var api = await ServidorFixture.IniciarApiAsync();
        using var carpeta = new Temporal();
        var fielDir = Directory.CreateDirectory(carpeta["efirmas"]).FullName;
        var almacen = new AlmacenConfiguracion(carpeta["config/config.json"], new ProtectorDePrueba());
        // Secrets are consumed in order. First comes a wrong key that the server must reject, then
        // the valid key, then the e.firma password. The lines give the e.firma folder and then an
        // empty answer.
        var consola = new ConsolaDePrueba(
            secretos: ["clave-equivocada", ServidorFixture.ApiKey, "contraseña común"],
            lineas: [fielDir, ""]);
        // Verification uses the real VerificarAsync against the simulated API, so the rejection of
        // the first key comes from the server.
        var configurador = new Configurador(almacen, (key, ct) => Configurador.VerificarAsync(api.Urls.First(), key, ct), consola);

        Assert.Equal(0, await configurador.EjecutarAsync(CancellationToken.None));

        Assert.Contains("RalriRex rechazó esa API key", consola.Salida);
        Assert.Contains("Listo. La configuración quedó guardada.", consola.Salida);
        // The saved file must hold the key only in protected form. With ProtectorDePrueba that
        // form is the reversed bytes in Base64.
        Assert.DoesNotContain(ServidorFixture.ApiKey, File.ReadAllText(almacen.Ruta));
        var leida = new AlmacenConfiguracion(almacen.Ruta, new ProtectorDePrueba()).Leer();
        // Reading back through a fresh AlmacenConfiguracion shows that every saved value
        // round-trips through the protector.
        Assert.Equal(new ConfiguracionGuardada(ServidorFixture.ApiKey, fielDir, "contraseña común", null), leida);
    }
}

/// <summary>Protector reversible en lugar de DPAPI, que solo existe en Windows.</summary>
public sealed class ProtectorDePrueba : IProtectorSecretos
{
    public bool Disponible => true;

    /// <summary>
    /// Reversing the bytes before Base64 makes the stored text differ from the plain value while
    /// staying reversible. For example, "ab" is stored as the Base64 of "ba".
    /// </summary>
    public string Proteger(string valor) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(valor).Reverse().ToArray());

    public string Desproteger(string protegido)
    {
        // Text that is not Base64 is turned into CryptographicException, the same type DPAPI
        // throws on data it cannot decrypt.
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protegido).Reverse().ToArray()); }
        catch (FormatException ex) { throw new System.Security.Cryptography.CryptographicException("no descifra", ex); }
    }
}

/// <summary>Consola con respuestas preparadas; lo escrito queda en <see cref="Salida"/>.</summary>
public sealed class ConsolaDePrueba(IEnumerable<string> secretos, IEnumerable<string> lineas) : IConsola
{
    /// <summary>
    /// Secrets and ordinary lines come from separate queues, so password prompts and line prompts
    /// are scripted independently.
    /// </summary>
    private readonly Queue<string> _secretos = new(secretos);
    private readonly Queue<string> _lineas = new(lineas);
    private readonly System.Text.StringBuilder _salida = new();

    public string Salida => _salida.ToString();

    public void Escribir(string texto) => _salida.Append(texto);

    /// <summary>
    /// Once a queue is empty, each read returns null, as a console whose input has ended would.
    /// </summary>
    public string? LeerLinea() => _lineas.TryDequeue(out var l) ? l : null;

    public string? LeerSecreto() => _secretos.TryDequeue(out var s) ? s : null;
}
