/*
 * Runs each MCP tool through the client held by ServidorFixture, which serves the tools against
 * the simulated API using e.firmas and an output folder that the fixture sets up. Each test checks
 * the tool's error flag, key phrases of its text reply, and the files it leaves under
 * servidor.Salida. As an xUnit class fixture, one server and one output folder serve every test in
 * the class, so file checks use patterns tied to a specific RFC and query.
 */
namespace RalriRex.Mcp.Tests;

/// <summary>Una prueba por herramienta, llamada como la llama un asistente.</summary>
public sealed class HerramientasTests(ServidorFixture servidor) : IClassFixture<ServidorFixture>
{
    [Fact]
    public async Task Responde_tools_list_con_las_diez_herramientas()
    {
        // Order() makes the comparison independent of the order in which the server lists its
        // tools.
        var herramientas = await servidor.Cliente.ListToolsAsync();
        Assert.Equal(
            ["abrir_configuracion", "buscar_facturas", "consultar_efos", "descargar_csf", "descargar_declaraciones",
             "descargar_declaraciones_anuales", "descargar_facturas", "descargar_opinion_cumplimiento", "estado_efirma", "listar_rfcs"],
            herramientas.Select(h => h.Name).Order());
    }

    [Fact]
    public async Task Descargar_csf_con_la_efirma_del_equipo_guarda_el_pdf()
    {
        // The RFC is sent in lower case but the file name is upper case, so the tool normalizes
        // the RFC before naming the file.
        var (error, texto) = await servidor.LlamarAsync("descargar_csf", new() { ["rfc"] = "goma800101ab1", ["origen_efirma"] = "archivos" });
        Assert.False(error, texto);
        // Assert.Single also fails if another CSF for this RFC already exists in the shared
        // folder.
        var pdf = Assert.Single(Directory.GetFiles(servidor.Salida, "CSF_GOMA800101AB1_*.pdf"));
        Assert.Contains("Guardada en " + pdf, texto);
        Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
    }

    [Fact]
    public async Task Descargar_opinion_con_la_efirma_registrada_en_ralrirex()
    {
        // With origen_efirma=ralrirex, the reply says the e.firma registered in RalriRex was used
        // rather than local files.
        var (error, texto) = await servidor.LlamarAsync("descargar_opinion_cumplimiento", new() { ["rfc"] = "PERJ750505KL9", ["origen_efirma"] = "ralrirex" });
        Assert.False(error, texto);
        Assert.Contains("Se usó la e.firma registrada en RalriRex", texto);
        Assert.Single(Directory.GetFiles(servidor.Salida, "OC_PERJ750505KL9_*.pdf"));
    }

    [Fact]
    public async Task Abrir_configuracion_fuera_de_windows_dice_como_correr_configurar()
    {
        // Off Windows the tool reports an error that points to the console configurator command.
        var (error, texto) = await servidor.LlamarAsync("abrir_configuracion", []);
        Assert.True(error);
        Assert.Contains("ralrirex-mcp --configurar", texto);
    }

    [Fact]
    public async Task Listar_rfcs_distingue_el_listo_del_que_no()
    {
        // In the fixture's folder exactly one RFC, GOMA800101AB1, has a complete pair and its
        // password variable; ZZZZ010101AAA is listed as not ready.
        var (error, texto) = await servidor.LlamarAsync("listar_rfcs", []);
        Assert.False(error, texto);
        Assert.Contains("1 listo(s)", texto);
        Assert.Contains("- GOMA800101AB1: listo (.cer + .key; contraseña: RALRIREX_FIEL_PASSWORD_GOMA800101AB1)", texto);
        Assert.Contains("- ZZZZ010101AAA: no listo", texto);
    }

    [Fact]
    public async Task Estado_efirma_recomienda_el_origen_que_funciona()
    {
        // In the simulated data, PERJ750505KL9 has an e.firma kept by RalriRex, so the reply ends
        // by recommending the ralrirex origin.
        var (error, texto) = await servidor.LlamarAsync("estado_efirma", new() { ["rfc"] = "PERJ750505KL9" });
        Assert.False(error, texto);
        Assert.Contains("sí, guardada por RalriRex (RalriRexManaged, actualizada el 2026-03-01)", texto);
        Assert.EndsWith("Usa origen_efirma=ralrirex.", texto);
    }

    [Fact]
    public async Task Descargar_declaraciones_guarda_el_zip_y_sus_pdf()
    {
        // The ZIP keeps its response name, and its three PDFs are unpacked into a folder of the
        // same name inside the RFC's subfolder.
        var (error, texto) = await servidor.LlamarAsync("descargar_declaraciones", new() { ["rfc"] = "GOMA800101AB1", ["ejercicio"] = 2025 });
        Assert.False(error, texto);
        Assert.Contains("3 documento(s)", texto);
        Assert.True(File.Exists(Path.Combine(servidor.Salida, "GOMA800101AB1", "Declaraciones_GOMA800101AB1_2025_declaracion.zip")));
        Assert.Equal(3, Directory.GetFiles(Path.Combine(servidor.Salida, "GOMA800101AB1", "Declaraciones_GOMA800101AB1_2025_declaracion"), "*.pdf").Length);
    }

    [Fact]
    public async Task Descargar_declaraciones_anuales_guarda_el_acuse()
    {
        // Annual results go to a DeclaracionesAnuales_<rfc>_<year>_<type> folder under the RFC's
        // subfolder.
        var (error, texto) = await servidor.LlamarAsync("descargar_declaraciones_anuales",
            new() { ["rfc"] = "GOMA800101AB1", ["ejercicio"] = 2024, ["tipo_documento"] = "acuse" });
        Assert.False(error, texto);
        Assert.Contains("1 documento(s): acuse_2024_1.pdf", texto);
        Assert.True(File.Exists(Path.Combine(servidor.Salida, "GOMA800101AB1", "DeclaracionesAnuales_GOMA800101AB1_2024_acuse", "acuse_2024_1.pdf")));
    }

    [Fact]
    public async Task Buscar_y_luego_descargar_facturas_reutiliza_la_sesion_del_sat()
    {
        // The search only reports invoices, so no Facturas_ folder may appear yet.
        var (error, texto) = await servidor.LlamarAsync("buscar_facturas",
            new() { ["rfc"] = "GOMA800101AB1", ["fecha_inicial"] = "2025-01-01", ["fecha_final"] = "2025-12-31" });
        Assert.False(error, texto);
        Assert.StartsWith("2 factura(s) en el SAT de GOMA800101AB1", texto);
        Assert.Empty(Directory.GetDirectories(servidor.Salida, "Facturas_*", SearchOption.AllDirectories));

        (error, texto) = await servidor.LlamarAsync("descargar_facturas",
            new() { ["rfc"] = "GOMA800101AB1", ["uuid"] = "6f9619ff-8b86-d011-b42d-00c04fc964ff" });
        // The UUID was sent in lower case, while the saved XML is named in upper case.
        Assert.False(error, texto);
        Assert.StartsWith("1 factura(s) descargada(s) (1 XML)", texto);
        var carpeta = Assert.Single(Directory.GetDirectories(Path.Combine(servidor.Salida, "GOMA800101AB1"), "Facturas_*"));
        Assert.True(File.Exists(Path.Combine(carpeta, "6F9619FF-8B86-D011-B42D-00C04FC964FF.xml")));
        Assert.True(File.Exists(Path.Combine(carpeta, "facturas.json")));
        // The server log line shows that the download went out with the SAT session left by the
        // search instead of opening a new one.
        Assert.Contains("facfiel (rfc=GOMA800101AB1, efirma=del equipo (JWE), sesion SAT=reutilizada) → 200", servidor.Registro());
    }

    [Fact]
    public async Task Consultar_efos_da_las_etapas_publicadas()
    {
        var (error, texto) = await servidor.LlamarAsync("consultar_efos", new() { ["rfc"] = "FAC1203045T8" });
        Assert.False(error, texto);
        Assert.Contains("aparece en la lista del artículo 69-B", texto);
        // A stage published in both places lists the SAT office first and the DOF office second,
        // separated by '; '.
        Assert.Contains("  Presunto: SAT oficio 500-39-00-02-02-2021-1234 del 2021-03-15; DOF oficio 500-39-00-02-02-2021-1235 del 2021-03-30", texto);
        Assert.Contains("  Definitivo: SAT oficio 500-39-00-05-02-2021-5678 del 2021-09-20\n", texto);
    }
}
