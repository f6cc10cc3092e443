namespace RalriRex.Mcp.Core;

/// <summary>
/// Motivos por los que una descarga de RalriRex no entregó el documento.
/// El SDK distingue entre el sintético "RalriRex no respondió" (<see cref="SinRespuesta"/>) y la falla del lado de
/// RalriRex (4xx/5xx), aunque en este último traiga un mensaje propagado en inglés.
/// </summary>
public enum MotivoFalla
{
    /// <summary>RalriRex no respondió; <see cref="FallaRalriRex.Mensaje"/> trae el mensaje sintético del SDK.</summary>
    SinRespuesta,
    /// <summary>RalriRex rechazó el token de acceso del servidor MCP.</summary>
    TokenInvalido,
    /// <summary>La API key de RalriRex no es válida o fue revocada.</summary>
    ApiKeyInvalida,
    /// <summary>RalriRex no acepta la sesión con la que se conectó el conector.</summary>
    SesionMcpInvalida,
    /// <summary>No hay e.firma registrada en RalriRex para el RFC.</summary>
    EfirmaNoRegistrada,
    /// <summary>Falta parte de la e.firma: el certificado y la llave, o el .pfx.</summary>
    EfirmaIncompleta,
    /// <summary>La contraseña no abre la e.firma, o el archivo no es una e.firma.</summary>
    ContrasenaIncorrecta,
    /// <summary>La e.firma está vencida o aún no es vigente; reintentar no lo resuelve.</summary>
    CertificadoVencido,
    /// <summary>La e.firma es de otro RFC.</summary>
    CertificadoDeOtroRfc,
    /// <summary>El certificado es un CSD (sello digital para facturar), no una e.firma (FIEL).</summary>
    NoEsEfirma,
    /// <summary>Otra forma de "certificado inválido". <see cref="FallaRalriRex.Mensaje"/> trae el detalle.</summary>
    CertificadoInvalido,
    /// <summary>RalriRex no pudo descifrar la e.firma ni con su llave renovada (ya se reintentó una vez).</summary>
    LlaveDeCifrado,
    /// <summary>El plan de la cuenta no incluye la descarga.</summary>
    PlanSinAcceso,
    /// <summary>La operación no se puede pedir desde el conector.</summary>
    FueraDeAlcanceMcp,
    /// <summary>La cuota diaria del documento para la cuenta se agotó; se reinicia a las 00:00 UTC (18:00 hora del centro de México).</summary>
    CuotaDiaria,
    /// <summary>La cuota mensual se agotó; se reinicia el día 1 a las 00:00 UTC (18:00 del último día del mes, hora del centro de México).</summary>
    CuotaMensual,
    /// <summary>La cuenta ya tiene registrados todos los RFC que permite su plan y este RFC es nuevo.</summary>
    LimiteRfcs,
    /// <summary>La cuenta debe aceptar los Términos y Condiciones vigentes en el portal de RalriRex antes de descargar.</summary>
    TerminosPendientes,
    /// <summary>Se alcanzó el límite de peticiones de RalriRex.</summary>
    LimiteFrecuencia,
    /// <summary>RalriRex tiene pausado temporalmente este RFC porque el SAT rechazó sus credenciales varias veces. Reintentar antes de <see cref="FallaRalriRex.PausadoHastaUtc"/> no lo resuelve.</summary>
    CredencialesPausadas,
    /// <summary>La consulta llegó al SAT pero el SAT no entregó el documento (una falla suya).</summary>
    FallaSat,
    /// <summary>RalriRex no está disponible en este momento.</summary>
    ServicioNoDisponible,
    /// <summary>Cualquier otra falla que el SDK no sabe clasificar; <see cref="FallaRalriRex.Mensaje"/> trae el detalle.</summary>
    Otro,
}
