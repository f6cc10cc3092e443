/*
 * Tests the local rules behind the tools: how e.firma files and passwords are resolved and
 * checked, how the saved configuration is stored and read back, how API tokens are cached and
 * renewed, how authenticated requests are retried, how the loopback receiver accepts a key, how
 * query parameters are validated, and how a batch run reacts to rate limits and plan errors. Tests
 * that need files create them under a disposable Temporal folder. Configuration is read through a
 * dictionary lookup passed in place of the process environment. HTTP traffic goes through
 * ManejadorFalso, whose responses come from queues or lambdas, and the token test drives time with
 * a FakeTimeProvider.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Time.Testing;
using RalriRex.Mcp.Core;
using RalriRex.Mcp.Local;
using RalriRex.Mcp.Local.Consultas;

namespace RalriRex.Mcp.Tests;

/// <summary>Las reglas de Local en las que descansan las herramientas, la ventana y el configurador.</summary>
public sealed class ReglasLocalTests
{
    /// <summary>
    /// Used both as the subfolder name under the e.firma directory and as the suffix of the per-RFC
    /// password variable.
    /// </summary>
    private const string Rfc = "GOMA800101AB1";

    /// <summary>
    /// Writes a zero-filled file of the given size and returns its path, so a call can be passed
    /// inline as an argument; the sizes let tests tell which file was loaded and probe the 64 KB
    /// limit.
    /// </summary>
    private static string Archivo(string ruta, int bytes = 10)
    {
        // Creating the parent folder first lets callers name files in folders that don't exist
        // yet, such as fiel/{Rfc}.
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllBytes(ruta, new byte[bytes]);
        return ruta;
    }

    [Fact]
    public void Resolver_prefiere_rutas_explicitas_y_el_pfx_y_lee_la_contrasena_en_orden()
    {
        using var t = new Temporal();
        // Only the folder and the generic password are set here; the per-RFC variable and
        // contrasena.txt are added later to show which source wins.
        var variables = new Dictionary<string, string> { ["RALRIREX_FIEL_DIR"] = t["fiel"], ["RALRIREX_FIEL_PASSWORD"] = "general" };
        Func<string, string?> env = variables.GetValueOrDefault;
        // A 10-byte .cer/.key pair and a 3-byte .pfx share the folder, so the lengths read back
        // show which one was chosen.
        Archivo(t[$"fiel/{Rfc}/a.cer"]);
        Archivo(t[$"fiel/{Rfc}/a.key"]);
        Archivo(t[$"fiel/{Rfc}/b.pfx"], 3);

        // With no explicit paths the .pfx wins over the pair: no certificate is loaded, the .pfx
        // is 3 bytes, and the password comes from the generic variable.
        var fiel = LocalFielStore.Resolver(Rfc, null, null, null, null, env)!;
        Assert.Equal((null, 3, "general"), (fiel.Certificado, fiel.Pfx!.Length, fiel.Contrasena));

        // The per-RFC variable now exists and must take priority over the generic one.
        variables[$"RALRIREX_FIEL_PASSWORD_{Rfc}"] = "del rfc";
        // Explicit .cer and .key paths (4 and 5 bytes) override the folder, and no .pfx is loaded
        // even though one is still there.
        fiel = LocalFielStore.Resolver(Rfc, Archivo(t["otra/x.cer"], 4), Archivo(t["otra/x.key"], 5), null, null, env)!;
        Assert.Equal((4, 5, (byte[]?)null, "del rfc"), (fiel.Certificado!.Length, fiel.LlavePrivada!.Length, fiel.Pfx, fiel.Contrasena));

        // A contrasena.txt in the RFC folder beats both variables; its surrounding spaces and
        // trailing newline are trimmed.
        File.WriteAllText(t[$"fiel/{Rfc}/contrasena.txt"], " del archivo \n");
        Assert.Equal("del archivo", LocalFielStore.Resolver(Rfc, null, null, null, null, env)!.Contrasena);

        // Only the folder remains as a source, so resolution throws, and the message names the
        // per-RFC variable the user could set.
        variables.Clear();
        variables["RALRIREX_FIEL_DIR"] = t["fiel"];
        File.Delete(t[$"fiel/{Rfc}/contrasena.txt"]);
        Assert.Contains($"RALRIREX_FIEL_PASSWORD_{Rfc}", Assert.Throws<FielLocalException>(() => LocalFielStore.Resolver(Rfc, null, null, null, null, env)).Message);
        // An RFC with no subfolder gives null instead of an exception.
        Assert.Null(LocalFielStore.Resolver("PERJ750505KL9", null, null, null, null, env));
    }

    [Fact]
    public void Resolver_rechaza_media_pareja_duplicados_y_archivos_de_mas_de_64_KB()
    {
        using var t = new Temporal();
        Func<string, string?> env = new Dictionary<string, string> { ["RALRIREX_FIEL_DIR"] = t["fiel"], ["RALRIREX_FIEL_PASSWORD"] = "p" }.GetValueOrDefault;
        // Exactly 64 KB, the largest size the limit still accepts.
        var cer = Archivo(t[$"fiel/{Rfc}/a.cer"], 64 * 1024);

        // A lone .cer in the folder and an explicit .cer without a .key both fail with the same
        // message.
        Assert.Equal("Se necesita el .cer junto con el .key, o un .pfx.", Assert.Throws<FielLocalException>(() => LocalFielStore.Resolver(Rfc, null, null, null, null, env)).Message);
        Assert.Equal("Se necesita el .cer junto con el .key, o un .pfx.", Assert.Throws<FielLocalException>(() => LocalFielStore.Resolver(Rfc, cer, null, null, null, env)).Message);
        // 64 × 1024 bytes passes and 64 × 1024 + 1 fails, so the limit is inclusive.
        Assert.Equal(64 * 1024, LocalFielStore.Resolver(Rfc, cer, Archivo(t["x.key"]), null, null, env)!.Certificado!.Length);
        Assert.Contains("demasiado grande", Assert.Throws<FielLocalException>(() => LocalFielStore.Resolver(Rfc, Archivo(t["grande.cer"], 64 * 1024 + 1), t["x.key"], null, null, env)).Message);
        // Passing the .cer in the .key slot is caught by its extension.
        Assert.StartsWith("Se esperaba un archivo .key", Assert.Throws<FielLocalException>(() => LocalFielStore.Resolver(Rfc, cer, cer, null, null, env)).Message);

        // With two .cer files the folder is ambiguous, even though a .key is also present.
        Archivo(t[$"fiel/{Rfc}/b.cer"]);
        Archivo(t[$"fiel/{Rfc}/a.key"]);
        Assert.StartsWith("Hay más de un archivo *.cer", Assert.Throws<FielLocalException>(() => LocalFielStore.Resolver(Rfc, null, null, null, null, env)).Message);
    }

    [Fact]
    public void Inspeccionar_dice_que_falta_y_de_donde_sale_la_contrasena()
    {
        using var t = new Temporal();
        // The password is set but RALRIREX_FIEL_DIR is not, so the missing folder is the reason
        // reported.
        var variables = new Dictionary<string, string> { [$"RALRIREX_FIEL_PASSWORD_{Rfc}"] = "p" };
        Func<string, string?> env = variables.GetValueOrDefault;
        Assert.Equal("la variable RALRIREX_FIEL_DIR no está configurada en el servidor MCP", LocalFielStore.Inspeccionar(Rfc, env).MotivoNoLista(Rfc));

        variables["RALRIREX_FIEL_DIR"] = t["fiel"];
        Archivo(t[$"fiel/{Rfc}/a.key"]);
        // A .key without a .cer is reported with the full path of the RFC folder.
        Assert.Equal($"en {t[$"fiel/{Rfc}"]} hay un .key sin su .cer", LocalFielStore.Inspeccionar(Rfc, env).MotivoNoLista(Rfc));

        Archivo(t[$"fiel/{Rfc}/a.pfx"]);
        // A .pfx makes the e.firma ready even though the orphan .key is still there. The third
        // argument answers whether a variable comes from the saved configuration; here it is true
        // for the per-RFC variable, so the source is reported as FuenteConfiguracion.
        var info = LocalFielStore.Inspeccionar(Rfc, env, nombre => nombre == $"RALRIREX_FIEL_PASSWORD_{Rfc}");
        Assert.Equal((".pfx", LocalFielStore.FuenteConfiguracion, true), (info.Archivos, info.FuenteContrasena, info.Lista));

        Archivo(t[$"fiel/{Rfc}/b.pfx"]);
        // A second .pfx turns the state into a problem that counts the duplicates.
        Assert.StartsWith("hay 2 archivos .pfx", LocalFielStore.Inspeccionar(Rfc, env).Problema);
    }

    [Fact]
    public void Verificar_efirma_revisa_contrasena_pareja_vigencia_y_rfc()
    {
        using var t = new Temporal();
        // Real certificate and key pairs with a password, unlike the zero-filled files above.
        var (cer, key) = Efirmas.Crear(t.Ruta, Rfc, "correcta");
        // Same RFC but a different key, so its .cer doesn't match the first .key.
        var (otroCer, _) = Efirmas.Crear(t.Ruta, Rfc, "otra", carpeta: "otra");
        // The validity window ended a day ago.
        var (vencidoCer, vencidoKey) = Efirmas.Crear(t.Ruta, Rfc, "v", DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddDays(-1), "vencida");
        // Builds a FielLocal with no .pfx and checks it against the real clock, so expiry is
        // judged against the current time.
        VerificacionEfirma Verificar(string c, string k, string contrasena, string esperado = Rfc) =>
            VerificadorEfirmaLocal.Verificar(new FielLocal(File.ReadAllBytes(c), File.ReadAllBytes(k), null, contrasena), esperado, TimeProvider.System);

        var correcta = Verificar(cer, key, "correcta");
        Assert.True(correcta.Correcta, correcta.Mensaje);
        Assert.Equal(Rfc, correcta.RfcCertificado);
        Assert.Equal("La contraseña no abre la llave privada (.key), o el .key está dañado.", Verificar(cer, key, "mala").Mensaje);
        Assert.StartsWith("El .key no corresponde a este .cer", Verificar(otroCer, key, "correcta").Mensaje);
        Assert.StartsWith("El certificado venció el", Verificar(vencidoCer, vencidoKey, "v").Mensaje);
        // The expected RFC is given lowercase with a leading space; the message shows it trimmed
        // and uppercased, so input is normalized before comparing.
        Assert.Equal($"El certificado es del RFC {Rfc}, no de PERJ750505KL9.", Verificar(cer, key, "correcta", " perj750505kl9").Mensaje);
        Assert.Equal(Rfc, VerificadorEfirmaLocal.RfcDeCertificado(File.ReadAllBytes(cer)));
    }

    [Fact]
    public void Agregar_reemplaza_solo_los_archivos_de_efirma_y_Quitar_borra_la_carpeta()
    {
        using var t = new Temporal();
        // An old pair plus an unrelated notas.txt, to show that only e.firma files are replaced.
        Archivo(t[$"fiel/{Rfc}/viejo.cer"]);
        Archivo(t[$"fiel/{Rfc}/viejo.key"]);
        Archivo(t[$"fiel/{Rfc}/notas.txt"]);
        var pfx = Archivo(t["descargas/nuevo.pfx"]);

        // Without reemplazar, an existing e.firma for the RFC is refused.
        Assert.StartsWith("Ya hay una e.firma", Assert.Throws<FielLocalException>(() => CarpetaEfirmas.Agregar(t["fiel"], Rfc, null, null, pfx, reemplazar: false)).Message);
        // A relative path such as "fiel" is rejected with this message.
        Assert.Equal("Elige primero la carpeta de e.firmas.", Assert.Throws<FielLocalException>(() => CarpetaEfirmas.Agregar("fiel", Rfc, null, null, pfx, true)).Message);
        // The RFC is given lowercase and the folder returned is the uppercase one. A .cer path
        // that doesn't exist is passed along with the .pfx, and the call still succeeds.
        Assert.Equal(t[$"fiel/{Rfc}"], CarpetaEfirmas.Agregar(t["fiel"], Rfc.ToLowerInvariant(), t["nada.cer"], null, pfx, reemplazar: true));
        // The old .cer and .key are gone, notas.txt stays, and the .pfx is copied under its own
        // name.
        Assert.Equal(["notas.txt", "nuevo.pfx"], Directory.GetFiles(t[$"fiel/{Rfc}"]).Select(Path.GetFileName).Order());

        Assert.Equal(t[$"fiel/{Rfc}"], CarpetaEfirmas.Quitar(t["fiel"], Rfc));
        Assert.False(Directory.Exists(t[$"fiel/{Rfc}"]));
        // Removing a folder that is already gone returns null instead of throwing.
        Assert.Null(CarpetaEfirmas.Quitar(t["fiel"], Rfc));
    }

    [Fact]
    public void Almacen_guarda_cifrado_relee_al_cambiar_el_archivo_y_reporta_lo_que_no_descifra()
    {
        using var t = new Temporal();
        var almacen = new AlmacenConfiguracion(t["cfg/config.json"], new ProtectorDePrueba());
        // Padded folder, empty output dir, a lowercase padded RFC key and an entry with an empty
        // password, to check how saving normalizes each.
        almacen.Guardar(new ConfiguracionGuardada("clave-1", " /fiel ", null, "", new Dictionary<string, string> { [" goma800101ab1 "] = "p", ["X"] = "" }));

        var leida = almacen.Leer()!;
        // The folder is trimmed, the empty output dir reads as null, the RFC key comes back
        // trimmed and uppercase, and the empty-password entry is dropped, leaving a count of 1.
        Assert.Equal(("clave-1", "/fiel", (string?)null, (string?)null, "p", 1), (leida.ApiKey, leida.FielDir, leida.FielPassword, leida.OutputDir, leida.FielPasswords![Rfc], leida.FielPasswords.Count));
        // The API key is protected on disk, so its plain text never appears in the file.
        Assert.DoesNotContain("clave-1", File.ReadAllText(almacen.Ruta));
        Assert.Null(almacen.Problema);

        // Another process (the window) saves: the cached read notices the new file.
        new AlmacenConfiguracion(almacen.Ruta, new ProtectorDePrueba()).Guardar(leida with { ApiKey = "clave-nueva-mas-larga" });
        Assert.Equal("clave-nueva-mas-larga", almacen.Leer()!.ApiKey);

        // A plain-text apiKey and an undecryptable dpapi: password are both read as null while
        // fielDir survives; Problema names the API key.
        File.WriteAllText(almacen.Ruta, """{"apiKey":"en-claro","fielPassword":"dpapi:%%%","fielDir":"/f"}""");
        leida = almacen.Leer()!;
        Assert.Equal((null, null, "/f"), (leida.ApiKey, leida.FielPassword, leida.FielDir));
        Assert.StartsWith("la API key guardada en un formato que este equipo no puede leer", almacen.Problema);

        // With only the password unreadable, Problema names the password instead.
        File.WriteAllText(almacen.Ruta, """{"fielPassword":"dpapi:%%%"}""");
        Assert.Null(almacen.Leer()!.FielPassword);
        Assert.StartsWith("la contraseña de la e.firma guardada no se pudo descifrar", almacen.Problema);

        // Unparseable JSON makes Leer return null, and Problema carries the exception type name.
        File.WriteAllText(almacen.Ruta, "{no es json");
        Assert.Null(almacen.Leer());
        Assert.Contains("JsonException", almacen.Problema);
    }

    [Fact]
    public void Entorno_da_prioridad_al_proceso_y_trata_los_marcadores_como_vacios()
    {
        // The process has a placeholder API key, a real folder and a blank output dir.
        var proceso = new Dictionary<string, string> { ["RALRIREX_API_KEY"] = "${env:RALRIREX_API_KEY}", ["RALRIREX_FIEL_DIR"] = "/proceso", ["RALRIREX_OUTPUT_DIR"] = " " };
        var archivo = new ConfiguracionGuardada("guardada", "/guardada", null, null, new Dictionary<string, string> { [Rfc] = "p" });
        var leer = Entorno.ConArchivo(proceso.GetValueOrDefault, () => archivo);
        var desdeArchivo = Entorno.DesdeArchivo(proceso.GetValueOrDefault, () => archivo);

        // The placeholder counts as empty, so the saved key is used; the process folder wins over
        // the saved one; blank output falls to the saved null. A lowercase RFC in the variable
        // name still finds the saved uppercase entry.
        Assert.Equal(("guardada", "/proceso", null, "p"), (leer("RALRIREX_API_KEY"), leer("RALRIREX_FIEL_DIR"), leer("RALRIREX_OUTPUT_DIR"), leer($"RALRIREX_FIEL_PASSWORD_{Rfc.ToLowerInvariant()}")));
        // DesdeArchivo reports which values came from the saved file: only the API key here.
        Assert.Equal((true, false, false), (desdeArchivo("RALRIREX_API_KEY"), desdeArchivo("RALRIREX_FIEL_DIR"), desdeArchivo("RALRIREX_OUTPUT_DIR")));
    }

    [Fact]
    public async Task Llave_de_cifrado_no_guarda_una_lectura_nula()
    {
        var cache = new LlaveCifradoCache(TimeProvider.System);
        // Two readings: a null first, then a value.
        var lecturas = new Queue<string?>([null, "PEM"]);
        // The null is returned but not stored, so the next call reads again.
        Assert.Null(await cache.ObtenerAsync(_ => Task.FromResult(lecturas.Dequeue()), default));
        Assert.Equal("PEM", await cache.ObtenerAsync(_ => Task.FromResult(lecturas.Dequeue()), default));
        // The queue is empty now and Dequeue would throw, so this call passing shows the value was
        // cached.
        Assert.Equal("PEM", await cache.ObtenerAsync(_ => Task.FromResult(lecturas.Dequeue()), default));
    }

    /// <summary>
    /// Builds a token whose middle segment holds only an exp claim, base64url-encoded by trimming
    /// padding and swapping + and /; the first and last segments are fixed.
    /// </summary>
    private static string Jwt(DateTimeOffset vence) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"exp\":{vence.ToUnixTimeSeconds()}}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".firma";

    [Fact]
    public async Task Token_de_api_key_se_renueva_antes_de_vencer()
    {
        var reloj = new FakeTimeProvider(new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero));
        // Each token request dequeues the next lifetime, so the tokens last 1 hour, 4 minutes and
        // 1 hour.
        var vidas = new Queue<TimeSpan>([TimeSpan.FromHours(1), TimeSpan.FromMinutes(4), TimeSpan.FromHours(1)]);
        var manejador = new ManejadorFalso(_ => ManejadorFalso.Texto(HttpStatusCode.OK,
            """{"tokens":{"access":{"value":""" + "\"" + Jwt(reloj.GetUtcNow() + vidas.Dequeue()) + "\"}}}", "application/json"));
        // The handler is not disposed with each client, so one handler sees and records every
        // request.
        var proveedor = new ProveedorTokenApiKey(() => new HttpClient(manejador, false) { BaseAddress = new Uri("http://api/") }, "k", reloj);

        var primero = await proveedor.ObtenerAsync(default);
        // 54 minutes into a 1-hour token the cached one is still used; one minute later, with 5
        // minutes left, it is renewed.
        reloj.Advance(TimeSpan.FromMinutes(54));
        Assert.Equal(primero, await proveedor.ObtenerAsync(default));
        reloj.Advance(TimeSpan.FromMinutes(1));
        var corto = await proveedor.ObtenerAsync(default);
        // A 4-minute token renews at half its life.
        reloj.Advance(TimeSpan.FromMinutes(1.9));
        Assert.Equal(corto, await proveedor.ObtenerAsync(default));
        // At 2 minutes, half of the 4-minute life, the short token is replaced.
        reloj.Advance(TimeSpan.FromMinutes(0.1));
        Assert.NotEqual(corto, await proveedor.ObtenerAsync(default));
        // Three token requests in total, one per renewal.
        Assert.Equal(3, manejador.Peticiones.Count);
        // The exchange posts the API key as the token field.
        Assert.Equal("""{"token":"k"}""", await manejador.Peticiones[0].Content!.ReadAsStringAsync());

        Assert.Equal(new DateTimeOffset(2026, 12, 13, 13, 0, 0, TimeSpan.Zero), ProveedorTokenApiKey.ExpiracionJwt(Jwt(new DateTimeOffset(2026, 12, 13, 13, 0, 0, TimeSpan.Zero))));
        // A string with no dots, and a second malformed token, both yield null instead of
        // throwing.
        Assert.Null(ProveedorTokenApiKey.ExpiracionJwt("sin-puntos"));
        Assert.Null(ProveedorTokenApiKey.ExpiracionJwt("e30.eyJleHAiOiJtYW5hbmEifQ.x"));
    }

    [Fact]
    public async Task Token_de_api_key_rechazado_o_sin_token_no_se_emite()
    {
        // A 401 with a body, then a 200 whose JSON has no token.
        var respuestas = new Queue<HttpResponseMessage>([ManejadorFalso.Texto(HttpStatusCode.Unauthorized, "Invalid key"), ManejadorFalso.Texto(HttpStatusCode.OK, "{}")]);
        var manejador = new ManejadorFalso(_ => respuestas.Dequeue());
        var proveedor = new ProveedorTokenApiKey(() => new HttpClient(manejador, false) { BaseAddress = new Uri("http://api/") }, "k", TimeProvider.System);

        var rechazo = await Assert.ThrowsAsync<TokenNoEmitidoException>(() => proveedor.ObtenerAsync(default));
        // The rejection keeps the upstream status and body.
        Assert.Equal((HttpStatusCode.Unauthorized, "Invalid key"), (rechazo.Status, rechazo.Cuerpo));
        // A successful response with no token is reported as BadGateway.
        Assert.Equal(HttpStatusCode.BadGateway, (await Assert.ThrowsAsync<TokenNoEmitidoException>(() => proveedor.ObtenerAsync(default))).Status);
    }

    /// <summary>
    /// Peek keeps returning the current token until Invalidar dequeues it, so the retry gets t2;
    /// Falla makes ObtenerAsync fail instead.
    /// </summary>
    private sealed class ProveedorDePrueba : IProveedorToken
    {
        public Queue<string> Tokens { get; } = new(["t1", "t2"]);
        public Exception? Falla { get; set; }
        public List<string> Invalidados { get; } = [];

        public Task<string> ObtenerAsync(CancellationToken ct) => Falla is null ? Task.FromResult(Tokens.Peek()) : Task.FromException<string>(Falla);

        public bool Invalidar(string tokenUsado)
        {
            Invalidados.Add(tokenUsado);
            Tokens.Dequeue();
            return true;
        }
    }

    [Fact]
    public async Task Autenticacion_repite_una_vez_solo_ante_el_desafio_Bearer()
    {
        var proveedor = new ProveedorDePrueba();
        var respuestas = new Queue<HttpResponseMessage>();
        var enviados = new List<string>();
        // Records the Authorization header of every request that reaches the inner handler.
        var manejador = new ManejadorFalso(p => { enviados.Add(p.Headers.Authorization!.ToString()); return respuestas.Dequeue(); });
        using var http = new HttpClient(new AutenticacionRalriRexHandler(proveedor) { InnerHandler = manejador }) { BaseAddress = new Uri("http://api/") };
        HttpResponseMessage Desafio()
        {
            var r = new HttpResponseMessage(HttpStatusCode.Unauthorized);
            // The scheme is lowercase, so matching the Bearer challenge must ignore case.
            r.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("bearer"));
            return r;
        }

        // Two challenges in a row: the first invalidates t1 and the request is retried once with
        // t2; the second 401 is returned as it is, with no third try.
        respuestas.Enqueue(Desafio());
        respuestas.Enqueue(Desafio());
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("a")).StatusCode);
        Assert.Equal(["Bearer t1", "Bearer t2"], enviados);
        Assert.Equal(["t1"], proveedor.Invalidados);

        // A 401 without a Bearer challenge is not retried: only one more request reaches the
        // handler.
        respuestas.Enqueue(new HttpResponseMessage(HttpStatusCode.Unauthorized));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("b")).StatusCode);
        Assert.Equal(3, manejador.Peticiones.Count);

        // When no token can be issued, the handler answers 401 with the upstream body itself, and
        // no request reaches the inner handler.
        proveedor.Falla = new TokenNoEmitidoException(HttpStatusCode.Unauthorized, "Invalid key");
        var rechazo = await http.GetAsync("c");
        Assert.Equal((HttpStatusCode.Unauthorized, "Invalid key"), (rechazo.StatusCode, await rechazo.Content.ReadAsStringAsync()));
        // A network failure while getting the token becomes 503; the count stays at 3.
        proveedor.Falla = new HttpRequestException("sin red");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync("d")).StatusCode);
        Assert.Equal(3, manejador.Peticiones.Count);
    }

    [Fact]
    public async Task Receptor_loopback_solo_acepta_el_POST_con_su_state_y_del_portal()
    {
        using var receptor = ReceptorLoopback.Iniciar("https://panel.example/");
        using var cancelar = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The wait starts before any request, so the failed requests below can be checked against
        // it.
        var espera = receptor.EsperarKeyAsync(cancelar.Token);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{receptor.Puerto}/") };
        // Sends to the callback with an Origin header; only POST carries the form with state and a
        // padded key.
        async Task<HttpStatusCode> Enviar(HttpMethod metodo, string state, string origen = "https://panel.example")
        {
            var peticion = new HttpRequestMessage(metodo, "callback");
            peticion.Headers.Add("Origin", origen);
            if (metodo == HttpMethod.Post)
                peticion.Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["state"] = state, ["key"] = " clave+1 " });
            return (await http.SendAsync(peticion)).StatusCode;
        }

        // A wrong state gets 400, a GET gets 405, and a foreign Origin gets 403; none of them
        // completes the wait.
        Assert.Equal(HttpStatusCode.BadRequest, await Enviar(HttpMethod.Post, "otro"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Enviar(HttpMethod.Get, receptor.State));
        Assert.Equal(HttpStatusCode.Forbidden, await Enviar(HttpMethod.Post, receptor.State, "https://otro.example"));
        Assert.False(espera.IsCompleted);
        Assert.Equal(HttpStatusCode.OK, await Enviar(HttpMethod.Post, receptor.State));
        // The key is trimmed, and the + survives the form encoding.
        Assert.Equal("clave+1", await espera);
        Assert.Equal($"https://panel.example/conectar-mcp?port={receptor.Puerto}&state={receptor.State}", receptor.UrlConectar("https://panel.example/"));
    }

    [Fact]
    public void Catalogo_valida_declaraciones_y_arma_la_busqueda_de_facturas()
    {
        // The year is trimmed, the month kept as given, and tipoDocumento added.
        var (query, error) = CatalogoConsultas.Declaraciones.ArmarQuery(new Dictionary<string, string> { ["ejercicio"] = " 2025 ", ["mes"] = "05" });
        Assert.Null(error);
        Assert.Equal(new Dictionary<string, string> { ["ejercicio"] = "2025", ["mes"] = "05", ["tipoDocumento"] = "declaracion" }, query);
        Assert.Equal("El mes debe ser de 1 a 12 (o 0 para todo el año).", CatalogoConsultas.Declaraciones.ArmarQuery(new Dictionary<string, string> { ["ejercicio"] = "2025", ["mes"] = "13" }).Error);
        // The next calendar year is refused, so this case depends on the current date.
        Assert.StartsWith("Escribe el ejercicio", CatalogoConsultas.Declaraciones.ArmarQuery(new Dictionary<string, string> { ["ejercicio"] = (DateTime.UtcNow.Year + 1).ToString() }).Error);

        (query, error) = CatalogoConsultas.Facturas.ArmarQuery(new Dictionary<string, string> { ["tipoBusqueda"] = "UUID", ["uuid"] = " 6F9619FF-8B86-D011-B42D-00C04FC964FF ", ["desde"] = "x" });
        // A UUID search trims the UUID, ignores the date, and fills in default tipo and
        // estatusFactura values.
        Assert.Equal((null, "6F9619FF-8B86-D011-B42D-00C04FC964FF", false, "recibidos", "-1"), (error, query["UUID"], query.ContainsKey("fecha_inicial"), query["tipo"], query["estatusFactura"]));
        Assert.StartsWith("Escribe un UUID", CatalogoConsultas.Facturas.ArmarQuery(new Dictionary<string, string> { ["tipoBusqueda"] = "UUID", ["uuid"] = "1" }).Error);

        (query, error) = CatalogoConsultas.Facturas.ArmarQuery(new Dictionary<string, string> { ["desde"] = "2025-01-01", ["hasta"] = "2025-12-31", ["descargaPdfs"] = "true" });
        // A date search defaults tipoBusqueda to Fecha and widens the dates to the start and end
        // of their days.
        Assert.Equal((null, "Fecha", "2025-01-01 00:00:00", "2025-12-31 23:59:59", "true"), (error, query["tipoBusqueda"], query["fecha_inicial"], query["fecha_final"], query["descargaPdfs"]));
        // 2024 is a leap year, so January 1 to December 31 covers 366 days counting both ends,
        // while the same span in 2025 covers 365 and is accepted above.
        Assert.Equal("El rango no puede pasar de 365 días.", CatalogoConsultas.Facturas.ArmarQuery(new Dictionary<string, string> { ["desde"] = "2024-01-01", ["hasta"] = "2024-12-31" }).Error);
        Assert.Equal("La fecha inicial no puede ser posterior a la final.", CatalogoConsultas.Facturas.ArmarQuery(new Dictionary<string, string> { ["desde"] = "2025-02-01", ["hasta"] = "2025-01-01" }).Error);
    }

    [Fact]
    public async Task El_lote_espera_y_repite_ante_el_limite_de_frecuencia_y_se_detiene_si_el_plan_no_alcanza()
    {
        using var t = new Temporal();
        // Two RFCs get e.firmas with password p; the third RFC in the batch has none.
        Efirmas.Crear(t["fiel"], Rfc, "p");
        Efirmas.Crear(t["fiel"], "PERJ750505KL9", "p");
        using var rsa = RSA.Create(2048);
        var consultas = new Queue<HttpResponseMessage>();
        // The encryption-key endpoint returns a PEM with escaped newlines; every other request
        // takes the next queued response.
        var manejador = new ManejadorFalso(p => p.RequestUri!.AbsolutePath.EndsWith("fiel-encryption-key")
            ? ManejadorFalso.Texto(HttpStatusCode.OK, $$"""{"publicKeyPem":"{{rsa.ExportSubjectPublicKeyInfoPem().ReplaceLineEndings("\\n")}}"}""", "application/json")
            : consultas.Dequeue());
        var esperas = new List<TimeSpan>();
        var ejecutor = new EjecutorConsultas(new RalriRexApiClient(new HttpClient(manejador) { BaseAddress = new Uri("http://api/") }, TimeProvider.System),
            new LlaveCifradoCache(TimeProvider.System),
            new Dictionary<string, string> { ["RALRIREX_FIEL_DIR"] = t["fiel"], ["RALRIREX_FIEL_PASSWORD"] = "p", ["RALRIREX_OUTPUT_DIR"] = t["salida"] }.GetValueOrDefault,
            TimeProvider.System) { Esperar = (espera, _) => { esperas.Add(espera); return Task.CompletedTask; } };
        var limite = ManejadorFalso.Texto(HttpStatusCode.TooManyRequests, "Demasiadas");
        limite.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(20));
        consultas.Enqueue(limite);
        consultas.Enqueue(ManejadorFalso.Texto(HttpStatusCode.OK, "{}", "application/json"));
        consultas.Enqueue(ManejadorFalso.Texto(HttpStatusCode.Forbidden, """{"message":"Tu plan no incluye esta consulta"}""", "application/json"));

        // PERJ750505KL9 gets the 429, waits, and succeeds on the retry; the test RFC gets the 403;
        // AAA010101AAA is never reached.
        var resultados = await ejecutor.EjecutarLoteAsync(CatalogoConsultas.InformacionFiscal, ["PERJ750505KL9", Rfc, "AAA010101AAA"], new Dictionary<string, string>(), null, default);

        Assert.Equal([TimeSpan.FromSeconds(20)], esperas);
        // Only two results: the plan error stops the batch before the third RFC.
        Assert.Equal([true, false], resultados.Select(r => r.Exito));
        Assert.Equal("Tu plan no incluye esta consulta. RalriRex respondió: Tu plan no incluye esta consulta", resultados[1].Mensaje);
        Assert.True(resultados[1].DetenerLote);
        // Every queued response was used, so no request went beyond the three expected.
        Assert.Empty(consultas);
    }
}
