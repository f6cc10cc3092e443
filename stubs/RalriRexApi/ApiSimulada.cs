// Stand-in for the RalriRex API, the maker's server, which cannot be had here. It answers the calls that
// ralrirex-mcp makes, from the data in datos.json: API key → token, the e.firma encryption key, the status
// of a registered e.firma, the SAT queries (checking the JWE-encrypted e.firma for real) and the 69-B list.
// Settings: ClavesApi (accepted API keys, comma-separated), Datos (path of the data file), MinutosToken,
// MinutosSesionSat; as --Name=value or environment variables.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jose;

namespace RalriRex.Api.Simulada;

public sealed record Datos(List<Contribuyente> Contribuyentes, List<Factura> Facturas, JsonArray Efos);

/// <param name="Efirma">Quién guarda su e.firma en RalriRex (<c>RalriRexManaged</c> u otro proveedor), o null.</param>
public sealed record Contribuyente(
    string Rfc, string Nombre, bool EnCuenta, string? Efirma, DateTimeOffset? EfirmaActualizada,
    List<Declaracion>? Declaraciones, JsonObject? InformacionFiscal, JsonArray? Comunicados, JsonArray? Notificaciones);

public sealed record Declaracion(bool Anual, int Ejercicio, int Mes, string Concepto, string Tipo);

public sealed record Factura(
    string Uuid, string RfcEmisor, string RazonSocialEmisor, string RfcReceptor, string RazonSocialReceptor,
    string FechaEmision, decimal Total, string EfectoDelComprobante, string EstadoDeComprobante);

public sealed record SolicitudToken(string? Token);

public static class ApiSimulada
{
    private static readonly string[] Portales =
        ["csffiel", "ocfiel", "decfiel", "decanualfiel", "facfiel", "informacionfiscalfiel", "comunicadosfiel", "notificacionesfiel"];

    public static WebApplication Crear(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var config = app.Configuration;
        var claves = (config["ClavesApi"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(config["Datos"] ?? Path.Combine(AppContext.BaseDirectory, "datos.json")),
            JsonSerializerOptions.Web)!;
        var vidaToken = TimeSpan.FromMinutes(config.GetValue("MinutosToken", 60.0));
        var vidaSesion = TimeSpan.FromMinutes(config.GetValue("MinutosSesionSat", 15.0));
        var secreto = RandomNumberGenerator.GetBytes(32);
        var rsa = RSA.Create(2048);
        var sesiones = new ConcurrentDictionary<string, (string Rfc, string Portal, DateTimeOffset Expira)>();

        Contribuyente? Buscar(string rfc) => datos.Contribuyentes.FirstOrDefault(c => c.Rfc.Equals(rfc, StringComparison.OrdinalIgnoreCase));

        app.MapPost("api/Auth/token-json", (SolicitudToken solicitud) =>
            solicitud.Token is { } clave && claves.Contains(clave)
                ? Results.Json(new { tokens = new { access = new { value = JWT.Encode(
                    new Dictionary<string, object> { ["sub"] = "cuenta", ["exp"] = DateTimeOffset.UtcNow.Add(vidaToken).ToUnixTimeSeconds() },
                    secreto, JwsAlgorithm.HS256) } } })
                : Results.Text("Invalid key", statusCode: 401));

        // Everything else needs a token this stand-in issued and that has not expired.
        app.Use(async (ctx, siguiente) =>
        {
            var autorizacion = ctx.Request.Headers.Authorization.ToString();
            if (ctx.Request.Path.StartsWithSegments("/api/Auth") ||
                autorizacion.StartsWith("Bearer ", StringComparison.Ordinal) && TokenVigente(autorizacion[7..], secreto))
            {
                await siguiente();
                return;
            }
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = "Bearer";
            await ctx.Response.WriteAsync("Token de acceso inválido o vencido.");
        });

        app.MapGet("api/v1/secretprovider/fiel-encryption-key", () => Results.Json(new { publicKeyPem = rsa.ExportSubjectPublicKeyInfoPem() }));

        app.MapGet("api/v1/secretprovider/signing-key/{rfc}/status", (string rfc) =>
            Buscar(rfc) is { EnCuenta: true } c
                ? Results.Json(new { isRegistered = c.Efirma is not null, providerType = c.Efirma, updatedAt = c.EfirmaActualizada })
                : Results.NotFound());

        app.MapGet("api/v2/Efos/rfc/{rfc}", (string rfc) =>
        {
            var registros = datos.Efos.Where(e => string.Equals((string?)e?["rfc"], rfc, StringComparison.OrdinalIgnoreCase)).ToList();
            return registros.Count == 0
                ? Results.Text("RFC No encontrado", statusCode: 404)
                : Results.Text(new JsonArray([.. registros.Select(r => r!.DeepClone())]).ToJsonString(), "application/json");
        });

        app.MapPost("api/v2/Consultar/{portal}", async (HttpContext ctx, string portal) =>
        {
            if (!Portales.Contains(portal)) return Results.NotFound();
            var rfc = ctx.Request.Headers["Rfc"].ToString().Trim().ToUpperInvariant();
            var contribuyente = Buscar(rfc);
            string nombre;
            if (ctx.Request.Headers["X-Fiel-Encryption"] == "JWE")
            {
                var (error, titular) = VerificarEfirma(await ctx.Request.ReadFormAsync(), rfc, rsa);
                if (error is not null) return Results.Text(error, statusCode: 400);
                nombre = contribuyente?.Nombre ?? titular!;
            }
            else if (contribuyente is { Efirma: "RalriRexManaged" })
                nombre = contribuyente.Nombre;
            else
                return Results.Text($"Se debe enviar la e.firma: el RFC {rfc} no tiene una llave de firma en el vault de RalriRex.", statusCode: 400);

            // The SAT session: a requestId is valid only for the RFC and portal it was issued for, until it expires.
            var q = ctx.Request.Query;
            var requestId = q["requestId"].ToString();
            if (requestId.Length > 0 && !(sesiones.TryGetValue(requestId, out var s) && s.Rfc == rfc && s.Portal == portal && s.Expira > DateTimeOffset.UtcNow))
                return Results.Text($"No se pudo descargar: la sesión del SAT {requestId} no es válida o ya venció.", statusCode: 400);
            if (requestId.Length == 0) requestId = Guid.NewGuid().ToString();
            sesiones[requestId] = (rfc, portal, DateTimeOffset.UtcNow.Add(vidaSesion));
            ctx.Response.Headers["X-RequestId"] = requestId;

            var hoy = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            switch (portal)
            {
                case "csffiel" or "ocfiel":
                    var titulo = portal == "csffiel" ? "Constancia de Situación Fiscal" : "Opinión del cumplimiento de obligaciones fiscales";
                    return Results.Bytes(Documentos.Pdf([titulo, "RFC: " + rfc, "Nombre: " + nombre, "Emitida el " + hoy]), "application/pdf");

                case "decfiel" or "decanualfiel":
                    var anual = portal == "decanualfiel";
                    int.TryParse(q["ejercicio"], out var ejercicio);
                    int.TryParse(q["mes"], out var mes);
                    var tipoDocumento = q["tipoDocumento"].ToString();
                    var encontradas = (contribuyente?.Declaraciones ?? [])
                        .Where(d => d.Anual == anual && d.Ejercicio == ejercicio && (anual || mes == 0 || d.Mes == mes)
                                    && (tipoDocumento is "declaracion" or "acuse" || !anual && tipoDocumento == "pago"))
                        .ToList();
                    if (encontradas.Count == 0)
                        return Results.Text("No se encontraron declaraciones con los filtros indicados.", statusCode: 404);
                    return Results.Bytes(Documentos.Zip(encontradas.Select((d, i) => (
                        $"{tipoDocumento}_{d.Ejercicio}{(anual ? "" : $"-{d.Mes:00}")}_{i + 1}.pdf",
                        Documentos.Pdf([$"{(anual ? "Declaración anual" : "Declaración provisional")} ({tipoDocumento})", "RFC: " + rfc,
                            "Nombre: " + nombre, $"Ejercicio {d.Ejercicio}{(anual ? "" : $", mes {d.Mes}")}", d.Concepto, "Tipo: " + d.Tipo])))),
                        "application/zip");

                case "facfiel":
                    var emitidas = q["tipo"] == "emitidos";
                    var estatus = q["estatusFactura"].ToString();
                    var facturas = datos.Facturas.Where(f => (emitidas ? f.RfcEmisor : f.RfcReceptor) == rfc
                        && (estatus is "-1" or "" || (estatus == "1") == (f.EstadoDeComprobante == "Vigente")));
                    facturas = q["tipoBusqueda"] == "UUID"
                        ? facturas.Where(f => f.Uuid.Equals(q["UUID"], StringComparison.OrdinalIgnoreCase))
                        : facturas.Where(f => string.CompareOrdinal(f.FechaEmision.Replace('T', ' '), q["fecha_inicial"]) >= 0
                                              && string.CompareOrdinal(f.FechaEmision.Replace('T', ' '), q["fecha_final"]) <= 0);
                    return Results.Json(new
                    {
                        requestId,
                        comprobantes = facturas.Select(f => new
                        {
                            uuid = f.Uuid, rfcEmisor = f.RfcEmisor, razonSocialEmisor = f.RazonSocialEmisor,
                            rfcReceptor = f.RfcReceptor, razonSocialReceptor = f.RazonSocialReceptor, fechaEmision = f.FechaEmision,
                            total = f.Total.ToString("0.00", CultureInfo.InvariantCulture), efectoDelComprobante = f.EfectoDelComprobante,
                            estadoDeComprobante = f.EstadoDeComprobante,
                            content = q["descargaComprobantes"] == "true" ? Convert.ToBase64String(Documentos.Cfdi(f)) : null,
                            pdfContent = q["descargaPdfs"] == "true"
                                ? Convert.ToBase64String(Documentos.Pdf(["CFDI " + f.Uuid, $"Emisor: {f.RfcEmisor} {f.RazonSocialEmisor}",
                                    $"Receptor: {f.RfcReceptor} {f.RazonSocialReceptor}", "Total: " + f.Total.ToString("0.00", CultureInfo.InvariantCulture)]))
                                : null,
                        }),
                    });

                case "informacionfiscalfiel":
                    var informacion = contribuyente?.InformacionFiscal?.DeepClone().AsObject() ?? [];
                    informacion["rfc"] = rfc;
                    informacion["nombre"] = nombre;
                    return Results.Text(informacion.ToJsonString(), "application/json");

                case "comunicadosfiel":
                    return Results.Json(new { rfc, comunicados = contribuyente?.Comunicados ?? [] });

                default:
                    var tipo = q["tipoNotificacion"].ToString();
                    return Results.Json(new
                    {
                        rfc,
                        tipoNotificacion = tipo,
                        notificaciones = (contribuyente?.Notificaciones ?? []).Where(n => (string?)n?["estado"] == tipo),
                    });
            }
        });
        return app;
    }

    private static bool TokenVigente(string token, byte[] secreto)
    {
        try
        {
            using var carga = JsonDocument.Parse(JWT.Decode(token, secreto, JwsAlgorithm.HS256));
            return carga.RootElement.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (Exception ex) when (ex is JoseException or JsonException or KeyNotFoundException or ArgumentException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Descifra la e.firma enviada (JWE con la llave de esta API), la abre con su contraseña y revisa que sea una
    /// e.firma vigente del RFC pedido. Devuelve el error tal como lo da la API, o el nombre del titular.
    /// </summary>
    private static (string? Error, string? Titular) VerificarEfirma(IFormCollection form, string rfc, RSA rsa)
    {
        // Parts sent with a file name arrive as files; the password arrives as a plain field.
        byte[]? Parte(string nombre)
        {
            if (form.Files.GetFile(nombre) is { } archivo)
            {
                using var memoria = new MemoryStream();
                archivo.CopyTo(memoria);
                return memoria.ToArray();
            }
            return form.TryGetValue(nombre, out var valor) ? System.Text.Encoding.UTF8.GetBytes(valor.ToString()) : null;
        }
        byte[]? Descifrar(byte[]? jwe) => jwe is null ? null : JWT.DecodeBytes(System.Text.Encoding.UTF8.GetString(jwe), rsa);

        byte[]? cer = Parte("Certificado"), llave, pfx, contrasena;
        try
        {
            (llave, pfx, contrasena) = (Descifrar(Parte("llavePrivada")), Descifrar(Parte("Pfx")), Descifrar(Parte("Contrasena")));
        }
        catch (Exception ex) when (ex is JoseException or CryptographicException or ArgumentException or FormatException)
        {
            return ("No se pudo desencriptar el contenido JWE de la e.firma con la llave vigente.", null);
        }
        if (contrasena is null || pfx is null && (cer is null || llave is null))
            return ("Se debe enviar el certificado (.cer) con su llave privada (.key), o el .pfx, y la contraseña.", null);

        var clave = System.Text.Encoding.UTF8.GetString(contrasena);
        X509Certificate2 certificado;
        try
        {
            if (pfx is not null)
                certificado = X509CertificateLoader.LoadPkcs12(pfx, clave, X509KeyStorageFlags.EphemeralKeySet);
            else
            {
                certificado = X509CertificateLoader.LoadCertificate(cer);
                using var privada = RSA.Create();
                privada.ImportEncryptedPkcs8PrivateKey(clave.AsSpan(), llave, out _);
                using var publica = certificado.GetRSAPublicKey();
                if (publica is null || !publica.ExportParameters(false).Modulus.AsSpan().SequenceEqual(privada.ExportParameters(false).Modulus))
                    return ("Certificado inválido: la llave privada no es la de este certificado.", null);
            }
        }
        catch (CryptographicException)
        {
            return ("Certificado no pudo ser cargado: Invalid password o archivo dañado.", null);
        }

        using (certificado)
        {
            var sujeto = certificado.SubjectName.EnumerateRelativeDistinguishedNames()
                .Select(r => (Oid: r.GetSingleElementType().Value, Valor: r.GetSingleElementValue() ?? "")).ToList();
            // A CSD (the seal for invoicing) names a branch in OU; an e.firma does not.
            if (sujeto.Any(p => p.Oid == "2.5.4.11"))
                return ("El certificado enviado es un CSD (sello digital), no una e.firma.", null);
            var rfcCertificado = sujeto.FirstOrDefault(p => p.Oid == "2.5.4.45").Valor?.Split('/')[0].Trim();
            if (!string.Equals(rfcCertificado, rfc, StringComparison.OrdinalIgnoreCase))
                return ($"Certificado inválido: el certificado no corresponde a RFC {rfc}.", null);
            var ahora = DateTime.UtcNow;
            if (ahora > certificado.NotAfter.ToUniversalTime())
                return ($"Certificado inválido: el certificado expiró el {certificado.NotAfter.ToUniversalTime():yyyy-MM-dd}.", null);
            if (ahora < certificado.NotBefore.ToUniversalTime())
                return ($"Certificado inválido: Valido desde {certificado.NotBefore.ToUniversalTime():yyyy-MM-dd}.", null);
            return (null, certificado.GetNameInfo(X509NameType.SimpleName, false));
        }
    }
}
