/*
 * Holds the Spanish texts that describe each tool and parameter to the model: long descriptions
 * for invoice download, invoice search, the EFOS lookup, and provisional and annual declarations,
 * plus short per-parameter texts. The tool texts point to each other by tool name
 * (buscar_facturas, descargar_facturas, descargar_declaraciones, descargar_declaraciones_anuales),
 * so renaming a tool means editing these strings too. Being const, the values are compiled into
 * every assembly that references them, so those assemblies must be rebuilt after a change.
 */
namespace RalriRex.Mcp.Core;

public static class DescripcionesHerramientas
{
    /// <summary>Parámetros compartidos (mismo texto en la firma del plugin y en la del remoto).</summary>
    public const string Rfc = "RFC del contribuyente (12 o 13 caracteres).";
    /// <summary>
    /// Sends the model to buscar_facturas first, so that merely reviewing invoices doesn't spend
    /// the invoice quota, and then to download only the needed ones by uuid.
    /// </summary>
    public const string Facturas =
        "Descarga del SAT las facturas (CFDI) emitidas o recibidas por un RFC, con su e.firma: los XML y, si se piden, los PDF. " +
        "Busca por rango de fechas de emisión (fecha_inicial y fecha_final, máximo 365 días) o por el uuid de una factura. " +
        "Cada factura descargada cuenta en la cuota de facturas del plan, así que usa el rango que el usuario pidió y no lo amplíes por tu cuenta. " +
        "incluir_pdf=true tarda bastante más (el SAT genera un PDF por factura): úsalo solo con pocas facturas o por uuid. " +
        "Si el usuario solo quiere ver o revisar sus facturas, usa buscar_facturas, que no descarga archivos ni consume esa cuota, y descarga después solo las que necesite por su uuid. " +
        "Puede tardar varios minutos.";

    /// <summary>
    /// Sets a 200-invoice listing cap and tells the model to ask for a shorter range beyond it. It
    /// then returns to descargar_facturas with the same tipo and uuid, which this text says reuses
    /// the SAT session.
    /// </summary>
    public const string BuscarFacturas =
        "Busca en el SAT las facturas (CFDI) emitidas o recibidas por un RFC, con su e.firma, y devuelve sus datos: UUID, fecha de emisión, " +
        "RFC y nombre del emisor y del receptor, total, efecto (ingreso, egreso, pago…) y estado (vigente o cancelado). " +
        "No descarga los XML ni los PDF, así que no consume la cuota de facturas del plan. " +
        "Busca por rango de fechas de emisión (fecha_inicial y fecha_final, máximo 365 días) o por el uuid de una factura. " +
        "Lista hasta 200 facturas; si hay más, pide al usuario un rango más corto. " +
        "Para los archivos de alguna, llama después a descargar_facturas con el mismo tipo y su uuid: la sesión con el SAT se reutiliza. " +
        "Los datos que devuelve incluyen RFC, nombres y montos de terceros: úsalos solo para lo que el usuario pidió. " +
        "Puede tardar un par de minutos.";

    /// <summary>
    /// The "(default)" marks in these parameter texts only inform the model; these constants assign
    /// no value.
    /// </summary>
    public const string Tipo = "recibidas (default) o emitidas.";
    public const string FechaInicial = "Fecha inicial de emisión (yyyy-MM-dd). Obligatoria si no se indica uuid.";
    public const string FechaFinal = "Fecha final de emisión (yyyy-MM-dd), incluida. Obligatoria si no se indica uuid.";
    /// <summary>
    /// The uuid taking precedence over the dates matches what both the Facturas and BuscarFacturas
    /// texts state.
    /// </summary>
    public const string Uuid = "Opcional. Folio fiscal (UUID) de una factura, por ejemplo uno de buscar_facturas; si se indica, las fechas no se usan.";
    public const string Estatus = "todas (default), vigentes o canceladas.";
    public const string IncluirPdf = "Opcional (default false). Descarga también el PDF de cada factura; tarda más.";

    public const string Efos =
        "Indica si un RFC aparece en la lista del artículo 69-B del Código Fiscal de la Federación (EFOS: contribuyentes que el SAT presume o determinó que emiten facturas de operaciones inexistentes) y en qué situación (presunto, desvirtuado, definitivo o sentencia favorable), con los oficios y fechas de publicación. " +
        "Sirve para revisar proveedores o clientes: el RFC puede ser de cualquier contribuyente. Consulta la copia de la lista del SAT que mantiene RalriRex, no el portal del SAT en vivo. No usa e.firma; cuenta en la cuota de EFOS del plan solo cuando el RFC aparece. ";
    /// <summary>
    /// Kept apart from Rfc because the EFOS lookup accepts any taxpayer's RFC and needs no e.firma.
    /// </summary>
    public const string RfcEfos = "RFC a buscar (12 o 13 caracteres), de cualquier contribuyente.";

    /// <summary>
    /// Month 0 or an omitted month means the whole fiscal year, the same rule Mes states.
    /// </summary>
    public const string Declaraciones =
        "Descarga del SAT, con la e.firma del RFC, las declaraciones provisionales o definitivas (las mensuales de ISR, IVA y demás impuestos) presentadas en un ejercicio: la declaración, el pago (línea de captura o comprobante del pago) o el acuse, en PDF (uno por declaración, normales y complementarias). " +
        "Indica el ejercicio (año) y, si el usuario lo pidió, el mes (1 a 12; 0 o sin indicar = todo el ejercicio). Para la declaración anual de una persona física usa descargar_declaraciones_anuales. " +
        "Cada consulta cuenta en la cuota del plan: pide solo el ejercicio, mes y documento que el usuario quiere. Si el SAT no tiene documentos para ese periodo no es un error. " +
        "Una segunda consulta del mismo RFC en pocos minutos reutiliza la sesión con el SAT. Puede tardar un par de minutos.";

    /// <summary>
    /// The fiscal year is the declared year, not the filing year. For example, the annual return
    /// filed in 2025 uses ejercicio=2024.
    /// </summary>
    public const string DeclaracionesAnuales =
        "Descarga del SAT, con la e.firma del RFC, las declaraciones anuales de personas físicas presentadas para un ejercicio (normales y complementarias; el SAT genera una por régimen): la declaración o su acuse de recibo, en PDF. " +
        "Solo personas físicas: las personas morales y las declaraciones provisionales o mensuales se consultan con descargar_declaraciones. El ejercicio es el año declarado (la anual de 2024 se presenta en 2025: ejercicio=2024). " +
        "Cada consulta cuenta en la cuota del plan. Si el SAT no tiene declaraciones de ese ejercicio no es un error. Puede tardar un par de minutos.";
    public const string Ejercicio = "Ejercicio fiscal (año), por ejemplo 2025.";
    /// <summary>
    /// Paired with DeclaracionesAnuales. Ejercicio serves the provisional declarations, whose
    /// example year is the current one.
    /// </summary>
    public const string EjercicioAnual = "Ejercicio fiscal declarado (año), por ejemplo 2024 para la anual presentada en 2025.";
    public const string Mes = "Opcional (default 0). Mes del periodo, 1 a 12; 0 = todo el ejercicio.";
    /// <summary>
    /// Only the provisional declarations offer pago. The annual ones offer declaracion or acuse, as
    /// TipoDocumentoAnual states.
    /// </summary>
    public const string TipoDocumento = "declaracion (default), pago (línea de captura o comprobante del pago) o acuse.";
    public const string TipoDocumentoAnual = "declaracion (default) o acuse (acuse de recibo).";
}
