using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local.Consultas;

/// <summary>
/// Ejecuta una consulta contra RalriRex con la e.firma leída <b>localmente</b> en esta computadora:
/// validar RFC → leer la FIEL → pedir la llave de cifrado → cifrar → enviar → guardar y describir el
/// resultado, con el mensaje traducido de cada falla de RalriRex.
/// </summary>
public sealed class EjecutorConsultas
{
    private readonly RalriRexApiClient _api;
    private readonly LlaveCifradoCache _llave;
    private readonly Func<string, string?> _env;
    private readonly TimeProvider _tiempo;

    public EjecutorConsultas(
        RalriRexApiClient api,
        LlaveCifradoCache llave,
        Func<string, string?> env,
        TimeProvider tiempo)
    {
        _api = api;
        _llave = llave;
        _env = env;
        _tiempo = tiempo;
        // This defaults to a real delay; tests replace it through the init setter.
        Esperar = Task.Delay;
    }

    /// <summary>Espera más larga que el lote acepta antes de reintentar una consulta que RalriRex limitó por
    /// frecuencia.</summary>
    public static readonly TimeSpan EsperaMaximaFrecuencia = TimeSpan.FromSeconds(90);

    /// <summary>Espera con la que el lote reintenta una consulta que RalriRex limitó por frecuencia. Inyectable
    /// para no esperar de verdad en las pruebas.</summary>
    public Func<TimeSpan, CancellationToken, Task> Esperar { get; init; }

    /// <summary>Ejecuta una consulta para un solo RFC.</summary>
    public async Task<ResultadoConsulta> EjecutarAsync(
        DefinicionConsulta consulta, string rfc, IReadOnlyDictionary<string, string> valores, CancellationToken ct)
    {
        var error = Rfc.Validar(rfc, out var normalizado);
        if (error is not null)
            return ResultadoConsulta.Fallo(rfc, consulta, error, llegoAlSat: false);

        var (query, errorValores) = consulta.ArmarQuery(valores);
        if (errorValores is not null)
            return ResultadoConsulta.Fallo(normalizado, consulta, errorValores, llegoAlSat: false);

        FielLocal? fiel;
        try
        {
            // Only store, I/O and access errors become a per-RFC failure. Any other exception
            // propagates and ends a batch.
            fiel = LocalFielStore.Resolver(normalizado, null, null, null, null, _env);
        }
        catch (Exception ex) when (ex is FielLocalException or IOException or UnauthorizedAccessException)
        {
            return ResultadoConsulta.Fallo(normalizado, consulta, ex.Message, llegoAlSat: false);
        }

        if (fiel is null)
        {
            // Inspeccionar is called only to explain the absence. When it gives no reason, a
            // generic one is used.
            var motivo = LocalFielStore.Inspeccionar(normalizado, _env, null).MotivoNoLista(normalizado)
                ?? "no se encontraron sus archivos";
            return ResultadoConsulta.Fallo(
                normalizado, consulta,
                $"No hay e.firma de {normalizado} en este equipo ({motivo}). Agrégala en la pestaña Configuración.",
                llegoAlSat: false);
        }

        // The e.firma is checked locally first, so an expired, mismatched or otherwise rejected
        // one is never encrypted or sent.
        var verificacion = VerificadorEfirmaLocal.Verificar(fiel, normalizado, _tiempo);
        if (!verificacion.Correcta)
        {
            return ResultadoConsulta.Fallo(
                normalizado, consulta,
                "No se envió al SAT: " + verificacion.Mensaje + " Corrígela en la pestaña Configuración.",
                llegoAlSat: false);
        }

        RespuestaApi respuesta;
        try
        {
            respuesta = await EnviarAsync(consulta, query, normalizado, fiel, ct).ConfigureAwait(false);
            // A key rejection clears the cached key so the second send fetches a fresh one. The
            // retry happens only once; a second rejection is returned like any other failure.
            if (respuesta.RechazoPorLlaveDeCifrado)
            {
                _llave.Invalidar();
                respuesta = await EnviarAsync(consulta, query, normalizado, fiel, ct).ConfigureAwait(false);
            }
        }
        catch (RalriRexApiException ex)
        {
            return ResultadoConsulta.Fallo(normalizado, consulta, ex.Message, llegoAlSat: false);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // The bad key is dropped from the cache so the next query asks for a new one instead
            // of failing again with the same key.
            _llave.Invalidar();
            return ResultadoConsulta.Fallo(
                normalizado, consulta,
                "La llave pública de cifrado que entregó RalriRex no es válida, así que la e.firma no se envió. Intenta de nuevo.",
                llegoAlSat: false);
        }

        if (!respuesta.Exito)
            return DeFalla(normalizado, consulta, respuesta.Falla!);

        // Results go into one subfolder per normalized RFC under RALRIREX_OUTPUT_DIR, or under the
        // default directory when that variable is unset.
        var carpeta = Path.Combine(_env("RALRIREX_OUTPUT_DIR") ?? LocalSettings.OutputDirPorDefecto, normalizado);
        try
        {
            var extraccion = Extractores.Extraer(consulta, respuesta, carpeta, normalizado, _tiempo.GetUtcNow());
            return new ResultadoConsulta(normalizado, consulta, true, extraccion.Resumen, extraccion.Archivos, extraccion.Carpeta, null, true, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // This is marked as damaged because the query already reached RalriRex and counts
            // against the account. Repeating it blindly would spend another query.
            return ResultadoConsulta.Fallo(normalizado, consulta,
                $"La consulta se hizo, pero no se pudo guardar el resultado en {carpeta}: {ex.Message} " +
                "Revisa la carpeta de PDF antes de repetirla; ya quedó registrada en tu cuenta.", llegoAlSat: true);
        }
    }

    /// <summary>Repite la consulta para cada RFC. Sigue con los demás aunque uno falle, salvo una falla que
    /// pide detener la tanda.</summary>
    public async Task<IReadOnlyList<ResultadoConsulta>> EjecutarLoteAsync(
        DefinicionConsulta consulta, IReadOnlyList<string> rfcs, IReadOnlyDictionary<string, string> valores,
        IProgress<ResultadoConsulta>? progreso, CancellationToken ct)
    {
        var resultados = new List<ResultadoConsulta>();
        foreach (var rfc in rfcs)
        {
            // Cancellation is checked before each RFC. When it throws, the results gathered so far
            // are not returned.
            ct.ThrowIfCancellationRequested();
            var resultado = await EjecutarAsync(consulta, rfc, valores, ct).ConfigureAwait(false);

            // RalriRex limitó la frecuencia: si la espera que indica no pasa del máximo, se respeta y se
            // reintenta una vez.
            if (resultado.Falla?.Motivo == MotivoFalla.LimiteFrecuencia && resultado.Falla.RetryAfterSegundos is { } segundos
                && TimeSpan.FromSeconds(segundos) <= EsperaMaximaFrecuencia)
            {
                // Math.Max keeps the wait at least one second even if Retry-After is zero. There
                // is only one retry; a second rate limit is kept as the result.
                await Esperar(TimeSpan.FromSeconds(Math.Max(1, segundos)), ct).ConfigureAwait(false);
                resultado = await EjecutarAsync(consulta, rfc, valores, ct).ConfigureAwait(false);
            }

            resultados.Add(resultado);
            progreso?.Report(resultado);
            // The stopping result is added and reported before the break, so the caller still sees
            // why the batch ended.
            if (resultado.DetenerLote)
                break;
        }
        return resultados;
    }

    /// <summary>Obtiene la llave pública de cifrado, cifra la FIEL con ella y la envía.</summary>
    private async Task<RespuestaApi> EnviarAsync(
        DefinicionConsulta consulta, Dictionary<string, string> query, string rfc, FielLocal fiel, CancellationToken ct)
    {
        var llavePublica = await _llave.ObtenerAsync(
            c => _api.ObtenerLlavePublicaCifradoAsync(null, c), ct).ConfigureAwait(false);

        FielCifrada cifrada = RalriRex.Mcp.Core.FielEncryptor.Cifrar(
            llavePublica, fiel.Certificado, fiel.LlavePrivada, fiel.Pfx, fiel.Contrasena);

        return await _api.EnviarFielAsync(consulta.Ruta, query, rfc, cifrada, consulta.Accept, ct).ConfigureAwait(false);
    }

    private static ResultadoConsulta DeFalla(string rfc, DefinicionConsulta consulta, FallaRalriRex falla)
    {
        // Sin resultados no es un error: es un documento que RalriRex no tiene.
        if (falla.StatusCode == 404 && consulta.Respuesta == TipoRespuesta.Archivo)
        {
            return new ResultadoConsulta(
                rfc, consulta, true,
                "Sin resultados: " + falla.Mensaje,
                Array.Empty<string>(),
                null,
                null,
                true,
                false);
        }

        // These failures concern the account or API key, not the RFC, so every remaining RFC would
        // fail the same way. Per-RFC failures let the batch continue.
        var detenerLote = falla.Motivo is MotivoFalla.TokenInvalido or MotivoFalla.ApiKeyInvalida
            or MotivoFalla.PlanSinAcceso or MotivoFalla.CuotaDiaria or MotivoFalla.CuotaMensual
            or MotivoFalla.TerminosPendientes;

        return new ResultadoConsulta(
            rfc, consulta, false,
            ExplicarFalla(falla),
            Array.Empty<string>(),
            null,
            falla,
            falla.StatusCode != 0,
            detenerLote);
    }

    /// <summary>Traduce la falla a un mensaje entendible y conserva el mensaje original al final, para no
    /// tapar lo que RalriRex informó.</summary>
    public static string ExplicarFalla(FallaRalriRex f)
    {
        var AddOn = (FallaRalriRex falla) => falla.AddOnNombre is null
            ? ""
            : $" Puedes ampliarlo con «{falla.AddOnNombre}»" + (falla.AddOnUrl is null ? "" : " (" + falla.AddOnUrl + ")") + ".";
        // The count is shown only when both usage and limit are present, e.g. " (30 de 30)".
        var Uso = (FallaRalriRex falla) => falla is { Uso: { } uso, Limite: { } limite } ? $" ({uso} de {limite})" : "";
        var explicacion = f.Motivo switch
        {
            MotivoFalla.SinRespuesta => "No hubo respuesta de RalriRex.",
            MotivoFalla.TokenInvalido or MotivoFalla.ApiKeyInvalida =>
                "RalriRex no aceptó la API key de este equipo. Actualízala en la pestaña Configuración.",
            MotivoFalla.ContrasenaIncorrecta => "El SAT rechazó la contraseña de la e.firma.",
            MotivoFalla.CertificadoVencido => "El certificado de la e.firma está vencido.",
            MotivoFalla.CertificadoDeOtroRfc => "La e.firma es de otro RFC.",
            MotivoFalla.NoEsEfirma => "Ese certificado es un sello digital (CSD), no una e.firma.",
            MotivoFalla.CertificadoInvalido or MotivoFalla.EfirmaIncompleta => "La e.firma no es válida o está incompleta.",
            MotivoFalla.PlanSinAcceso => "Tu plan no incluye esta consulta." + AddOn(f),
            MotivoFalla.CuotaDiaria =>
                "Se alcanzó el límite diario de esta consulta" + Uso(f) + ". Se reinicia a las 18:00 (hora del centro)." + AddOn(f),
            MotivoFalla.CuotaMensual => "Se alcanzó el límite mensual de esta consulta" + Uso(f) + "." + AddOn(f),
            MotivoFalla.LimiteRfcs => "Tu plan ya tiene todos los RFC que permite; este RFC es nuevo para la cuenta.",
            MotivoFalla.TerminosPendientes => "Tienes que aceptar los Términos y Condiciones vigentes"
                + (f.UrlTerminos is null ? "" : " en " + f.UrlTerminos) + ".",
            MotivoFalla.LimiteFrecuencia =>
                "Demasiadas consultas seguidas" + (f.RetryAfterSegundos is { } s ? $"; intenta en {s} s" : "") + ".",
            MotivoFalla.CredencialesPausadas =>
                "RalriRex pausó este RFC tras contraseñas rechazadas por el SAT"
                + (f.PausadoHastaUtc is { } hasta ? $", hasta las {Documento.EnMexico(hasta):HH:mm} (hora del centro)" : "")
                + ", para que el SAT no lo bloquee.",
            MotivoFalla.FallaSat => "El SAT no entregó el documento; suele ser temporal.",
            MotivoFalla.ServicioNoDisponible => "RalriRex no está disponible por el momento.",
            _ => "RalriRex no pudo completar la consulta.",
        };
        // RalriRex's own message is always appended, so the translation never hides the original
        // detail.
        return explicacion + " RalriRex respondió: " + f.Mensaje;
    }
}
