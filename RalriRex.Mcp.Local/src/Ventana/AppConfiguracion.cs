using System.Runtime.InteropServices;
using System.Windows.Forms;
using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local.Ventana;

/// <summary>
/// El "Configurar RalriRex" del MCP local: corre la ventana en un hilo STA propio y devuelve si la persona guardó.
/// </summary>
internal static class AppConfiguracion
{
    [DllImport("kernel32.dll")]
    private static extern bool FreeConsole();

    /// <returns>0 si la persona guardó, 1 si no.</returns>
    public static int Ejecutar(AlmacenConfiguracion almacen, string apiBaseUrl, string webUrl)
    {
        FreeConsole(); // esta ventana es gráfica: fuera de la consola heredada

        var codigo = 1;
        // WinForms needs an STA thread, and the calling thread is not guaranteed to be one.
        var hilo = new Thread(() =>
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread go to the handler below and show a message
            // instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
                MessageBox.Show("Ocurrió un error inesperado en RalriRex:\n\n" + e.Exception.Message
                    + "\n\nSi se repite, repórtalo a RalriRex con este texto.", "RalriRex",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);

            using var ventana = new FormRalriRex(almacen, apiBaseUrl, webUrl);
            Application.Run(ventana);
            codigo = ventana.Guardado ? 0 : 1;
        });
        hilo.SetApartmentState(ApartmentState.STA); // WinForms lo exige
        hilo.Start();
        // Join blocks until the window closes. The code is read only after the thread has set it,
        // and it stays 1 if Run never returns normally.
        hilo.Join();
        return codigo;
    }
}
