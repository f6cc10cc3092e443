using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Canal de regreso para conectar el MCP local al portal (no se puede llamar "localhost" desde una página web).
/// Empieza a escuchar en un puerto libre de <c>127.0.0.1</c>; el portal, con la sesión abierta en este navegador,
/// nos manda un formulario auto-enviado con la llave recién creada y un <c>state</c> aleatorio — igual que el OAuth/OIDC
/// para apps instaladas (un puerto aleatorio por intento, nunca fijo). El <c>state</c> ata la respuesta a
/// ESTE intento; comparar el <c>Origin</c> contra el portal, si lo enviaron, da una capa extra de defensa.
/// </summary>
public sealed class ReceptorLoopback : IDisposable
{
    private const int MaxBytesPeticion = 16384;

    private static readonly TimeSpan TiempoPorConexion = TimeSpan.FromSeconds(10);

    private readonly TcpListener _listener;
    private readonly string? _origenEsperado; // sin "/" al final

    private ReceptorLoopback(TcpListener listener, string state, string? origenEsperado)
    {
        _listener = listener;
        State = state;
        _origenEsperado = origenEsperado;
    }

    public int Puerto => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Valor aleatorio (base64url, sin relleno) que ata la respuesta del portal a este intento en este equipo.</summary>
    public string State { get; }

    /// <summary>Empieza a escuchar en un puerto libre. <paramref name="origenEsperado"/>: "http://localhost:4200" en desarrollo, o null.</summary>
    public static ReceptorLoopback Iniciar(string? origenEsperado)
    {
        // Port 0 lets the OS pick a free port, and binding only to the loopback address keeps the
        // listener off the network. A new port is chosen on every attempt.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // 32 random bytes give 44 base64 characters ending in one '='. After trimming the '=' and
        // swapping '+' and '/', the state is 43 URL-safe characters.
        var state = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return new ReceptorLoopback(listener, state, origenEsperado?.TrimEnd('/'));
    }

    public string UrlConectar(string webUrl) =>
        $"{webUrl.TrimEnd('/')}/conectar-mcp?port={Puerto}&state={Uri.EscapeDataString(State)}";

    public async Task<string> EsperarKeyAsync(CancellationToken ct)
    {
        while (true)
        {
            // Each connection gets its own 10-second budget, linked to the caller's token. A slow
            // or silent client cannot hold up the wait for the next connection.
            using var cliente = await _listener.AcceptTcpClientAsync(ct);
            using var tiempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tiempo.CancelAfter(TiempoPorConexion);

            try
            {
                string? key = await AtenderAsync(cliente.GetStream(), tiempo.Token);
                if (key is not null) return key;
                // Peticiones inválidas o que no nos corresponden: hubo respuesta real; se sigue esperando.
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Conexión caída o silencio a media petición: se descarta y se sigue esperando.
            }
        }
    }

    /// <summary>Lee una petición HTTP, valida y responde. Devuelve la llave recibida, o null si se rechazó y debe seguir escuchándose.</summary>
    private async Task<string?> AtenderAsync(NetworkStream stream, CancellationToken ct)
    {
        // Se lee el cuerpo según el Content-Length.
        var peticion = await LeerPeticionAsync(stream, ct);
        if (peticion is null)
        {
            await ResponderAsync(stream, 400, "Petición inválida.", ct);
            return null;
        }
        var (metodo, ruta, cabeceras, cuerpo) = peticion.Value;

        // The path may carry a query string, but the fields are read only from the form body.
        if (!ruta.Equals("/callback", StringComparison.Ordinal) && !ruta.StartsWith("/callback?", StringComparison.Ordinal))
        {
            await ResponderAsync(stream, 404, "No encontrado.", ct);
            return null;
        }
        if (!metodo.Equals("POST", StringComparison.Ordinal))
        {
            await ResponderAsync(stream, 405, "Usa el botón de la página de RalriRex.", ct);
            return null;
        }
        // This check runs only when an expected origin was configured and the browser sent an
        // Origin header. The opaque "null" origin is let through, and the state check below
        // decides those requests.
        if (_origenEsperado is not null && cabeceras.TryGetValue("origin", out var origen)
            && origen != "null" && !origen.TrimEnd('/').Equals(_origenEsperado, StringComparison.OrdinalIgnoreCase))
        {
            await ResponderAsync(stream, 403, "Esta petición no viene de RalriRex.", ct);
            return null;
        }

        var form = LeerFormulario(cuerpo);
        // FixedTimeEquals takes the same time no matter where the first differing byte is. Inputs
        // of different length simply return false.
        if (!form.TryGetValue("state", out var state)
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(State))
            || !form.TryGetValue("key", out var key) || string.IsNullOrWhiteSpace(key))
        {
            await ResponderAsync(stream, 400,
                "La solicitud no corresponde a esta ventana. Vuelve a pulsar \"Iniciar sesión con RalriRex\".", ct);
            return null;
        }

        // Una llave válida: se responde antes de devolverla al llamador.
        await ResponderAsync(stream, 200, null, ct);
        return key.Trim();
    }

    /// <summary>Lee una petición HTTP completa: la entidad según el Content-Length, con tope de 16 KB.</summary>
    private static async Task<(string Metodo, string Ruta, Dictionary<string, string> Cabeceras, string Cuerpo)?> LeerPeticionAsync(
        NetworkStream stream, CancellationToken ct)
    {
        // One 16 KB buffer holds the headers and the body together. Anything larger is rejected.
        var buffer = new byte[MaxBytesPeticion];
        var leidos = 0;

        int finHeaders;
        // The first reads may already bring part of the body after the blank line. Those bytes
        // stay in the buffer and count toward the body.
        while ((finHeaders = IndiceFinHeaders(buffer, leidos)) < 0)
        {
            if (leidos == buffer.Length) return null; // cabeceras demasiado grandes
            var n = await stream.ReadAsync(buffer.AsMemory(leidos), ct);
            if (n == 0) return null; // conexión cerrada sin cabeceras completas
            leidos += n;
        }

        // The request line must split into exactly three parts, as in "POST /callback HTTP/1.1".
        var lineas = Encoding.ASCII.GetString(buffer, 0, finHeaders).Split("\r\n");
        var partes = lineas[0].Split(' ');
        if (partes.Length != 3) return null;

        var cabeceras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var linea in lineas.Skip(1))
        {
            var sep = linea.IndexOf(':');
            // Lines without a name before ':' are skipped. For a repeated header, the last value
            // wins.
            if (sep > 0) cabeceras[linea[..sep].Trim()] = linea[(sep + 1)..].Trim();
        }

        // A missing or unparseable Content-Length means an empty body.
        var largo = cabeceras.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var n2) ? n2 : 0;
        // For example, if the CRLFCRLF starts at byte 200, the body starts at 204. With a
        // Content-Length of 500, reading stops at byte 704.
        var inicioCuerpo = finHeaders + 4;
        if (largo < 0 || inicioCuerpo + largo > buffer.Length) return null;

        while (leidos < inicioCuerpo + largo)
        {
            // Each read asks only for the bytes still missing from the body, so nothing past the
            // declared length is read.
            var n = await stream.ReadAsync(buffer.AsMemory(leidos, inicioCuerpo + largo - leidos), ct);
            if (n == 0) return null; // el navegador cerró/abortó sin mandar la entidad completa
            leidos += n;
        }

        return (partes[0], partes[1], cabeceras, Encoding.UTF8.GetString(buffer, inicioCuerpo, largo));
    }

    /// <summary>Índice del inicio del CRLFCRLF que cierra las cabeceras, o -1 si aún no llega completo.</summary>
    private static int IndiceFinHeaders(byte[] buffer, int largo)
    {
        for (int i = 0; i + 3 < largo; i++)
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
        return -1;
    }

    public static Dictionary<string, string> LeerFormulario(string cuerpo)
    {
        // '+' is turned into a space before unescaping. That way an encoded "%2B" survives as a
        // literal '+': "a+b%2Bc" becomes "a b+c".
        static string Decodificar(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
        var campos = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var par in cuerpo.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var sep = par.IndexOf('=');
            var nombre = Decodificar(sep < 0 ? par : par[..sep]);
            // A field without '=' gets an empty value. For a repeated field name, the last value
            // wins.
            campos[nombre] = sep < 0 ? "" : Decodificar(par[(sep + 1)..]);
        }
        return campos;
    }

    private static async Task ResponderAsync(NetworkStream stream, int status, string? error, CancellationToken ct)
    {
        var cuerpo = Encoding.UTF8.GetBytes(error is null
            ? Pagina("Listo", "RalriRex quedó conectado en este equipo.", "Ya puedes cerrar esta pestaña y volver a la ventana <strong>Configurar RalriRex</strong>.")
            : Pagina("No se pudo conectar", System.Net.WebUtility.HtmlEncode(error),
                "Vuelve a la ventana <strong>Configurar RalriRex</strong> e inténtalo de nuevo."));

        // Only 200, 400, 403, 404 and 405 are passed in, so the default case stands for 405.
        var razon = status switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", _ => "Method Not Allowed" };
        var cabeceras = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {razon}\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {cuerpo.Length}\r\n" +
            "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");

        await stream.WriteAsync(cabeceras, ct);
        await stream.WriteAsync(cuerpo, ct);
        await stream.FlushAsync(ct);
    }

    private static string Pagina(string titulo, string mensaje, string siguiente) =>
        "<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>RalriRex</title>" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        "<style>body{font-family:Segoe UI,Arial,sans-serif;background:#f4f8fc;color:#1d2b3a;display:flex;align-items:center;justify-content:center;min-height:100vh;margin:0}" +
        "main{background:#fff;padding:32px 40px;border-radius:12px;box-shadow:0 4px 24px rgba(0,0,0,.08);max-width:440px;text-align:center}" +
        "h1{color:#13a0ff;font-size:1.4rem}</style></head><body><main>" +
        $"<h1>{titulo}</h1><p>{mensaje}</p><p>{siguiente}</p></main></body></html>";

    /// <summary>
    /// Once the listener is stopped, a pending accept in EsperarKeyAsync ends with an exception.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
