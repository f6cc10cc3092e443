using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace RalriRex.Mcp.Core
{
    /// <summary>
    /// Recuerda el requestId de la última sesión del SAT por clave, durante
    /// <see cref="Vigencia"/>, y lo manda en las siguientes peticiones.
    ///
    /// Las peticiones de una misma clave se serializan. Cuando RalriRex responde que la
    /// sesión ya no vale, se repite la petición una vez sin sesión.
    /// </summary>
    public sealed class SesionesFacturas
    {
        /// <summary>Tiempo durante el que se reutiliza la sesión guardada: 10 min.</summary>
        public static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(10);

        /// <summary>
        /// When this is null, Ahora reads the system clock. Tests can pass a fixed clock instead.
        /// </summary>
        private TimeProvider tiempo;
        private readonly ILogger registro;
        private readonly ConcurrentDictionary<string, Sesion> sesiones;

        public SesionesFacturas(TimeProvider tiempo = null, ILogger<SesionesFacturas> log = null)
        {
            this.tiempo = tiempo;
            registro = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<SesionesFacturas>.Instance;
            // Keys are compared ordinally, so accounts or tax IDs that differ only in case get
            // separate sessions.
            sesiones = new ConcurrentDictionary<string, Sesion>(StringComparer.Ordinal);
        }



        private DateTimeOffset Ahora => (tiempo ?? TimeProvider.System).GetUtcNow();

        /// <summary>Llave por cuenta y RFC.</summary>
        public static string Clave(string cuenta, string rfc) => cuenta + "|" + rfc;

        /// <summary>Llave por cuenta, RFC y portal.</summary>
        public static string Clave(string cuenta, string rfc, string portal) => $"{cuenta}|{rfc}|{portal}";

        /// <summary>
        /// Envía con la sesión vigente de esta clave, serializa las peticiones de la
        /// misma clave y repite sin sesión si la sesión no sirve.
        /// </summary>
        public async Task<RespuestaApi> EnviarAsync(
            string clave,
            Func<string, CancellationToken, Task<RespuestaApi>> enviar,
            CancellationToken ct)
        {
            Purgar();
            // A new Sesion has a null RequestId and a default ExpiraUtc, so the first call for a
            // key sends no session.
            var sesion = sesiones.GetOrAdd(clave, _ => new Sesion());

            // Runs one request per key at a time. A cancelled wait throws before try, so a
            // semaphore never taken is not released.
            await sesion.Candado.WaitAsync(ct);
            // Purgar removes an entry only while holding its lock. One removed before this call
            // took the lock is let go, and the call waits on the key's current session instead.
            while (!sesiones.TryGetValue(clave, out var vigente) || vigente != sesion)
            {
                sesion.Candado.Release();
                sesion = sesiones.GetOrAdd(clave, _ => new Sesion());
                await sesion.Candado.WaitAsync(ct);
            }

            try
            {
                // An expired session is sent as null but left stored. That is how the log tells
                // "expired" apart from "none".
                var requestId = sesion.RequestId != null && sesion.ExpiraUtc > Ahora
                    ? sesion.RequestId
                    : null;

                registro.LogInformation("Sesión del SAT de {Clave}: {Estado}",
                    clave,
                    requestId != null ? "se reutiliza" :
                    sesion.RequestId != null ? "vencida, sin sesión guardada" :
                    "sin sesión guardada");

                // 1) Con la sesión vigente, si la hay.
                var respuesta = await enviar(requestId, ct);

                // 2) Si la sesión reutilizada ya no sirve, se repite una vez sin sesión.
                if (requestId != null && SesionNoSirve(respuesta.Falla))
                {
                    registro.LogInformation(
                        "Sesión del SAT de {Clave} ya no sirve ({Status} {Motivo}); se repite una vez con login nuevo",
                        clave, respuesta.Falla.StatusCode, respuesta.Falla.Motivo);
                    // Cleared before the retry, so a rejected id is not reused even if the retry
                    // throws.
                    sesion.RequestId = null;
                    // Retried only once. A second failure is returned as it is.
                    respuesta = await enviar(null, ct);
                }

                if (respuesta.Exito)
                {
                    var requestIdActual = RequestIdDe(respuesta);
                    // A success without an id keeps the previous id and its old expiry.
                    if (!string.IsNullOrEmpty(requestIdActual))
                    {
                        sesion.RequestId = requestIdActual;
                        // Each success with an id restarts the 10-minute window. For example, a
                        // call at 12:00 and another at 12:08 keep the session until 12:18.
                        sesion.ExpiraUtc = Ahora + Vigencia;
                    }
                }
                else
                {
                    // Any failure drops the session, so the next call logs in fresh.
                    sesion.RequestId = null;
                }

                return respuesta;
            }
            finally
            {
                sesion.Candado.Release();
            }
        }

        /// <summary>
        /// True si la falla es un 400 o 404 con motivo FallaSat u Otro.
        /// </summary>
        public static bool SesionNoSirve(FallaRalriRex falla) =>
            falla is { StatusCode: 400 or 404, Motivo: MotivoFalla.FallaSat or MotivoFalla.Otro };

        /// <summary>
        /// Saca el requestId de las propiedades del primer nivel del cuerpo JSON. Si el
        /// cuerpo no lo trae o no es JSON, devuelve el <see cref="RespuestaApi.RequestId"/>
        /// de la respuesta.
        /// </summary>
        public static string RequestIdDe(RespuestaApi respuesta)
        {
            var cuerpo = respuesta.Cuerpo;
            if (cuerpo is { Length: > 0 })
            {
                try
                {
                    var lector = new Utf8JsonReader(cuerpo);
                    if (lector.Read() && lector.TokenType == JsonTokenType.StartObject)
                    {
                        while (lector.Read() && lector.TokenType == JsonTokenType.PropertyName)
                        {
                            var esRequestId = string.Equals(lector.GetString(), "requestId", StringComparison.OrdinalIgnoreCase);
                            lector.Read();
                            // The earlier Read moved to the value. Skip passes over a whole nested
                            // object or array, so only top-level names are checked.
                            if (esRequestId && lector.TokenType == JsonTokenType.String)
                            {
                                var valor = lector.GetString();
                                // A whitespace-only id trims to "", which EnviarAsync treats as no
                                // id.
                                return string.IsNullOrEmpty(valor) ? null : valor.Trim();
                            }

                            lector.Skip();
                        }
                    }
                }
                catch (JsonException)
                {
                    // No es JSON: queda el RequestId de la respuesta.
                }
            }

            // Also reached when the object has no string requestId.
            return respuesta.RequestId;
        }

        /// <summary>
        /// Tira las sesiones vencidas para no crecer de por vida. Sólo toca las que nadie
        /// está usando (su candado se toma sin esperar).
        /// </summary>
        private void Purgar()
        {
            var ahora = Ahora;

            foreach (var (clave, sesion) in sesiones)
            {
                // Taking the lock without waiting means no call holds this key's lock, and none
                // can use the session while it is removed. The expiry is read under the lock.
                if (sesion.Candado.Wait(0))
                {
                    // Removes the entry only if the key still maps to this same instance.
                    if (sesion.ExpiraUtc <= ahora)
                        sesiones.TryRemove(new KeyValuePair<string, Sesion>(clave, sesion));
                    sesion.Candado.Release();
                }
            }
        }

        private sealed class Sesion
        {
            public readonly SemaphoreSlim Candado = new(1, 1);
            public string RequestId;
            public DateTimeOffset ExpiraUtc;
        }
    }
}
