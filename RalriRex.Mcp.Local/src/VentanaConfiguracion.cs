/*
 * Shows the configuration window by starting this same executable again with --configurar,
 * tracking the child in _abierta. Abrir first checks for Windows and builds the command, then,
 * under the lock, refuses to start another child while the last one is known to be running.
 * Otherwise it disposes the old Process and starts a new one. Start failures return NoDisponible.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RalriRex.Mcp.Local;

/// <summary>
/// Abre la ventana "Configurar RalriRex" reejecutando este mismo binario con <c>--configurar</c>; si ya hay una abierta,
/// no abre otra.
/// </summary>
public sealed class VentanaConfiguracion : IVentanaConfiguracion
{
    private readonly Lock _candado = new();
    /// <summary>
    /// Last child started; it stays here after exiting until the next Abrir replaces it.
    /// </summary>
    private Process? _abierta;

    public ResultadoVentana Abrir()
    {
        ProcessStartInfo? comando;
        if (!OperatingSystem.IsWindows() || ((comando = ComandoConfigurar()) is null))
        {
            return ResultadoVentana.NoDisponible;
        }

        using (_candado.EnterScope())
        {
            // Only a child confirmed still running blocks a new one; an exited or unreadable one
            // lets Abrir continue.
            if (_abierta is not null && !TerminoONoSeSabe(_abierta))
            {
                return ResultadoVentana.YaAbierta;
            }

            try
            {
                // The previous process has ended here, so its handle and readers are released.
                _abierta?.Dispose();
                _abierta = Process.Start(comando);
                // Process.Start may return null; _abierta then stays null, so the next call starts
                // over.
                if (_abierta is null)
                {
                    return ResultadoVentana.NoDisponible;
                }
                // Draining both redirected pipes keeps the child from blocking when it writes more
                // than a pipe buffer holds.
                if (comando.RedirectStandardInput) // se le cierra la entrada y se drenan su salida y sus errores
                {
                    _abierta.StandardInput.Close();
                    _abierta.BeginOutputReadLine();
                    _abierta.BeginErrorReadLine();
                }
                return ResultadoVentana.Abierta;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
            {
                return ResultadoVentana.NoDisponible;
            }
        }
    }

    private static ProcessStartInfo? ComandoConfigurar()
    {
        var ruta = Environment.ProcessPath;
        if (ruta is null)
        {
            return null;
        }

        var comando = new ProcessStartInfo
        {
            FileName = ruta,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        // Under the dotnet host, ProcessPath is dotnet itself, so the quoted assembly path goes
        // before --configurar.
        if (Path.GetFileNameWithoutExtension(ruta).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var dll = typeof(VentanaConfiguracion).Assembly.Location;
            if (string.IsNullOrEmpty(dll))
            {
                return null;
            }
            comando.Arguments = "\"" + dll + "\" --configurar";
        }
        else
        {
            comando.Arguments = "--configurar";
        }

        return comando;
    }

    private static bool TerminoONoSeSabe(Process proceso)
    {
        try
        {
            return proceso.HasExited;
        }
        catch (InvalidOperationException)
        {
            // HasExited throws this when no process is associated; treating it as ended allows a
            // fresh start.
            return true;
        }
    }
}
