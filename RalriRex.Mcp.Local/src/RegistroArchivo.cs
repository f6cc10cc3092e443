using System.Runtime;
using System.Text;
using Microsoft.Extensions.Logging;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Registro a archivo del MCP local, debajo de <c>%LOCALAPPDATA%</c>: uno por día (<c>ralrirex-mcp-aaaa-MM-dd.log</c>),
/// conservando <see cref="DiasConservacion"/>. El archivo nunca se queda abierto entre una línea y la siguiente.
/// </summary>
public sealed class RegistroArchivo : ILoggerProvider
{
    /// <summary>Días que se conservan.</summary>
    public const int DiasConservacion = 14;

    /// <summary>Carpeta por defecto: debajo de <see cref="AmbienteCompilado.CarpetaConfiguracion"/>.</summary>
    public static string CarpetaPorDefecto { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AmbienteCompilado.CarpetaConfiguracion, "logs");

    private static readonly UTF8Encoding SinBom = new(false); // un BOM a mitad del archivo no es texto: es basura

    private readonly string _carpeta;
    private readonly TimeProvider _tiempo;
    private readonly Lock _candado = new();

    public RegistroArchivo(string carpeta, TimeProvider? tiempo = null)
    {
        _carpeta = carpeta;
        _tiempo = tiempo ?? TimeProvider.System;
        Purgar(); // una vez al arrancar el proceso: no añade nada a la ruta caliente del registro
    }

    /// <summary>La ruta del archivo de hoy.</summary>
    public string ArchivoDeHoy =>
        Path.Combine(_carpeta, $"ralrirex-mcp-{_tiempo.GetLocalNow():yyyy-MM-dd}.log");

    public ILogger CreateLogger(string categoryName) => new Registro(this, categoryName);

    /// <summary>
    /// Nothing to release, because the file is opened and closed on every write.
    /// </summary>
    public void Dispose()
    {
    }

    internal void Escribir(LogLevel nivel, string categoria, string mensaje, Exception? ex)
    {
        var linea = new StringBuilder();
        linea.Append(_tiempo.GetLocalNow().ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append(' ')
            .Append(Nivel(nivel)).Append(' ')
            .Append(categoria.StartsWith("RalriRex.Mcp.", StringComparison.Ordinal)
                ? categoria["RalriRex.Mcp.".Length..] : categoria)
            .Append(": ").Append(mensaje.ReplaceLineEndings(" "));
        // Only the exception's type and message are written, never its stack trace.
        if (ex is not null) linea.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message.ReplaceLineEndings(" "));
        linea.AppendLine();

        try
        {
            // The lock keeps lines from different threads of this process from interleaving.
            lock (_candado)
            {
                // The folder is recreated on every write in case it was deleted while the process
                // runs.
                Directory.CreateDirectory(_carpeta);
                // The file name is worked out on each write, so a process running past local
                // midnight moves on to the new day's file.
                File.AppendAllText(ArchivoDeHoy, linea.ToString(), SinBom);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Sin disco no se puede registrar y no pasa nada aquí tampoco: un problema de diagnóstico
            // NUNCA tumba el trabajo real del MCP — se sigue igual, sin el registro.
        }
    }

    private void Purgar()
    {
        try
        {
            if (!Directory.Exists(_carpeta)) return;
            // Age comes from the last-write time, not the date in the name. If now is the 15th at
            // 00:00 UTC, files last written before the 1st are deleted.
            var limite = _tiempo.GetUtcNow().UtcDateTime.AddDays(-DiasConservacion);
            foreach (var archivo in Directory.GetFiles(_carpeta, "ralrirex-mcp-*.log"))
                if (File.GetLastWriteTimeUtc(archivo) < limite) File.Delete(archivo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // De limpieza: si no se pudo borrar hoy, se borra en el siguiente arranque.
        }
    }

    private static string Nivel(LogLevel nivel) => nivel switch
    {
        LogLevel.Trace => "TRC", LogLevel.Debug => "DBG", LogLevel.Information => "INF",
        LogLevel.Warning => "WRN", LogLevel.Error => "ERR", LogLevel.Critical => "CRT", _ => "???",
    };

    private sealed class Registro(RegistroArchivo destino, string categoria) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug entries are never written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) destino.Escribir(logLevel, categoria, formatter(state, exception), exception);
        }
    }
}
