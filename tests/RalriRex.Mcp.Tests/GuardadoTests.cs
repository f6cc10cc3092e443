/*
 * Server-free tests for how Extractores turns an API response into files, for ArchivoSalida's
 * no-overwrite naming, and for reading and printing the 69-B list. Each test writes into its own
 * Temporal folder and passes the fixed instant Ahora, so dated file names are predictable.
 * Respuesta builds a 200 response carrying only a body and, optionally, a file name. Zip builds
 * in-memory archives, including hostile entry names, to feed the extractor.
 */
using System.IO.Compression;
using System.Text;
using ModelContextProtocol.Protocol;
using RalriRex.Mcp.Core;
using RalriRex.Mcp.Local;
using RalriRex.Mcp.Local.Consultas;

namespace RalriRex.Mcp.Tests;

/// <summary>Lo que se guarda en disco (<see cref="Extractores"/>, <see cref="ArchivoSalida"/>) y la lectura de la lista 69-B.</summary>
public sealed class GuardadoTests
{
    /// <summary>
    /// 03:00 UTC on 1 January 2026 is still 31 December 2025 in Mexico City, which is why the
    /// expected names end in 2025-12-31.
    /// </summary>
    private static readonly DateTimeOffset Ahora = new(2026, 1, 1, 3, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only the status, the body and the file name are set. The other fields are nulls passed with
    /// the null-forgiving operator.
    /// </summary>
    private static RespuestaApi Respuesta(byte[] cuerpo, string? nombre = null) => new(200, "", cuerpo, nombre!, null!, null!);

    private static byte[] Zip(params (string Nombre, string Texto)[] archivos)
    {
        using var memoria = new MemoryStream();
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (nombre, texto) in archivos)
            {
                using var entrada = zip.CreateEntry(nombre).Open();
                entrada.Write(Encoding.UTF8.GetBytes(texto));
            }
        return memoria.ToArray();
    }

    [Fact]
    public void Pdf_y_json_se_guardan_tal_cual_con_el_nombre_del_documento_en_hora_de_mexico()
    {
        using var carpeta = new Temporal();
        // The CSF body is just a PDF header. The test checks that the bytes are written unchanged,
        // not that they form a valid PDF.
        var pdf = Extractores.Extraer(CatalogoConsultas.Csf, Respuesta(Encoding.ASCII.GetBytes("%PDF-1.4")), carpeta.Ruta, "GOMA800101AB1", Ahora);
        var json = Extractores.Extraer(CatalogoConsultas.InformacionFiscal, Respuesta("{\"rfc\":\"GOMA800101AB1\"}"u8.ToArray()), carpeta.Ruta, "GOMA800101AB1", Ahora);

        Assert.Equal([carpeta["CSF_GOMA800101AB1_2025-12-31.pdf"]], pdf.Archivos);
        Assert.Equal("%PDF-1.4", File.ReadAllText(pdf.Archivos[0]));
        Assert.Equal([carpeta["InfoFiscal_GOMA800101AB1_2025-12-31.json"]], json.Archivos);
        // A single-file result reports the target folder itself as its Carpeta.
        Assert.Equal(carpeta.Ruta, json.Carpeta);
    }

    [Fact]
    public void Un_zip_se_guarda_y_se_desempaca_sin_que_un_nombre_hostil_salga_de_la_carpeta()
    {
        using var carpeta = new Temporal();
        // The entries cover a directory entry, a plain name, Unix and Windows parent-directory
        // traversal, and a name that repeats a.pdf from another folder.
        var cuerpo = Zip(("dir/", ""), ("a.pdf", "uno"), ("../../fuera.pdf", "dos"), ("..\\..\\fuera2.pdf", "tres"), ("otra/a.pdf", "cuatro"));

        var extraccion = Extractores.Extraer(CatalogoConsultas.Declaraciones, Respuesta(cuerpo, "Declaraciones_X.zip"), carpeta["rfc"], "GOMA800101AB1", Ahora);

        Assert.Equal(carpeta["rfc/Declaraciones_X.zip"], extraccion.Archivos[0]);
        Assert.Equal(cuerpo, File.ReadAllBytes(extraccion.Archivos[0]));
        Assert.Equal(carpeta["rfc/Declaraciones_X"], extraccion.Carpeta);
        // Traced result: the directory entry is skipped. '../../fuera.pdf' keeps only fuera.pdf.
        // The backslash name becomes '_.._fuera2.pdf'. 'otra/a.pdf' collides with 'a.pdf' and
        // becomes 'a_2.pdf'. All four are stored flat in one folder.
        Assert.Equal(["a.pdf", "fuera.pdf", "_.._fuera2.pdf", "a_2.pdf"], extraccion.Archivos.Skip(1).Select(Path.GetFileName));
        Assert.All(extraccion.Archivos.Skip(1), a => Assert.Equal(extraccion.Carpeta, Path.GetDirectoryName(a)));
        // All files under the temp root, minus the saved ZIP, number exactly 4. So nothing extra
        // appeared anywhere in the test folder.
        Assert.Equal(4, Directory.GetFiles(carpeta.Ruta, "*", SearchOption.AllDirectories).Length - 1);
        Assert.StartsWith("4 documento(s): a.pdf, fuera.pdf", extraccion.Resumen);

        // The same package again goes to a new folder and leaves the first one as it was.
        var otra = Extractores.Extraer(CatalogoConsultas.Declaraciones, Respuesta(cuerpo, "Declaraciones_X.zip"), carpeta["rfc"], "GOMA800101AB1", Ahora);
        // The _2 suffix is applied to both the second ZIP and its extraction folder.
        Assert.Equal(carpeta["rfc/Declaraciones_X_2.zip"], otra.Archivos[0]);
        Assert.Equal(carpeta["rfc/Declaraciones_X_2"], otra.Carpeta);
    }

    [Fact]
    public void Las_facturas_quedan_como_sus_xml_y_pdf_mas_el_indice()
    {
        using var carpeta = new Temporal();
        // The second comprobante has neither pdfContent nor rfcEmisor, so it yields only an XML
        // and a null Pdf entry in the index.
        var cuerpo = Encoding.UTF8.GetBytes("""
            {"requestId":"r1","comprobantes":[
              {"uuid":"U-1","rfcEmisor":"AAA010101AAA","content":"PHhtbC8+","pdfContent":"JVBERg=="},
              {"uuid":"U-2","content":"PHhtbC8+"}]}
            """);

        var extraccion = Extractores.Extraer(CatalogoConsultas.Facturas, Respuesta(cuerpo), carpeta.Ruta, "GOMA800101AB1", Ahora);

        Assert.Equal(carpeta["Facturas_GOMA800101AB1_2025-12-31"], extraccion.Carpeta);
        // Files are listed as each invoice's XML followed by its PDF, with the facturas.json index
        // last.
        Assert.Equal(["U-1.xml", "U-1.pdf", "U-2.xml", "facturas.json"], extraccion.Archivos.Select(Path.GetFileName));
        Assert.Equal("<xml/>", File.ReadAllText(Path.Combine(extraccion.Carpeta, "U-1.xml")));
        Assert.Contains("\"Pdf\": null", File.ReadAllText(Path.Combine(extraccion.Carpeta, "facturas.json")));
    }

    [Fact]
    public void Una_respuesta_ilegible_es_InvalidDataException_sin_dejar_archivos()
    {
        using var carpeta = new Temporal();
        // The body is neither ZIP nor JSON, so all three kinds of query must reject it.
        var basura = Respuesta("no es zip ni json"u8.ToArray());

        Assert.Throws<InvalidDataException>(() => Extractores.Extraer(CatalogoConsultas.Declaraciones, basura, carpeta.Ruta, "X", Ahora));
        Assert.Throws<InvalidDataException>(() => Extractores.Extraer(CatalogoConsultas.Facturas, basura, carpeta.Ruta, "X", Ahora));
        Assert.Throws<InvalidDataException>(() => Extractores.Extraer(CatalogoConsultas.Notificaciones, basura, carpeta.Ruta, "X", Ahora));
        // A failed extraction must leave no file behind, not even the raw response.
        Assert.Empty(Directory.GetFiles(carpeta.Ruta, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ArchivoSalida_no_sobrescribe_el_que_ya_estaba()
    {
        using var carpeta = new Temporal();
        // The folder 'nueva' does not exist yet, and the first save still succeeds.
        var primero = ArchivoSalida.GuardarSinSobrescribir(carpeta["nueva"], "CSF.pdf", [1]);
        var segundo = ArchivoSalida.GuardarSinSobrescribir(carpeta["nueva"], "CSF.pdf", [2]);

        Assert.Equal(carpeta["nueva/CSF.pdf"], primero);
        Assert.Equal(carpeta["nueva/CSF_2.pdf"], segundo);
        // The first file keeps its content [1]; the second call's [2] went to CSF_2.pdf instead.
        Assert.Equal([1], File.ReadAllBytes(primero));
    }

    [Fact]
    public void Efos_con_etapas_sin_oficio_no_falla_y_solo_lista_las_publicadas()
    {
        // The presunto stage has a date and an empty office number, and the definitivo stage has
        // only a DOF number. The desvirtuado number is null. Only the first two stages are
        // expected, in that order.
        var registros = RespuestaEfos.Leer("""
            [{"rfc":"FAC1203045T8","nombreContribuyente":"FACTURADORA","situacionContribuyente":"Presunto",
              "numeroOficioGlobalPresuncionSAT":"","publicacionPaginaSATPresuntos":"2021-03-15T00:00:00Z",
              "numeroOficioGlobalDefinitivosDOF":"500-1","numeroOficioGlobalDesvirtuaronSAT":null}]
            """);

        Assert.Equal(["presunto", "definitivo"], registros[0].Publicaciones.Select(p => p.Etapa));
        var texto = ((TextContentBlock)RespuestaEfos.Resultado("FAC1203045T8", registros).Content[0]).Text;
        // The empty office number prints as '?', and the publication date-time is cut to its date.
        Assert.Contains("  Presunto: SAT oficio ? del 2021-03-15\n  Definitivo: DOF oficio 500-1\n", texto);
    }
}
