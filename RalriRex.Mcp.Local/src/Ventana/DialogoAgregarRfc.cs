/*
 * A modal WinForms dialog that collects an RFC, the paths of its e.firma files (a .cer with its
 * .key, or a .pfx) and the password. When an RFC is given, the RFC box is locked and the path
 * boxes are prefilled from that RFC's folder without counting as a change. Both pickers pass their
 * findings to Poner, which overwrites all three path boxes, sets ArchivosCambiados and fills an
 * empty RFC from the certificate. Aceptar checks the input, and only when every check passes does
 * it set Resultado and DialogResult.OK, which closes the dialog; Cancel or Esc leaves Resultado
 * null.
 */
using RalriRex.Mcp.Core;

namespace RalriRex.Mcp.Local.Ventana;

/// <summary>Lo que el usuario eligió en <see cref="DialogoAgregarRfc"/>: rutas del .cer y .key, o del .pfx, y la contraseña.</summary>
internal sealed record AltaRfc(string Rfc, string? Certificado, string? Llave, string? Pfx, string Contrasena);

/// <summary>
/// Pide el RFC, los archivos de su e.firma y la contraseña. Con un RFC dado edita ese RFC: parte de los
/// archivos de su carpeta y solo los cambia si se eligen otros.
/// </summary>
internal sealed class DialogoAgregarRfc : Form
{
    /// <summary>
    /// Whatever is typed or pasted is shown in upper case, so the RFC reaches Rfc.Validar in
    /// capitals.
    /// </summary>
    private readonly TextBox _txtRfc = new() { Width = 160, CharacterCasing = CharacterCasing.Upper };
    /// <summary>
    /// The three path boxes are read-only, so only Poner can fill them, always from a picker or the
    /// RFC's folder.
    /// </summary>
    private readonly TextBox _txtCer = new() { ReadOnly = true, Width = 420 };
    private readonly TextBox _txtKey = new() { ReadOnly = true, Width = 420 };
    private readonly TextBox _txtPfx = new() { ReadOnly = true, Width = 420 };
    private readonly TextBox _txtContrasena = new() { UseSystemPasswordChar = true, Width = 240 };
    /// <summary>
    /// Holds the validation messages; Aceptar turns it red when a check fails.
    /// </summary>
    private readonly Label _lblError = FormRalriRex.Nota();

    public DialogoAgregarRfc(string? rfc, string? carpeta)
    {
        Text = rfc is null ? "Agregar RFC" : "Editar " + rfc;
        Font = SystemFonts.MessageBoxFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Padding = new Padding(12);

        _txtRfc.Text = rfc ?? "";
        // When editing, the RFC names the existing folder, so it cannot be changed here.
        _txtRfc.ReadOnly = rfc is not null;
        // Editing starts from the files already in the RFC folder.
        if (carpeta is not null && Directory.Exists(carpeta)) Poner(CarpetaEfirmas.Detectar(carpeta), cambiados: false);

        var buscar = FormRalriRex.Boton("Buscar en una carpeta…");
        buscar.Click += (_, _) => BuscarEnCarpeta();
        var elegir = FormRalriRex.Boton("Elegir archivos…");
        elegir.Click += (_, _) => ElegirArchivos();
        var aceptar = FormRalriRex.Boton("Aceptar");
        aceptar.Click += (_, _) => Aceptar();
        var cancelar = FormRalriRex.Boton("Cancelar");
        cancelar.DialogResult = DialogResult.Cancel;
        AcceptButton = aceptar;
        CancelButton = cancelar;

        var tabla = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        void Fila(string etiqueta, Control control)
        {
            tabla.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Anchor = AnchorStyles.Left });
            tabla.Controls.Add(control);
        }
        Fila("RFC", _txtRfc);
        Fila("", FormRalriRex.Fila(buscar, elegir));
        Fila("Certificado (.cer)", _txtCer);
        Fila("Llave privada (.key)", _txtKey);
        Fila("o .pfx", _txtPfx);
        Fila("Contraseña", _txtContrasena);
        Fila("", _lblError);
        Fila("", FormRalriRex.Fila(aceptar, cancelar));
        Controls.Add(tabla);
    }

    /// <summary>Lo elegido, tras <see cref="DialogResult.OK"/>.</summary>
    public AltaRfc? Resultado { get; private set; }

    /// <summary>Si se eligieron archivos distintos de los que ya tenía la carpeta del RFC.</summary>
    public bool ArchivosCambiados { get; private set; }

    private void BuscarEnCarpeta()
    {
        using var dialogo = new FolderBrowserDialog { Description = "Carpeta con la e.firma (.cer y .key, o .pfx)", UseDescriptionForTitle = true };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        var encontrados = CarpetaEfirmas.Detectar(dialogo.SelectedPath);
        // Detectar found nothing, so the current paths are kept rather than blanked.
        if (encontrados is (null, null, null))
        {
            _lblError.Text = "En esa carpeta no hay un .cer con su .key ni un .pfx.";
            return;
        }
        Poner(encontrados, cambiados: true);
    }

    private void ElegirArchivos()
    {
        using var dialogo = new OpenFileDialog { Multiselect = true, Filter = "e.firma (*.cer;*.key;*.pfx)|*.cer;*.key;*.pfx" };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        // Takes the first selected file with each extension, ignoring case. For example, picking
        // a.CER and b.key gives (a.CER, b.key, null), and picking only a .pfx empties the .cer and
        // .key boxes.
        string? De(string extension) => dialogo.FileNames.FirstOrDefault(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
        Poner((De(".cer"), De(".key"), De(".pfx")), cambiados: true);
    }

    /// <summary>
    /// All three boxes are overwritten, so an empty slot in the tuple clears its box.
    /// </summary>
    private void Poner((string? Cer, string? Key, string? Pfx) archivos, bool cambiados)
    {
        _txtCer.Text = archivos.Cer ?? "";
        _txtKey.Text = archivos.Key ?? "";
        _txtPfx.Text = archivos.Pfx ?? "";
        // OR-assignment keeps the flag true once any picker has been used, even if the prefilled
        // files are chosen again.
        ArchivosCambiados |= cambiados;
        // The RFC is read from the certificate when the user has not typed one.
        if (_txtRfc.Text.Length == 0 && archivos.Cer is not null)
        {
            // If the certificate yields no RFC, or an I/O or access error occurs while reading it,
            // the box stays empty and the user has to type the RFC.
            try { _txtRfc.Text = VerificadorEfirmaLocal.RfcDeCertificado(File.ReadAllBytes(archivos.Cer)) ?? ""; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void Aceptar()
    {
        // An empty box counts as "no file".
        static string? Ruta(TextBox caja) => caja.Text.Length == 0 ? null : caja.Text;
        // The first failing check wins, in this order: the RFC, then the files (a .pfx alone is
        // enough, otherwise both .cer and .key are needed), then a non-empty password.
        var error = Rfc.Validar(_txtRfc.Text, out var rfc)
            ?? (Ruta(_txtPfx) is null && (Ruta(_txtCer) is null || Ruta(_txtKey) is null) ? "Elige el .cer junto con el .key, o un .pfx." : null)
            ?? (_txtContrasena.Text.Length == 0 ? "Escribe la contraseña de la e.firma." : null);
        if (error is not null)
        {
            _lblError.Text = error;
            _lblError.ForeColor = Color.FromArgb(198, 40, 40);
            return;
        }
        // All three paths are passed on as they are, so a .pfx and a .cer/.key pair can arrive
        // together.
        Resultado = new AltaRfc(rfc, Ruta(_txtCer), Ruta(_txtKey), Ruta(_txtPfx), _txtContrasena.Text);
        // Setting DialogResult on a modal form closes it and returns OK to ShowDialog.
        DialogResult = DialogResult.OK;
    }
}
