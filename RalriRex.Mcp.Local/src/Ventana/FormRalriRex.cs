/*
 * Edits a draft copy of the saved settings (`_borrador`), read once from the store in the
 * constructor. Folder choices, RFC entries, the PDF-sharing switch and the API key each replace
 * that draft with a modified copy and set the dirty flag. Most settings reach the store only in
 * `GuardarAsync`, but some actions act at once: e.firma files are copied or recycled immediately,
 * and removing an RFC also deletes its stored password right away. The `Refrescar*` methods
 * repaint the controls from the draft and from environment variables, which take priority over the
 * draft. Plaintext password files are queued and deleted only after a successful save.
 */
using System.Diagnostics;

namespace RalriRex.Mcp.Local.Ventana;

/// <summary>
/// La ventana de configuración de RalriRex: API key por navegador, API key a mano, e.firmas por RFC
/// (listas desde la carpeta global), carpeta de PDF y prueba de conexión.
/// </summary>
internal sealed class FormRalriRex : Form
{
    /// Variables que, si están definidas, tienen prioridad sobre esta ventana. Las leemos para avisar.
    private static readonly string[] VariablesConfigurables =
    [
        "RALRIREX_API_KEY",
        "RALRIREX_FIEL_DIR",
        "RALRIREX_FIEL_PASSWORD",
        "RALRIREX_OUTPUT_DIR",
        "RALRIREX_ENVIAR_PDF_AL_MODELO",
    ];

    /// Donde ofrecemos poner las e.firmas.
    private static readonly string FielDirSugerida = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalriRex", "efirmas");

    /// <summary>
    /// Status colours used throughout: blue for the title and the Save button, green for success,
    /// red for failure and amber for warnings or pending actions.
    /// </summary>
    private static readonly Color Azul = Color.FromArgb(19, 160, 255);
    private static readonly Color Verde = Color.FromArgb(30, 142, 62);
    private static readonly Color Rojo = Color.FromArgb(198, 40, 40);
    private static readonly Color Ambar = Color.FromArgb(178, 106, 0);

    /// <summary>
    /// Store the draft is read from and written to; its `PuedeGuardarSecretos` flag gates both the
    /// account message and saving.
    /// </summary>
    private readonly AlmacenConfiguracion _almacen;
    /// <summary>
    /// Base URL passed to key verification and to the Consultas panel.
    /// </summary>
    private readonly string _apiBaseUrl;
    /// <summary>
    /// When null, browser login is disabled and the key must be pasted by hand.
    /// </summary>
    private readonly string? _webUrl;

    /// <summary>
    /// Working copy of the settings; replaced, never mutated, so a failed action leaves the
    /// previous draft intact.
    /// </summary>
    private ConfiguracionGuardada _borrador;
    /// <summary>
    /// Dirty flag, set by `MarcarCambio` and reset after the initial fill and after a save; read by
    /// `AlCerrar` and, through a callback, by the Consultas panel.
    /// </summary>
    private bool _cambios;
    /// <summary>
    /// Last key the server accepted in this session; `GuardarAsync` skips a second round trip when
    /// the typed key equals it, and it is cleared after saving.
    /// </summary>
    private string? _keyVerificada;
    /// <summary>
    /// Paths of plaintext password files whose content is already in the draft; deleted only once
    /// the draft is stored encrypted.
    /// </summary>
    private readonly List<string> _contrasenasTxtPorBorrar = [];
    /// <summary>
    /// Non-null only while a browser login is pending; its presence turns the login button into a
    /// cancel button.
    /// </summary>
    private CancellationTokenSource? _login;

    private readonly Label _lblCuenta = new() { AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
    private readonly Button _btnLogin = Boton("Iniciar sesión con RalriRex…");
    private readonly Label _lblLogin = Nota("");
    /// <summary>
    /// Holds only a newly typed or received key; the saved key is never loaded here, and the
    /// placeholder text tells the user whether one exists.
    /// </summary>
    private readonly TextBox _txtKey = new()
    {
        UseSystemPasswordChar = true,
        Width = 360,
        PlaceholderText = "Pega aquí tu API key",
    };
    private readonly CheckBox _chkMostrarKey = new() { Text = "Mostrar", AutoSize = true };
    private readonly Button _btnProbar = Boton("Probar conexión");
    private readonly Label _lblProbar = Nota("");

    /// <summary>
    /// Read-only: the folder only changes through the folder dialog or the suggested-folder button,
    /// which also run the checks.
    /// </summary>
    private readonly TextBox _txtFielDir = new() { ReadOnly = true, Width = 380 };
    private readonly TextBox _txtOutputDir = new() { ReadOnly = true, Width = 380 };
    private readonly CheckBox _chkEnviarPdf = new()
    {
        // Sin click nativo: al activar, el cambio pregunta primero y solo entonces
        // cambia la casilla. Por eso AutoCheck = false.
        Text = "Compartir el contenido de los PDF con el asistente de IA (para que lo lea o lo resuma)",
        AutoSize = true,
        AutoCheck = false,
    };
    /// <summary>
    /// Shown only when the environment variable decides the PDF-sharing setting.
    /// </summary>
    private readonly Label _lblEnviarPdfEntorno = Nota("");

    // Una sola carpeta y un solo árbol: cada hijo directo es un RFC con su e.firma, y lo que no es
    // una e.firma se muestra como advertencia. No hay un formulario por cada RFC (no escala a muchos).
    private readonly TreeView _arbol = new()
    {
        Height = 220,
        Dock = DockStyle.Fill,
        HideSelection = false,
        ShowNodeToolTips = true,
    };
    private readonly Button _btnAgregar = Boton("Agregar RFC…");
    private readonly Button _btnEditar = Boton("Editar RFC…");
    private readonly Button _btnVerificar = Boton("Verificar");
    private readonly Button _btnCifrar = Boton("Cifrar contraseña");
    private readonly Button _btnQuitar = Boton("Quitar RFC");
    private readonly Button _btnActualizar = Boton("Actualizar");
    private readonly Label _lblDetalle = Nota("Selecciona un RFC para ver su estado.");
    private readonly Label _lblEntorno = Nota("");
    /// <summary>
    /// For a TabControl, Padding sets the inner spacing of the tab headers.
    /// </summary>
    private readonly TabControl _pestanas = new() { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
    /// <summary>
    /// Lives on a tab that starts detached; `AlternarConsultas` adds and removes it.
    /// </summary>
    private readonly PanelConsultas _consultas;
    private readonly TabPage _pestanaConsultas = new("Consultas") { BackColor = Color.White };

    /// <summary>
    /// Builds the layout, wires every handler, then paints the controls from the draft.
    /// </summary>
    public FormRalriRex(AlmacenConfiguracion almacen, string apiBaseUrl, string? webUrl)
    {
        _almacen = almacen;
        _apiBaseUrl = apiBaseUrl;
        _webUrl = webUrl;
        // With nothing readable in the store, starts from an empty draft with PDF sharing off.
        _borrador = almacen.Leer() ?? new ConfiguracionGuardada(null, null, null, null, null, false);

        Text = AmbienteCompilado.Titulo;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(820, 660);
        Size = new Size(940, 860);
        BackColor = Color.White;
        // TopMost la trae al frente al abrirla para que no se quede sepultada tras otras ventanas;
        // al mostrarse deja de estar siempre encima. Sin CancelButton: se cierra con el botón Cerrar.
        TopMost = true;
        // Drops TopMost once visible so the window behaves normally afterwards, and gives it
        // focus.
        Shown += (_, _) => { TopMost = false; Activate(); };

        // The callback lets the panel read the dirty flag at the moment it needs it, not a copy
        // taken now.
        _consultas = new PanelConsultas(almacen, apiBaseUrl, () => _cambios);
        _pestanaConsultas.Controls.Add(_consultas);

        var pestanaConfig = new TabPage("Configuración") { BackColor = Color.White };
        // Only the Configuración tab is added here; the Consultas tab stays hidden until the
        // shortcut.
        pestanaConfig.Controls.Add(ConstruirContenido());
        _pestanas.TabPages.Add(pestanaConfig);

        // Al mostrar Consultas, refresca la lista de RFC (por si se guardó config nueva en esta sesión).
        _pestanas.SelectedIndexChanged += (_, _) =>
        {
            // Refreshes only when the Consultas tab becomes the selected one.
            if (ReferenceEquals(_pestanas.SelectedTab, _pestanaConsultas)) _consultas.RefrescarRfcs();
        };
        Controls.Add(_pestanas);
        // Ctrl+Mayús+K muestra u oculta la pestaña Consultas.
        KeyPreview = true;
        // KeyPreview routes keys to the form first, so the shortcut works whichever control has
        // focus.
        KeyDown += (_, e) =>
        {
            // Exact KeyData match: the same key with any other modifier combination is ignored.
            // SuppressKeyPress keeps the K from reaching a text box.
            if (e.KeyData == (Keys.Control | Keys.Shift | Keys.K)) { AlternarConsultas(); e.Handled = e.SuppressKeyPress = true; }
        };

        // Eventos.
        _chkMostrarKey.CheckedChanged += (_, _) => _txtKey.UseSystemPasswordChar = !_chkMostrarKey.Checked;
        // Any edit makes the previous test result stale, so its label is cleared and the form is
        // marked dirty.
        _txtKey.TextChanged += (_, _) => { _lblProbar.Text = ""; MarcarCambio(); };
        _btnProbar.Click += async (_, _) => await ProbarKeyAsync();
        _btnLogin.Click += async (_, _) => await IniciarSesionAsync();
        // Without a web URL the login flow has nowhere to send the browser, so the button is
        // disabled and a note explains manual entry.
        if (_webUrl is null)
        {
            _btnLogin.Enabled = false;
            Mostrar(_lblLogin, "En esta versión de pruebas (stage) pega a mano la API key de tu cuenta de stage.", SystemColors.GrayText);
        }
        _btnAgregar.Click += (_, _) => AgregarRfc();
        _btnEditar.Click += (_, _) => EditarSeleccionado();
        _arbol.NodeMouseDoubleClick += (_, e) =>
        {
            // Only entries whose folder name parsed as an RFC open the editor. The node is
            // selected first because `EditarSeleccionado` reads the selection.
            if (e.Node?.Tag is EntradaEfirma entrada && entrada.Rfc is not null)
            {
                _arbol.SelectedNode = e.Node;
                EditarSeleccionado();
            }
        };
        _btnVerificar.Click += (_, _) => VerificarSeleccionado();
        _btnCifrar.Click += (_, _) => CifrarContrasenaTxt();
        _btnQuitar.Click += (_, _) => QuitarSeleccionado();
        _btnActualizar.Click += (_, _) => RefrescarArbol();
        // Click, not CheckedChanged, because AutoCheck is off and `AlternarEnviarPdf` flips the
        // box itself after confirming.
        _chkEnviarPdf.Click += (_, _) => AlternarEnviarPdf();
        _arbol.AfterSelect += (_, _) => MostrarDetalle();
        FormClosing += AlCerrar;

        // Fills every control from the draft and builds the tree.
        RefrescarTodo();
        // Reset after filling, so opening and closing the window without edits does not prompt to
        // save.
        _cambios = false; // el relleno inicial no es un cambio del usuario

        // Si la configuración no se pudo leer, avísalo sin guardar todavía encima.
        if (almacen.Problema is { } problema)
            _lblCuenta.Text = "⚠ " + problema + ".";
    }

    /// <summary>Si el usuario guardó la configuración en esta sesión (el llamador avisa al asistente).</summary>
    public bool Guardado { get; private set; }

    /// <summary>Muestra u oculta la pestaña Consultas (atajo: Ctrl+Mayús+K).</summary>
    private void AlternarConsultas()
    {
        // Removing hides the tab. Adding also selects it and reloads its RFC list so it reflects
        // the current state.
        if (_pestanas.TabPages.Contains(_pestanaConsultas)) _pestanas.TabPages.Remove(_pestanaConsultas);
        else { _pestanas.TabPages.Add(_pestanaConsultas); _pestanas.SelectedTab = _pestanaConsultas; _consultas.RefrescarRfcs(); }
    }

    // --- Layout de secciones. --------------------------------------------------------------------

    /// <summary>El contenido de la pestaña Configuración.</summary>
    private Control ConstruirContenido()
    {
        // One full-width column. Sections stack top to bottom in the order they are added.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(16),
        };
        // El panel entero se desplaza: la ventana puede quedar más chica que su contenido, y encoger el
        // árbol de RFC no vale la pena si de todos modos no cabe.
        panel.AutoScroll = true;
        // The single column takes the full width, so sections stretch with the window.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        panel.Controls.Add(new Label
        {
            Text = AmbienteCompilado.EsStage ? "Configurar RalriRex (stage)" : "Configurar RalriRex",
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 16, FontStyle.Bold),
            ForeColor = Azul,
        });
        panel.Controls.Add(Nota("Conecta el asistente (Claude) con tu cuenta de RalriRex y con las e.firmas de este equipo. Lo que guardes aquí queda cifrado para tu usuario de Windows y nunca pasa por el chat."));

        // Sections are numbered 1 to 3 in their titles, so this order matches the labels.
        panel.Controls.Add(SeccionCuenta());
        panel.Controls.Add(SeccionCarpetas());
        panel.Controls.Add(SeccionEfirmas());

        // The environment warning sits just above the buttons and is empty when no variable is
        // set.
        _lblEntorno.ForeColor = Ambar;
        panel.Controls.Add(_lblEntorno);

        // Save is highlighted in blue with a flat style. Its handler discards the boolean result
        // of `GuardarAsync`.
        var guardar = Boton("Guardar");
        guardar.BackColor = Azul;
        guardar.ForeColor = Color.White;
        guardar.FlatStyle = FlatStyle.Flat;
        guardar.Click += async (_, _) => await GuardarAsync();
        var cerrar = Boton("Cerrar");
        cerrar.Click += (_, _) => Close();
        // Sin AcceptButton: Enter no guarda ni cierra.
        AcceptButton = null;
        // Los botones van alineados a la derecha.
        var botones = Fila(guardar, cerrar);
        // Anchoring right pushes the button row to the right edge of its cell.
        botones.Anchor = AnchorStyles.Right;
        panel.Controls.Add(botones);
        return panel;
    }

    /// <summary>
    /// Account section: the stored-key status line, the browser login, and manual key entry with a
    /// connection test.
    /// </summary>
    private GroupBox SeccionCuenta()
    {
        var cuerpo = Tabla();
        cuerpo.Controls.Add(_lblCuenta);
        // The login status label sits next to its button, so progress and errors appear beside it.
        cuerpo.Controls.Add(Fila(_btnLogin, _lblLogin));
        cuerpo.Controls.Add(Nota("Se abre tu navegador: inicias sesión en RalriRex y autorizas este equipo. Ojo: tu cuenta tiene una sola API key y así se genera una nueva; si ya usabas otra (en integraciones o en otra PC), esa deja de funcionar."));
        cuerpo.Controls.Add(Nota("¿Ya tienes tu API key? (se genera en panel.example → API & Consultas)"));
        cuerpo.Controls.Add(Fila(_txtKey, _chkMostrarKey, _btnProbar));
        cuerpo.Controls.Add(_lblProbar);
        return Grupo("1. Tu cuenta de RalriRex", cuerpo);
    }

    /// <summary>
    /// Folder section: e.firma folder, PDF output folder and the PDF-sharing switch with its notes.
    /// </summary>
    private GroupBox SeccionCarpetas()
    {
        var cuerpo = Tabla();
        cuerpo.Controls.Add(Nota("Carpeta de e.firmas: aquí va una subcarpeta por RFC con su .cer y .key (o su .pfx). No tienes que crearlas a mano: usa \"Agregar RFC\" abajo."));
        var elegirFiel = Boton("Elegir…");
        elegirFiel.Click += (_, _) => ElegirCarpeta(fiel: true);
        var sugerirFiel = Boton("Usar la sugerida");
        sugerirFiel.Click += (_, _) => UsarFielDirSugerida();
        var abrirFiel = Boton("Abrir");
        // The lambda reads the draft at click time, so it opens the folder chosen most recently
        // even if not saved.
        abrirFiel.Click += (_, _) => AbrirEnExplorador(_borrador.FielDir);
        cuerpo.Controls.Add(Fila(_txtFielDir, elegirFiel, sugerirFiel, abrirFiel));

        cuerpo.Controls.Add(Nota("Carpeta para los PDF que descargues (si no eliges, " + LocalSettings.OutputDirPorDefecto + ")."));
        var elegirOut = Boton("Elegir…");
        elegirOut.Click += (_, _) => ElegirCarpeta(fiel: false);
        var abrirOut = Boton("Abrir");
        // Falls back to the default output folder. `AbrirEnExplorador` creates it if needed, so
        // this works before any PDF is saved.
        abrirOut.Click += (_, _) => AbrirEnExplorador(_borrador.OutputDir ?? LocalSettings.OutputDirPorDefecto);
        cuerpo.Controls.Add(Fila(_txtOutputDir, elegirOut, abrirOut));

        _chkEnviarPdf.Margin = new Padding(3, 10, 3, 0);
        cuerpo.Controls.Add(_chkEnviarPdf);
        cuerpo.Controls.Add(_lblEnviarPdfEntorno);
        cuerpo.Controls.Add(Nota("Desactivado (recomendado): el PDF solo se guarda en esta carpeta y el asistente recibe la ruta. Activado: el asistente también recibe el documento, con los datos fiscales y personales del contribuyente, y llegan al proveedor de IA que usas."));
        return Grupo("2. Carpetas", cuerpo);
    }

    /// <summary>Pinta la casilla con el valor de la configuración y avisa si una variable de entorno manda.</summary>
    private void RefrescarEnviarPdf()
    {
        // A set, non-empty variable wins: the box is disabled and shows the variable's truth value
        // instead of the draft's.
        var fijado = Entorno.Normalizar(Environment.GetEnvironmentVariable("RALRIREX_ENVIAR_PDF_AL_MODELO"));
        _chkEnviarPdf.Enabled = fijado is null;
        _chkEnviarPdf.Checked = fijado is null
            ? _borrador.EnviarPdfAlModelo
            : LocalSettings.EsVerdadero(fijado);
        // The explanation quotes the variable's current value so the user knows what to change in
        // the server settings.
        _lblEnviarPdfEntorno.Text = fijado is null
            ? ""
            : "Lo controla la variable RALRIREX_ENVIAR_PDF_AL_MODELO de la configuración del servidor MCP " +
              "(vale \"" + fijado + "\"), que gana sobre esta casilla: cámbiala ahí.";
        _lblEnviarPdfEntorno.ForeColor = fijado is null ? SystemColors.GrayText : Ambar;
        // Hidden entirely when the draft controls the setting.
        _lblEnviarPdfEntorno.Visible = fijado is not null;
    }

    /// <summary>Al activar, avisa qué datos llegan al proveedor de IA y pide confirmación.</summary>
    private void AlternarEnviarPdf()
    {
        // When the variable controls the setting, clicks do nothing.
        if (!_chkEnviarPdf.Enabled) return;

        // Confirmation is asked only when turning sharing on. Turning it off goes straight
        // through, and the dialog defaults to No.
        if (!_chkEnviarPdf.Checked)
        {
            var respuesta = MessageBox.Show(this,
                "Con esta opción, cada constancia u opinión que descargues se enviará también al asistente " +
                "de IA, con los datos fiscales y personales del contribuyente (nombre, domicilio, régimen, " +
                "situación fiscal…). Esos datos llegan al proveedor de IA que usas con Claude.\n\n" +
                "Actívala solo si quieres que el asistente lea o resuma los documentos. El PDF se sigue " +
                "guardando en tu carpeta.\n\n¿Activarla?",
                "Compartir PDF con el asistente", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (respuesta != DialogResult.Yes) return;
        }

        // AutoCheck is off, so the box is flipped by hand and the new state is copied into the
        // draft.
        _chkEnviarPdf.Checked = !_chkEnviarPdf.Checked;
        _borrador = _borrador with { EnviarPdfAlModelo = _chkEnviarPdf.Checked };
        MarcarCambio();
    }

    /// <summary>
    /// Two columns: the tree takes the remaining width and the button stack sizes to its content.
    /// </summary>
    private GroupBox SeccionEfirmas()
    {
        var cuerpo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        cuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        cuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var botones = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        foreach (var boton in new[] { _btnAgregar, _btnEditar, _btnVerificar, _btnCifrar, _btnQuitar, _btnActualizar })
        {
            // A common width keeps the stacked buttons aligned regardless of their captions.
            boton.Width = 150;
            botones.Controls.Add(boton);
        }

        // MinimumSize, no Height: así la lista de RFC conserva un tamaño mínimo.
        _arbol.MinimumSize = new Size(420, 220);
        cuerpo.Controls.Add(_arbol, 0, 0);
        cuerpo.Controls.Add(botones, 1, 0);
        // The detail text goes in the second row and spans both columns so long messages are not
        // squeezed beside the buttons.
        cuerpo.Controls.Add(_lblDetalle, 0, 1);
        cuerpo.SetColumnSpan(_lblDetalle, 2);
        return Grupo("3. e.firmas por RFC", cuerpo);
    }

    // --- Datos a la pantalla. --------------------------------------------------------------------

    private void RefrescarTodo()
    {
        // Null folders show a placeholder text. The output folder shows the default path tagged as
        // the default.
        _txtFielDir.Text = _borrador.FielDir ?? "(sin elegir)";
        _txtOutputDir.Text = (_borrador.OutputDir ?? "(predeterminada) " + LocalSettings.OutputDirPorDefecto);
        RefrescarEnviarPdf();
        RefrescarCuenta();
        // The tree is rebuilt last among the draft views. Its `MostrarDetalle` call also resets
        // the enabled state of the RFC buttons.
        RefrescarArbol();
        RefrescarEntorno();
    }

    private void RefrescarCuenta()
    {
        // Without secret storage nothing can be saved, so the red warning replaces the key status.
        // The early return leaves the placeholder as it was.
        if (!_almacen.PuedeGuardarSecretos)
        {
            _lblCuenta.Text = "⚠ Este equipo no puede cifrar la configuración (DPAPI).";
            _lblCuenta.ForeColor = Rojo;
            return;
        }

        // Only whether a key exists is shown, never the key itself.
        if (_borrador.ApiKey is not null)
        {
            _lblCuenta.Text = "✓ Este equipo ya tiene una API key guardada. Solo cámbiala si la regeneraste.";
            _lblCuenta.ForeColor = Verde;
        }
        else
        {
            _lblCuenta.Text = "Falta la API key: inicia sesión con RalriRex o pégala abajo.";
            _lblCuenta.ForeColor = Ambar;
        }
        _txtKey.PlaceholderText = _borrador.ApiKey is null ? "Pega aquí tu API key" : "(guardada; escribe otra solo para cambiarla)";
    }

    private void RefrescarEntorno()
    {
        // A variable counts as set only if its normalized value is non-null.
        var definidas = VariablesConfigurables
            .Where(v => Entorno.Normalizar(Environment.GetEnvironmentVariable(v)) is not null)
            .ToList();
        _lblEntorno.Text = definidas.Count == 0
            ? ""
            : "⚠ En este equipo hay variables de entorno que tienen prioridad sobre lo que guardes aquí: " +
              string.Join(", ", definidas) + ". Quítalas de la configuración del servidor MCP si quieres que " +
              "se use esta ventana.";
    }

    /// <summary>
    /// Los mismos ajustes tal como los leería el proceso DESPUÉS de guardar: entorno gana sobre lo
    /// guardado. Lo usa el árbol para decir qué RFC ya quedarán listas.
    /// </summary>
    private Func<string, string?> EnvBorrador => v =>
        v == "RALRIREX_FIEL_DIR" ? _borrador.FielDir
        : Entorno.Normalizar(Environment.GetEnvironmentVariable(v)) ?? Entorno.Normalizar(_borrador.Valor(v));

    /// <summary>Qué valores vienen de esta ventana y no de una variable de entorno.</summary>
    private Func<string, bool> EsDelBorrador =>
        v => Entorno.Normalizar(Environment.GetEnvironmentVariable(v)) is null
             && Entorno.Normalizar(_borrador.Valor(v)) is not null;

    /// <summary>La carpeta con una subcarpeta por RFC, según el formulario.</summary>
    private void RefrescarArbol()
    {
        // Remembers the selected entry by folder name so the same entry is selected again after
        // the rebuild.
        var anterior = (_arbol.SelectedNode?.Tag as EntradaEfirma)?.Nombre;
        // BeginUpdate/EndUpdate avoid redrawing per node. EndUpdate sits in finally, so it runs
        // after the early returns too.
        _arbol.BeginUpdate();
        _arbol.Nodes.Clear();
        try
        {
            // Message nodes carry no Tag, so `MostrarDetalle` treats them as no selection and
            // disables the RFC actions.
            if (_borrador.FielDir is null)
            {
                _arbol.Nodes.Add("Elige primero la carpeta de e.firmas (sección 2).");
                return;
            }
            if (!Directory.Exists(_borrador.FielDir))
            {
                _arbol.Nodes.Add("⚠ No existe la carpeta " + _borrador.FielDir + ".");
                return;
            }

            // The root node is the folder path; one child per entry goes under it.
            var raiz = _arbol.Nodes.Add(_borrador.FielDir);
            // The draft-aware lookups are passed in, so each entry's readiness reflects what the
            // process will see after saving, including unsaved passwords.
            var entradas = CarpetaEfirmas.Listar(_borrador.FielDir, EnvBorrador, EsDelBorrador);
            if (entradas.Count == 0)
                raiz.Nodes.Add("Todavía no hay ningún RFC. Pulsa \"Agregar RFC…\".");

            foreach (var e in entradas)
            {
                var nodo = raiz.Nodes.Add(TextoNodo(e));
                nodo.Tag = e;
                // Green only for entries known to be ready; anything else, including missing info,
                // is amber.
                nodo.ForeColor = e.Info?.Lista == true ? Verde : Ambar;
                nodo.ToolTipText = e.Carpeta;
                // File children are gray and carry no Tag. A plaintext password file is labelled
                // so it stands out.
                foreach (var archivo in e.Archivos)
                    nodo.Nodes.Add(archivo.Equals("contrasena.txt", StringComparison.OrdinalIgnoreCase)
                        ? archivo + "  (contraseña en texto plano)"
                        : archivo).ForeColor = SystemColors.GrayText;
                // Restores the earlier selection, which in turn fires AfterSelect and repaints the
                // detail.
                if (e.Nombre == anterior) _arbol.SelectedNode = nodo;
            }
            // Expanding everything shows each RFC's files without extra clicks.
            raiz.ExpandAll();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors become a message node; anything else propagates.
            _arbol.Nodes.Add("⚠ No se pudo leer la carpeta: " + ex.Message);
        }
        finally
        {
            _arbol.EndUpdate();
            // Runs after every outcome, so buttons and detail always match the rebuilt tree.
            MostrarDetalle();
        }
    }

    private static string TextoNodo(EntradaEfirma e)
    {
        // Folders whose name is not an RFC are listed but flagged as ignored.
        if (e.Rfc is null) return "⚠ " + e.Nombre + " — el nombre no es un RFC: el asistente no la usa";
        var info = e.Info;
        // A ready entry shows which files it uses and where its password comes from. Otherwise the
        // entry's own reason is shown.
        return info.Lista
            ? $"✓ {e.Rfc} — lista ({info.Archivos}; contraseña: {info.FuenteContrasena})"
            : "⚠ " + e.Rfc + " — " + info.MotivoNoLista(e.Rfc);
    }

    private void MostrarDetalle()
    {
        var e = _arbol.SelectedNode?.Tag as EntradaEfirma;
        // Verify needs an RFC and resolved files; the other buttons have their own conditions.
        _btnVerificar.Enabled = e?.Rfc is not null && e.Info?.Archivos is not null;
        _btnQuitar.Enabled = e?.Rfc is not null;
        _btnEditar.Enabled = e?.Rfc is not null && _borrador.FielDir is not null;
        // Encrypting is offered only while the folder still has a plaintext password file.
        _btnCifrar.Enabled = e?.Rfc is not null && LocalFielStore.ArchivoContrasenaEnClaro(e.Carpeta) is not null;
        // Adding depends only on having an e.firma folder, not on the selection.
        _btnAgregar.Enabled = _borrador.FielDir is not null;
        if (e is null)
        {
            _lblDetalle.Text = "Selecciona un RFC para ver su estado.";
            _lblDetalle.ForeColor = SystemColors.GrayText;
            return;
        }

        // Non-RFC folder: explains that "Agregar RFC" can copy it into a correctly named folder.
        if (e.Rfc is null)
        {
            _lblDetalle.Text = "La carpeta \"" + e.Nombre + "\" no se llama como un RFC, así que el asistente no la " +
                "usa. Si tiene una e.firma, usa \"Agregar RFC…\" y elige esta carpeta en \"Buscar en una carpeta\": " +
                "la copia a una con el nombre correcto.";
            _lblDetalle.ForeColor = Ambar;
            return;
        }

        // The plaintext-password warning is appended to both the ready and the not-ready message.
        var aviso = LocalFielStore.ArchivoContrasenaEnClaro(e.Carpeta) is not null
            ? " Tiene un contrasena.txt con la contraseña en texto plano: pulsa \"Cifrar contraseña\" para " +
              "guardarla cifrada y borrar el archivo."
            : "";
        _lblDetalle.Text = e.Info.Lista
            ? e.Rfc + ": lista para descargar con origen_efirma = archivos. Pulsa \"Verificar\" para probar " +
              "la contraseña sin ir al SAT." + aviso
            : e.Rfc + ": " + e.Info.MotivoNoLista(e.Rfc) + ". Pulsa \"Editar RFC…\" para poner la contraseña o " +
              "reemplazar los archivos." + aviso;
        // Amber flags entries that still need action.
        _lblDetalle.ForeColor = e.Info.Lista ? SystemColors.ControlText : Ambar;
    }

    /// <summary>
    /// Called after every draft-changing action; only the constructor and `GuardarAsync` clear the
    /// flag.
    /// </summary>
    private void MarcarCambio() => _cambios = true;

    // --- Acciones. -------------------------------------------------------------------------------

    private async Task<Verificacion?> ProbarKeyAsync()
    {
        // An empty box falls back to the saved key, so "Probar conexión" can test the stored key.
        // With neither, it asks for one and returns null.
        var key = _txtKey.Text.Trim();
        if (key.Length == 0)
        {
            if (_borrador.ApiKey is null)
            {
                Mostrar(_lblProbar, "Escribe o pega la API key, o usa \"Iniciar sesión con RalriRex\".", Ambar);
                return null;
            }
            key = _borrador.ApiKey;
        }

        // Disabled for the duration of the call; the finally block re-enables it even if
        // verification throws.
        _btnProbar.Enabled = false;
        Mostrar(_lblProbar, "Probando con RalriRex…", SystemColors.GrayText);
        try
        {
            // CancellationToken.None: this method sets no timeout or cancellation of its own.
            var (verificacion, mensaje) = await Configurador.VerificarAsync(_apiBaseUrl, key, CancellationToken.None);
            switch (verificacion)
            {
                case Verificacion.Valida:
                    // Only an accepted key is remembered, which lets `GuardarAsync` skip
                    // re-testing it.
                    _keyVerificada = key;
                    Mostrar(_lblProbar, "✓ Conexión correcta: RalriRex aceptó la API key.", Verde);
                    break;
                case Verificacion.Rechazada:
                    Mostrar(_lblProbar, "✗ RalriRex rechazó esa API key. Revísala o genera otra.", Rojo);
                    break;
                // Any other verdict, such as a network failure, shows the message returned with
                // it.
                default:
                    Mostrar(_lblProbar, "No se pudo verificar (" + mensaje + ").", Ambar);
                    break;
            }
            // The verdict is returned so `GuardarAsync` can decide whether to save.
            return verificacion;
        }
        finally
        {
            _btnProbar.Enabled = true;
        }
    }

    /// <summary>
    /// Browser login: opens the authorization page, waits for a local receiver to get the key, then
    /// fills and tests it like a typed key.
    /// </summary>
    private async Task IniciarSesionAsync()
    {
        if (_webUrl is null) return;
        // A click while a login is pending cancels it instead of starting another. The finally
        // below then resets the button.
        if (_login is not null)
        {
            // El botón pasa a "Cancelar": por si tardaste y cambiaste de opinión.
            await _login.CancelAsync();
            return;
        }

        // The token cancels itself after 15 minutes if no key arrives.
        _login = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        _btnLogin.Text = "Cancelar";
        try
        {
            var origen = new Uri(_webUrl).GetLeftPart(UriPartial.Authority);
            // The receiver is disposed when the method leaves, on success, cancellation or error.
            using var receptor = ReceptorLoopback.Iniciar(origen);

            // UseShellExecute opens the URL in the default browser.
            Process.Start(new ProcessStartInfo(receptor.UrlConectar(_webUrl)) { UseShellExecute = true });
            Mostrar(_lblLogin, "Esperando a que autorices en el navegador…", SystemColors.GrayText);

            var key = await receptor.EsperarKeyAsync(_login.Token);
            // Trae la ventana al frente; aquí solo rellenamos y verificamos, como si la hubieras
            // tecleado. No guardamos todavía: primero la ves y decides.
            Activate();
            // Setting the text fires TextChanged, which clears the old test result and marks the
            // form dirty; nothing is saved yet.
            _txtKey.Text = key;
            Mostrar(_lblLogin, "✓ Recibimos la API key de tu cuenta.", Verde);
            await ProbarKeyAsync();
        }
        catch (OperationCanceledException)
        {
            // Covers both the cancel click and the 15-minute timeout.
            Mostrar(_lblLogin, "Inicio de sesión cancelado.", SystemColors.GrayText);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or UriFormatException)
        {
            // Catches a failed browser launch or a malformed web URL.
            Mostrar(_lblLogin, "No se pudo iniciar sesión: " + ex.Message, Rojo);
        }
        finally
        {
            // Cleared so the next click starts a fresh login instead of cancelling.
            _login.Dispose();
            _login = null;
            _btnLogin.Text = "Iniciar sesión con RalriRex…";
        }
    }

    /// <summary>
    /// One dialog for both folders. The flag picks the title, the starting folder and which draft
    /// field is written.
    /// </summary>
    private void ElegirCarpeta(bool fiel)
    {
        using var dialogo = new FolderBrowserDialog
        {
            Description = fiel ? "Carpeta de e.firmas (una subcarpeta por RFC)" : "Carpeta para los PDF",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            InitialDirectory = (fiel ? _borrador.FielDir : _borrador.OutputDir)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Anything but OK leaves the draft untouched.
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;

        // Cada carpeta con su papel: mezclar PDF y e.firmas es mala idea, y deja rastro fiscal donde no va.
        var eleccion = dialogo.SelectedPath;
        // When choosing the e.firma folder, it is compared with the output folder or its default.
        // When choosing the output folder, it is compared with the e.firma folder, which may be
        // unset.
        var laOtra = fiel ? _borrador.OutputDir ?? LocalSettings.OutputDirPorDefecto : _borrador.FielDir;
        if (laOtra is not null && MismaCarpeta(eleccion, laOtra))
        {
            MessageBox.Show(this,
                "Usa carpetas distintas para las e.firmas y para los PDF: así las constancias no quedan junto " +
                "a tus llaves privadas.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Writes only the chosen field, then repaints everything, since the tree depends on the
        // e.firma folder.
        _borrador = fiel ? _borrador with { FielDir = eleccion } : _borrador with { OutputDir = eleccion };
        MarcarCambio();
        RefrescarTodo();
    }

    private void UsarFielDirSugerida()
    {
        try
        {
            // The folder is created first; if that fails, the draft keeps its previous folder.
            Directory.CreateDirectory(FielDirSugerida);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "No se pudo crear " + FielDirSugerida + ": " + ex.Message, "Configurar RalriRex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _borrador = _borrador with { FielDir = FielDirSugerida };
        MarcarCambio();
        RefrescarTodo();
    }

    /// <summary>
    /// Compares full paths, case-insensitive and ignoring a trailing backslash. For example
    /// `C:\Docs\` and `c:\docs` count as the same folder.
    /// </summary>
    private static bool MismaCarpeta(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    private void AbrirEnExplorador(string? carpeta)
    {
        // An unset folder does nothing.
        if (carpeta is null) return;
        try
        {
            // Creates the folder first so opening it cannot fail just because it does not exist
            // yet.
            Directory.CreateDirectory(carpeta);
            Process.Start(new ProcessStartInfo(carpeta) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, "No se pudo abrir " + carpeta + ": " + ex.Message, "Configurar RalriRex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Da de alta un RFC en la carpeta de e.firmas: pone los archivos en la subcarpeta que lleva su
    /// nombre y deja su contraseña lista para guardarse cifrada.
    /// </summary>
    private void AgregarRfc()
    {
        // Requires an e.firma folder; the button is disabled without one anyway.
        var carpeta = _borrador.FielDir;
        if (carpeta is null) return;

        // Null arguments open the dialog in new-RFC mode.
        using var dialogo = new DialogoAgregarRfc(null, null);
        if (dialogo.ShowDialog(this) != DialogResult.OK || dialogo.Resultado is not { } alta) return;

        try
        {
            var destino = Path.Combine(carpeta, alta.Rfc);
            var reemplazar = false;
            // Only `.cer`, `.key` or `.pfx` files count as an existing e.firma. Other files in the
            // folder do not trigger the replace prompt.
            if (Directory.Exists(destino) &&
                Directory.EnumerateFiles(destino).Any(f =>
                    f.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".key", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)))
            {
                if (MessageBox.Show(this,
                        alta.Rfc + " ya tiene una e.firma en " + destino + ". ¿Reemplazarla con la nueva?",
                        "Configurar RalriRex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                reemplazar = true;
            }

            // The files are copied now, before saving; only the password waits for Save.
            CarpetaEfirmas.Agregar(carpeta, alta.Rfc, alta.Certificado, alta.Llave, alta.Pfx, reemplazar);

            // El contrasena.txt del RFC queda en el disco: se borra DESPUÉS de guardar, con la contraseña
            // ya cifrada.
            var antiguo = LocalFielStore.ArchivoContrasenaEnClaro(destino);
            if (antiguo is not null) _contrasenasTxtPorBorrar.Add(antiguo);

            // The password goes into the draft only; it is encrypted when the store saves the
            // draft.
            _borrador = _borrador.ConPasswordRfc(alta.Rfc, alta.Contrasena);
            MarcarCambio();
            RefrescarArbol();
            Mostrar(_lblDetalle, "✓ " + alta.Rfc + " agregado. Pulsa \"Guardar\" para guardar su contraseña cifrada.", Verde);
        }
        catch (Exception ex) when (ex is FielLocalException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Agregar RFC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Cambia los archivos de la e.firma o la contraseña de un RFC ya dado de alta.</summary>
    private void EditarSeleccionado()
    {
        // Needs a selected entry with an RFC and a chosen e.firma folder.
        if (_arbol.SelectedNode?.Tag is not EntradaEfirma entrada || entrada.Rfc is not { } rfc ||
            _borrador.FielDir is not { } carpeta) return;

        // Passing the RFC and its folder opens the dialog in edit mode for that entry.
        using var dialogo = new DialogoAgregarRfc(rfc, entrada.Carpeta);
        if (dialogo.ShowDialog(this) != DialogResult.OK || dialogo.Resultado is not { } alta) return;

        try
        {
            // Files are re-copied only when the dialog reports they changed, replacing the old
            // ones. Otherwise the existing folder is used as is.
            var carpetaRfc = dialogo.ArchivosCambiados
                ? CarpetaEfirmas.Agregar(carpeta, rfc, alta.Certificado, alta.Llave, alta.Pfx, reemplazar: true)
                : entrada.Carpeta;

            var antiguo = LocalFielStore.ArchivoContrasenaEnClaro(carpetaRfc);
            if (antiguo is not null) _contrasenasTxtPorBorrar.Add(antiguo);

            _borrador = _borrador.ConPasswordRfc(rfc, alta.Contrasena);
            MarcarCambio();
            RefrescarArbol();
            Mostrar(_lblDetalle, "✓ " + rfc + " actualizado. Pulsa \"Guardar\" para guardar su contraseña cifrada.", Verde);
        }
        catch (Exception ex) when (ex is FielLocalException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Editar RFC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void VerificarSeleccionado()
    {
        if (_arbol.SelectedNode?.Tag is not EntradaEfirma entrada || entrada.Rfc is not { } rfc) return;
        try
        {
            // Resolves with the draft-aware lookup, so an unsaved password from this session is
            // used in the test.
            var fiel = LocalFielStore.Resolver(rfc, null, null, null, null, EnvBorrador);
            if (fiel is null)
            {
                // Resolution returned nothing for this RFC.
                Mostrar(_lblDetalle, rfc + ": no encontré sus archivos.", Ambar);
                return;
            }
            // Checks the e.firma against the current system time.
            var resultado = VerificadorEfirmaLocal.Verificar(fiel, rfc, TimeProvider.System);
            Mostrar(_lblDetalle, $"{(resultado.Correcta ? "✓" : "✗")} {rfc}: {resultado.Mensaje}",
                resultado.Correcta ? Verde : Rojo);
        }
        catch (Exception ex) when (ex is FielLocalException or IOException or UnauthorizedAccessException)
        {
            Mostrar(_lblDetalle, "✗ " + rfc + ": " + ex.Message, Rojo);
        }
    }

    /// <summary>Guarda la contraseña del contrasena.txt de un RFC y lo borra, para no dejarla en claro.</summary>
    private void CifrarContrasenaTxt()
    {
        if (_arbol.SelectedNode?.Tag is not EntradaEfirma entrada || entrada.Rfc is not { } rfc ||
            LocalFielStore.ArchivoContrasenaEnClaro(entrada.Carpeta) is not { } txt) return;
        try
        {
            // The file content is trimmed, so surrounding whitespace and line breaks are not part
            // of the password.
            var pass = File.ReadAllText(txt).Trim();
            if (pass.Length == 0)
            {
                Mostrar(_lblDetalle, rfc + ": el contrasena.txt está vacío. Bórralo y agrega el RFC de nuevo con su contraseña.", Ambar);
                return;
            }
            // The password moves into the draft and the file is queued. The file is deleted only
            // after Save succeeds.
            _borrador = _borrador.ConPasswordRfc(rfc, pass);
            _contrasenasTxtPorBorrar.Add(txt);
            MarcarCambio();
            Mostrar(_lblDetalle, rfc + ": al pulsar \"Guardar\" la contraseña queda cifrada y se borra el contrasena.txt.", Verde);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Mostrar(_lblDetalle, "No se pudo leer " + txt + ": " + ex.Message, Rojo);
        }
    }

    private void QuitarSeleccionado()
    {
        // Needs a selected RFC entry and a chosen e.firma folder.
        if (_arbol.SelectedNode?.Tag is not EntradaEfirma entrada || entrada.Rfc is not { } rfc ||
            _borrador.FielDir is not { } carpeta) return;

        // La carpeta va a la Papelera y después se borra la contraseña guardada del RFC.
        if (MessageBox.Show(this,
                $"La carpeta {entrada.Carpeta} se enviará a la Papelera de reciclaje con todos sus archivos (la e.firma de {rfc}), " +
                "y se borrará su contraseña guardada en RalriRex.\n\n" +
                "Si esa carpeta la armaste a mano, ahí están tus archivos originales: podrás recuperarlos desde la Papelera.\n\n" +
                "¿Continuar?",
                "Quitar RFC", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        try
        {
            // The removal callback sends the folder to the Recycle Bin, showing only error
            // dialogs. OperationCanceledException is caught with the file errors below.
            CarpetaEfirmas.Quitar(carpeta, rfc, carpetaRfc =>
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(carpetaRfc,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin));

            // The password is dropped from the draft and also from the store right away, since the
            // folder is already gone.
            _borrador = _borrador.ConPasswordRfc(rfc, null);
            QuitarPasswordGuardada(rfc);
            MarcarCambio();
            RefrescarArbol();
        }
        catch (Exception ex) when (ex is FielLocalException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            MessageBox.Show(this, ex.Message, "Quitar RFC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Quita solo la contraseña guardada de un RFC (la carpeta ya se fue a la papelera).</summary>
    private void QuitarPasswordGuardada(string rfc)
    {
        // Works on a fresh read of the store, not on the draft, so other unsaved edits are not
        // written here.
        try
        {
            var guardada = _almacen.Leer();
            // Writes only if a password exists under the trimmed, upper-cased RFC. For example `"
            // abc1 "` is looked up as `"ABC1"`.
            if (guardada?.FielPasswords is { } passwords &&
                passwords.ContainsKey(rfc.Trim().ToUpperInvariant()))
                _almacen.Guardar(guardada.ConPasswordRfc(rfc, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The folder removal stands. Saving the draft later also drops the password, because
            // the draft was already updated.
            MessageBox.Show(this,
                "La carpeta se quitó, pero no se pudo borrar la contraseña guardada: " + ex.Message +
                "\n\nPulsa \"Guardar\" para quitarla.",
                "Quitar RFC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task<bool> GuardarAsync()
    {
        // Refuses to save when secrets cannot be encrypted; the draft stays as is.
        if (!_almacen.PuedeGuardarSecretos)
        {
            MessageBox.Show(this, "Este equipo no puede cifrar la configuración.", "Configurar RalriRex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Only a key typed or received in this session is checked, and only if it differs from the
        // last accepted one.
        var keyNueva = _txtKey.Text.Trim();
        if (keyNueva.Length > 0 && keyNueva != _keyVerificada)
        {
            var veredicto = await ProbarKeyAsync();
            // A rejected key stops the save. An unverifiable key saves only if the user agrees. A
            // non-empty key never yields null here.
            if (veredicto == Verificacion.Rechazada) return false;
            if (veredicto == Verificacion.NoVerificada && MessageBox.Show(this,
                    "No se pudo verificar la API key con RalriRex. ¿Guardarla de todos modos?",
                    "Configurar RalriRex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
        }

        // An empty box keeps the key already in the draft.
        if (keyNueva.Length > 0) _borrador = _borrador with { ApiKey = keyNueva };
        // Saving without any key is allowed, but only after confirmation.
        if (_borrador.ApiKey is null && MessageBox.Show(this,
                "Todavía no hay API key: el asistente no podrá descargar nada hasta que la configures. ¿Guardar así?",
                "Configurar RalriRex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;

        try
        {
            // On failure nothing below runs, so queued password files survive and the form stays
            // dirty.
            _almacen.Guardar(_borrador);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            MessageBox.Show(this, "No se pudo guardar: " + ex.Message, "Configurar RalriRex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // Ya quedó cifrada: ahora sí se puede borrar el contrasena.txt de cada RFC (borrarlo antes habría
        // perdido la contraseña para siempre si el guardado no se completaba).
        foreach (var txt in _contrasenasTxtPorBorrar)
        {
            // Delete failures are ignored; the file stays and the tree will still flag it.
            try { File.Delete(txt); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        _contrasenasTxtPorBorrar.Clear();

        Guardado = true;
        // Clearing the box fires TextChanged, which marks the form dirty. That is why `_cambios`
        // is reset after this line.
        _txtKey.Text = "";
        _keyVerificada = null;
        _cambios = false;
        // Repaints from the saved draft and refreshes the Consultas list with the new RFCs.
        RefrescarTodo();
        _consultas.RefrescarRfcs();
        MessageBox.Show(this,
            "Listo. La configuración quedó guardada.\n\nVuelve a Claude y repite la solicitud; no hace falta reiniciarlo.",
            "Configurar RalriRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>Si hay cambios sin guardar, pregunta qué hacer — y cancela el cierre mientras.</summary>
    private async void AlCerrar(object? sender, FormClosingEventArgs e)
    {
        // Any pending browser login is cancelled whatever the close reason.
        _login?.Cancel();

        // Prompts only when a user closes with unsaved changes; other close reasons go through.
        if (!_cambios || e.CloseReason != CloseReason.UserClosing) return;
        var respuesta = MessageBox.Show(this,
            "Hay cambios sin guardar. ¿Guardarlos antes de cerrar?",
            "Configurar RalriRex", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // No closes without saving.
        if (respuesta == DialogResult.No) return;

        // The close is cancelled before awaiting, because this async void handler returns to
        // WinForms at the first await. Cancel, or a failed save, leaves the window open.
        e.Cancel = true;
        var seguir = respuesta == DialogResult.Yes && await GuardarAsync();
        // After a successful save the dirty flag is clear, so this second Close passes without a
        // prompt.
        if (seguir) Close();
    }

    // --- Fabricación de los controles. -----------------------------------------------------------

    private static void Mostrar(Label label, string texto, Color color)
    {
        // Sets a label's text and colour together so a message never keeps a colour from a
        // previous state.
        label.Text = texto;
        label.ForeColor = color;
    }

    /// <summary>Botón con el estilo común de la ventana.</summary>
    internal static Button Boton(string texto) => new()
    {
        Text = texto,
        AutoSize = true,
        Padding = new Padding(6, 2, 6, 2),
    };

    /// <summary>Nota de ayuda gris bajo un control.</summary>
    internal static Label Nota(string texto = "") => new()
    {
        Text = texto,
        AutoSize = true,
        MaximumSize = new Size(740, 0),
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 3, 3, 6),
    };

    /// <summary>Los controles en fila.</summary>
    internal static FlowLayoutPanel Fila(params Control[] controles)
    {
        // No wrapping keeps a row's controls on one line; the row sizes to them.
        var fila = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        fila.Controls.AddRange(controles);
        return fila;
    }

    private static TableLayoutPanel Tabla()
    {
        // Single stretched column, so each added control takes a new row.
        var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return tabla;
    }

    private static GroupBox Grupo(string titulo, Control contenido)
    {
        // Section frame with a bold title, filling the width and sizing to its content.
        var grupo = new GroupBox
        {
            Text = titulo,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(10),
            Margin = new Padding(0, 8, 0, 4),
            Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
        };
        // Restores the regular font on the content, which would otherwise inherit the group's bold
        // title font.
        contenido.Font = SystemFonts.MessageBoxFont;
        grupo.Controls.Add(contenido);
        return grupo;
    }
}
