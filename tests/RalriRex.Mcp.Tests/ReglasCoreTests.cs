/*
 * Unit tests for the Core rules the tools depend on. ClasificadorFallas turns a status, a body, a
 * Retry-After value and a managed-e.firma flag into a MotivoFalla with details and a message.
 * ConsultaFacturas and DeclaracionesApi validate and normalize input into query parameters, and
 * Rfc validates RFCs. SesionesFacturas reuses, expires and drops SAT sessions. Invoice and
 * declaration responses are read and packaged. Rules that depend on time are driven by
 * FakeTimeProvider, so results never depend on the real clock.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Time.Testing;
using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Tests;

/// <summary>Las reglas de Core en las que descansan las herramientas.</summary>
public sealed class ReglasCoreTests
{
    /// <summary>
    /// Each row pins one branch, and rows whose body matches several rules show the order of
    /// checks. A 403 with code MCP_SCOPE or with currentVersion is not read as a daily limit even
    /// though its message says so. The same 400 'Se debe enviar la e.firma' is EfirmaNoRegistrada
    /// when the e.firma is managed and EfirmaIncompleta when it is not. A certificate error naming
    /// another RFC beats 'expiró'. Status 0 means no response at all.
    /// </summary>
    [Theory]
    [InlineData(0, "", false, MotivoFalla.SinRespuesta)]
    [InlineData(401, "El access token no es válido para el MCP de RalriRex (cuenta inactiva)", false, MotivoFalla.SesionMcpInvalida)]
    [InlineData(401, "Invalid key", false, MotivoFalla.ApiKeyInvalida)]
    [InlineData(401, "Token vencido", false, MotivoFalla.TokenInvalido)]
    [InlineData(403, """{"code":"MCP_SCOPE","message":"Límite diario"}""", false, MotivoFalla.FueraDeAlcanceMcp)]
    [InlineData(403, """{"currentVersion":"3","message":"Límite diario"}""", false, MotivoFalla.TerminosPendientes)]
    [InlineData(403, "Límite diario de la CSF", false, MotivoFalla.CuotaDiaria)]
    [InlineData(403, "Límite mensual de facturas", false, MotivoFalla.CuotaMensual)]
    [InlineData(403, "Sin suscripción", false, MotivoFalla.PlanSinAcceso)]
    [InlineData(429, """{"limitType":"credentials"}""", false, MotivoFalla.CredencialesPausadas)]
    [InlineData(429, "Too many", false, MotivoFalla.LimiteFrecuencia)]
    [InlineData(400, "No se pudo desencriptar el contenido JWE: padding", false, MotivoFalla.LlaveDeCifrado)]
    [InlineData(400, "Se debe enviar la e.firma", true, MotivoFalla.EfirmaNoRegistrada)]
    [InlineData(400, "Se debe enviar la e.firma", false, MotivoFalla.EfirmaIncompleta)]
    [InlineData(400, "El RFC no tiene configurada una llave de firma", true, MotivoFalla.EfirmaNoRegistrada)]
    [InlineData(400, "El certificado enviado es un CSD", false, MotivoFalla.NoEsEfirma)]
    [InlineData(400, """{"detail":"Invalid password"}""", false, MotivoFalla.ContrasenaIncorrecta)]
    [InlineData(400, "Certificado inválido: expiró y no corresponde a RFC AAA010101AAA", false, MotivoFalla.CertificadoDeOtroRfc)]
    [InlineData(400, "Certificado inválido: the certificate expired", false, MotivoFalla.CertificadoVencido)]
    [InlineData(400, "Certificado inválido: firma rota", false, MotivoFalla.CertificadoInvalido)]
    [InlineData(400, "No se pudo descargar el documento", false, MotivoFalla.FallaSat)]
    [InlineData(400, "No se pueden agregar más RFCs", false, MotivoFalla.LimiteRfcs)]
    [InlineData(503, "", false, MotivoFalla.ServicioNoDisponible)]
    [InlineData(404, "Not found", false, MotivoFalla.Otro)]
    public void Clasificar_toma_el_primer_brazo_que_aplica(int status, string cuerpo, bool administrada, MotivoFalla motivo) =>
        Assert.Equal(motivo, ClasificadorFallas.Clasificar(status, cuerpo, null, administrada).Motivo);

    [Fact]
    public void Clasificar_llena_solo_los_datos_de_su_motivo()
    {
        // The body also carries monthlyLimit and an add-on name, yet the daily result keeps only
        // Limite 50 and Uso 50, with no add-on name.
        var diaria = ClasificadorFallas.Clasificar(403,
            """{"message":"Límite diario","dailyLimit":50,"dailyUsage":50,"monthlyLimit":9,"addOnDisponible":{"nombre":"Extra"}}""", null, false);
        Assert.Equal((50, 50, null), (diaria.Limite, diaria.Uso, diaria.AddOnNombre));

        // For the monthly limit, the monthly figures and both the add-on name and URL are kept.
        var mensual = ClasificadorFallas.Clasificar(403,
            """{"message":"Límite mensual","monthlyLimit":100,"monthlyUsage":101,"addOnDisponible":{"nombre":"Extra","url":"https://a"}}""", null, false);
        Assert.Equal((100, 101, "Extra", "https://a"), (mensual.Limite, mensual.Uso, mensual.AddOnNombre, mensual.AddOnUrl));

        // Terms details are filled while Limite stays null.
        var terminos = ClasificadorFallas.Clasificar(403, """{"acceptUrl":"https://t","currentVersion":"2026-1"}""", null, false);
        Assert.Equal(("https://t", "2026-1", null), (terminos.UrlTerminos, terminos.VersionTerminos, terminos.Limite));

        // blockedUntilUtc has no offset and is read as UTC. The header value 7 becomes
        // RetryAfterSegundos because the body gives no wait of its own.
        var pausada = ClasificadorFallas.Clasificar(429, """{"limitType":"credentials","blockedUntilUtc":"2026-12-13T18:30:00"}""", 7, false);
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 18, 30, 0, TimeSpan.Zero), pausada.PausadoHastaUtc);
        Assert.Equal(7, pausada.RetryAfterSegundos);

        // The body's wait wins over the Retry-After header.
        Assert.Equal(30, ClasificadorFallas.Clasificar(429, """{"retryAfterSeconds":30}""", 7, false).RetryAfterSegundos);
    }

    /// <summary>
    /// Validation errors are joined as 'Field: messages', with '; ' between fields and a space
    /// inside one field, so Mes ["fuera","de rango"] gives 'fuera de rango'. A non-string message
    /// is passed over for detail, then title. A JSON string body is unquoted. A blank body gives a
    /// generic text with the status.
    /// </summary>
    [Theory]
    [InlineData("""{"errors":{"Rfc":["requerido"],"Mes":["fuera","de rango"]},"message":"m"}""", "Validación: Rfc: requerido; Mes: fuera de rango")]
    [InlineData("""{"message":5,"detail":"d","title":"t"}""", "d")]
    [InlineData("""{"title":"t"}""", "t")]
    [InlineData("\"texto entre comillas\"", "texto entre comillas")]
    [InlineData("  ", "HTTP 500 sin detalle.")]
    public void Clasificar_toma_el_mensaje_del_cuerpo(string cuerpo, string mensaje) =>
        Assert.Equal(mensaje, ClasificadorFallas.Clasificar(500, cuerpo, null, false).Mensaje);

    /// <summary>
    /// An 800-character body that is not JSON comes back cut to its first 500 characters.
    /// </summary>
    [Fact]
    public void Clasificar_corta_el_cuerpo_crudo_a_500_caracteres() =>
        Assert.Equal(new string('x', 500), ClasificadorFallas.Clasificar(500, new string('x', 800), null, false).Mensaje);

    [Fact]
    public void Validar_facturas_normaliza_alias_y_da_precedencia_al_uuid()
    {
        // Because a UUID is given, the invalid fecha_inicial is not rejected. ' Emitidas ' is
        // trimmed and mapped to 'emitidos', the UUID loses its braces and is upper-cased, and
        // estatus "1" becomes 1.
        Assert.Null(ConsultaFacturas.Validar(" Emitidas ", "no-es-fecha", null, "{6f9619ff-8b86-d011-b42d-00c04fc964ff}", "1", true, out var filtro));
        Assert.Equal(new FiltroFacturas("emitidos", null, null, "6F9619FF-8B86-D011-B42D-00C04FC964FF", 1, true), filtro);
        // A UUID search sends tipoBusqueda=UUID with the requestId passed to Query, and no date
        // parameters.
        var query = filtro!.Query("r1");
        Assert.Equal(("UUID", "6F9619FF-8B86-D011-B42D-00C04FC964FF", "true", "r1"), (query["tipoBusqueda"], query["UUID"], query["descargaPdfs"], query["requestId"]));
        Assert.False(query.ContainsKey("fecha_inicial"));

        // A null tipo defaults to 'recibidos', and a blank UUID counts as absent, so the dates are
        // used. 'canceladas' maps to estatus 0, and 'todas' is sent as -1.
        Assert.Null(ConsultaFacturas.Validar(null, "2025-01-01", "2025-01-31", " ", "canceladas", false, out filtro));
        Assert.Equal(("recibidos", 0), (filtro!.Tipo, filtro.Estatus));
        Assert.Equal("-1", (ConsultaFacturas.Validar("recibidos", "2025-01-01", "2025-01-31", null, "todas", false, out filtro), filtro!.Query()["estatusFactura"]).Item2);

        // On error the method returns the message and sets filtro to null.
        Assert.Equal("tipo='enviadas' no es válido; usa recibidas o emitidas.", ConsultaFacturas.Validar("enviadas", null, null, null, null, false, out filtro));
        Assert.Null(filtro);
        Assert.StartsWith("estatus='2' no es válido", ConsultaFacturas.Validar(null, null, null, null, "2", false, out _));
        Assert.StartsWith("uuid='123' no es un folio fiscal", ConsultaFacturas.Validar(null, null, null, "123", null, false, out _));
    }

    [Fact]
    public void Validar_facturas_acepta_365_dias_contando_ambos_extremos()
    {
        // From 2025-01-01 to 2025-12-31 is 365 days counting both ends, so it passes. The same
        // span in leap year 2024 is 366 days and is rejected.
        Assert.Null(ConsultaFacturas.Validar(null, "2025-01-01", "2025-12-31", null, null, false, out var filtro));
        Assert.StartsWith("El rango de fechas no puede pasar de 365 días", ConsultaFacturas.Validar(null, "2024-01-01", "2024-12-31", null, null, false, out _));
        Assert.Equal("fecha_inicial no puede ser posterior a fecha_final.", ConsultaFacturas.Validar(null, "2025-02-01", "2025-01-31", null, null, false, out _));
        Assert.Equal("fecha_final='31/01/2025' no tiene el formato yyyy-MM-dd.", ConsultaFacturas.Validar(null, "2025-01-01", "31/01/2025", null, null, false, out _));
        Assert.StartsWith("Indica fecha_inicial y fecha_final", ConsultaFacturas.Validar(null, "2025-01-01", null, null, null, false, out _));

        // SoloDatos turns off both downloads even when IncluirPdf is set. Dates are sent as whole
        // days, from 00:00:00 to 23:59:59.
        var busqueda = filtro! with { IncluirPdf = true, SoloDatos = true };
        var query = busqueda.Query();
        Assert.Equal(("Fecha", "2025-01-01 00:00:00", "2025-12-31 23:59:59"), (query["tipoBusqueda"], query["fecha_inicial"], query["fecha_final"]));
        Assert.Equal(("false", "false"), (query["descargaComprobantes"], query["descargaPdfs"]));
    }

    [Fact]
    public void Validar_declaraciones_usa_el_anio_de_la_ciudad_de_mexico()
    {
        // 03:00 UTC on New Year's Day is still 2025 in Mexico City.
        var reloj = new FakeTimeProvider(new DateTimeOffset(2026, 1, 1, 3, 0, 0, TimeSpan.Zero));
        // Allowed years run from 2000 to the current Mexico City year, so 2026 fails here and 1999
        // fails for annual returns. On error consulta is left null.
        Assert.Equal("ejercicio=2026 no es válido; usa un año entre 2000 y 2025.", DeclaracionesApi.ValidarProvisionales(2026, 0, "declaracion", out var consulta, reloj));
        Assert.Null(consulta);
        Assert.NotNull(DeclaracionesApi.ValidarAnuales(1999, "declaracion", out _, reloj));
        // Three hours later it is 06:00 UTC, which is midnight of 2026 in Mexico City (UTC−6), so
        // 2026 becomes valid.
        reloj.Advance(TimeSpan.FromHours(3));
        Assert.Null(DeclaracionesApi.ValidarProvisionales(2026, 0, "declaracion", out _, reloj));

        // ' Pagos ' is trimmed and turned into 'pago', and the month travels as the string "3".
        Assert.Null(DeclaracionesApi.ValidarProvisionales(2025, 3, " Pagos ", out consulta, reloj));
        Assert.Equal(("pago", "3"), (consulta!.TipoDocumento, consulta.Query()["mes"]));
        Assert.StartsWith("mes=13 no es válido", DeclaracionesApi.ValidarProvisionales(2025, 13, "pago", out _, reloj));
        // Annual returns accept only declaracion or acuse. 'Acuses' normalizes to 'acuse', and an
        // annual query has no mes parameter.
        Assert.StartsWith("tipo_documento='pago' no es válido; usa declaracion o acuse.", DeclaracionesApi.ValidarAnuales(2025, "pago", out _, reloj));
        Assert.Null(DeclaracionesApi.ValidarAnuales(2025, "Acuses", out consulta, reloj));
        Assert.Equal(("acuse", false), (consulta!.TipoDocumento, consulta.Query().ContainsKey("mes")));
    }

    [Fact]
    public void Sin_resultados_es_solo_el_404_que_lo_dice()
    {
        // Only a 404 whose message says no declarations were found counts as an empty result. A
        // bare 404, or the same message under a 400, stays a failure.
        Assert.True(DeclaracionesApi.EsSinResultados(new FallaRalriRex(404, MotivoFalla.Otro, "No se encontraron declaraciones")));
        Assert.False(DeclaracionesApi.EsSinResultados(new FallaRalriRex(404, MotivoFalla.Otro, "Not found")));
        Assert.False(DeclaracionesApi.EsSinResultados(new FallaRalriRex(400, MotivoFalla.Otro, "No se encontraron declaraciones")));
    }

    [Fact]
    public void Rfc_valida_formato_y_rechaza_la_enie_con_su_propio_mensaje()
    {
        // The RFC is trimmed and upper-cased, and '&' is accepted in the letter part. 'Ñ' gets its
        // own message, which shows the RFC upper-cased.
        Assert.Null(Rfc.Validar(" goma800101ab1 ", out var normalizado));
        Assert.Equal("GOMA800101AB1", normalizado);
        Assert.Null(Rfc.Validar("A&B010101AB1", out _));
        Assert.Equal("'GOMA8001' no tiene formato de RFC.", Rfc.Validar("GOMA8001", out _));
        Assert.StartsWith("El RFC ÑOÑO800101AB1 contiene 'Ñ'", Rfc.Validar("ñoño800101ab1", out _));
    }

    /// <summary>
    /// Exito sets only the status, content type, an empty body and the requestId. Falla carries
    /// only a FallaRalriRex with the given status and motive.
    /// </summary>
    private static RespuestaApi Exito(string requestId) => new(200, "application/zip", [], null!, requestId, null!);

    private static RespuestaApi Falla(int status, MotivoFalla motivo) => new(status, null!, null!, null!, null!, new FallaRalriRex(status, motivo, "x"));

    [Fact]
    public async Task Sesiones_reutiliza_diez_minutos_y_vence()
    {
        var reloj = new FakeTimeProvider(new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero));
        var sesiones = new SesionesFacturas(reloj);
        var enviados = new List<string?>();
        // Enviar records the requestId each call sent, which is the session the assertions
        // inspect.
        Task<RespuestaApi> Enviar(string? id, RespuestaApi respuesta) { enviados.Add(id); return Task.FromResult(respuesta); }

        // Traced for key 'k': at minute 0 no session is sent and r1 is kept. At minute 8 r1 is
        // sent and replaced by r2 from the body. At minute 17 r2 is still sent, 9 minutes after it
        // was kept, and r3 is kept. Key 'otra' starts with none. At minute 27 r3 is exactly ten
        // minutes old and is no longer sent.
        await sesiones.EnviarAsync("k", (id, _) => Enviar(id, Exito("r1")), default);
        reloj.Advance(TimeSpan.FromMinutes(8));
        // The JSON body's requestId wins over the header's.
        await sesiones.EnviarAsync("k", (id, _) => Enviar(id, Exito("r-cabecera") with { Cuerpo = """{"requestId":"r2"}"""u8.ToArray() }), default);
        reloj.Advance(TimeSpan.FromMinutes(9));
        await sesiones.EnviarAsync("k", (id, _) => Enviar(id, Exito("r3")), default);
        await sesiones.EnviarAsync("otra", (id, _) => Enviar(id, Exito("r4")), default);
        reloj.Advance(TimeSpan.FromMinutes(10));
        await sesiones.EnviarAsync("k", (id, _) => Enviar(id, Exito("r5")), default);

        Assert.Equal([null, "r1", "r2", null, null], enviados);
    }

    [Fact]
    public async Task Sesiones_repite_sin_sesion_una_vez_y_suelta_la_sesion_al_fallar()
    {
        var sesiones = new SesionesFacturas(new FakeTimeProvider());
        var enviados = new List<string?>();
        var respuestas = new Queue<RespuestaApi>([Exito("r1"), Falla(400, MotivoFalla.FallaSat), Exito("r2"),
            Falla(401, MotivoFalla.TokenInvalido), Falla(404, MotivoFalla.Otro), Falla(404, MotivoFalla.Otro), Exito("r3")]);
        Task<RespuestaApi> Enviar(string? id, CancellationToken _) { enviados.Add(id); return Task.FromResult(respuestas.Dequeue()); }

        // Traced: call 1 sends no session and keeps r1. Call 2 sends r1, gets a 400 SAT failure,
        // retries once without a session and gets r2. Call 3 sends r2 and gets a 401. Calls 4 and
        // 5 send no session and each get a 404 with no retry. Six responses are used and r3 is
        // never reached.
        await sesiones.EnviarAsync("k", Enviar, default);
        Assert.True((await sesiones.EnviarAsync("k", Enviar, default)).Exito);
        // A 401 is not a stale session: no retry, but the session is dropped all the same.
        Assert.False((await sesiones.EnviarAsync("k", Enviar, default)).Exito);
        Assert.False((await sesiones.EnviarAsync("k", Enviar, default)).Exito);
        await sesiones.EnviarAsync("k", Enviar, default);

        Assert.Equal([null, "r1", null, "r2", null, null], enviados);
        Assert.Equal(Exito("r3"), respuestas.Single());
    }

    [Fact]
    public void Paquete_de_facturas_nombra_sin_uuid_desempata_y_conserva_la_factura_con_pdf_corrupto()
    {
        var paquete = PaqueteFacturas.Leer("""
            {"requestId":"r","comprobantes":[{"content":"PGEvPg=="},{"uuid":"ABC","content":"PGIvPg=="},7,
              {"uuid":"abc","content":"PGMvPg==","pdfContent":"%%no base64%%","total":12}]}
            """u8.ToArray());

        // The comprobante without a uuid is named factura_1, the bare number 7 is skipped, and
        // 'abc' keeps its case. The corrupt pdfContent drops only the PDF, so ConXml is 3 and
        // ConPdf is 0. RequestId comes from the JSON.
        Assert.Equal(["factura_1", "ABC", "abc"], paquete.Facturas.Select(f => f.Uuid));
        Assert.Equal((3, 0, null, "r"), (paquete.ConXml, paquete.ConPdf, paquete.Facturas[2].Total, paquete.RequestId));
        using var zip = new ZipArchive(new MemoryStream(paquete.Zip()));
        // 'abc' clashes with 'ABC' regardless of case, so its XML becomes abc_2.xml, and the index
        // points to that final name.
        Assert.Equal(["factura_1.xml", "ABC.xml", "abc_2.xml", "facturas.json"], zip.Entries.Select(e => e.FullName));
        using var indice = new StreamReader(zip.GetEntry("facturas.json")!.Open());
        Assert.Contains("\"Xml\": \"abc_2.xml\"", indice.ReadToEnd());

        // Broken JSON and JSON of the wrong shape give two distinct InvalidDataException messages.
        Assert.Equal("RalriRex respondió un JSON de facturas ilegible.", Assert.Throws<InvalidDataException>(() => PaqueteFacturas.Leer("{"u8.ToArray())).Message);
        Assert.Equal("RalriRex respondió un JSON de facturas sin la forma esperada.", Assert.Throws<InvalidDataException>(() => PaqueteFacturas.Leer("[]"u8.ToArray())).Message);
    }

    [Fact]
    public void Paquete_de_declaraciones_distingue_vacio_de_danado()
    {
        using var memoria = new MemoryStream();
        // An archive whose only entry is a directory counts as empty. That case is reported apart
        // from bytes that are not a ZIP at all.
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, leaveOpen: true)) zip.CreateEntry("carpeta/");
        Assert.Equal("RalriRex respondió un ZIP de declaraciones vacío.", Assert.Throws<InvalidDataException>(() => PaqueteDeclaraciones.Archivos(memoria.ToArray())).Message);
        Assert.Equal("RalriRex respondió un ZIP de declaraciones dañado.", Assert.Throws<InvalidDataException>(() => PaqueteDeclaraciones.Archivos(Encoding.ASCII.GetBytes("PK no"))).Message);
    }
}
