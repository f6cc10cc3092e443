/*
 * Builds the query tab: the user checks RFCs whose e.firma entries are ready, picks a query from
 * the catalog, fills a parameter form generated from that query's definition, and runs the query
 * for each checked RFC through an executor that is built on first use and then cached. Selecting a
 * query rebuilds the form in ArmarParametros. Valores reads the fields back as strings keyed by
 * parameter, and both the visibility rules and the run use those strings. While a run is active,
 * _cts is non-null, and that keeps Ejecutar disabled until the finally block clears it. Each
 * result goes to the top of a session history list, and the selected row drives the detail label
 * and the two open buttons.
 */
using System.Diagnostics;
using System.Net.Http;
using RalriRex.Mcp.Core;
using RalriRex.Mcp.Local.Consultas;

namespace RalriRex.Mcp.Local.Ventana;

/// <summary>Pestaña «Consultas»: ejecutar consultas del SAT para los RFC con FIEL en este equipo,
/// a través de <see cref="EjecutorConsultas"/>.</summary>
internal sealed class PanelConsultas : UserControl
{
    private static readonly Color Verde = Color.FromArgb(30, 142, 62);
    private static readonly Color Rojo = Color.FromArgb(198, 40, 40);

    private readonly AlmacenConfiguracion _almacen;
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Asked before every run. A true result blocks the run, because the executor reads only saved
    /// configuration.
    /// </summary>
    private readonly Func<bool> _hayCambiosSinGuardar;

    private readonly CheckedListBox _rfcs = new() { CheckOnClick = true, IntegralHeight = false, Height = 200, Width = 220 };
    private readonly Label _lblRfcs = FormRalriRex.Nota();
    private readonly ComboBox _consulta = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 };
    private readonly TableLayoutPanel _parametros = new() { ColumnCount = 2, AutoSize = true };
    /// <summary>La ayuda de los campos de la consulta elegida.</summary>
    private readonly ToolTip _ayuda = new();
    private readonly Button _btnEjecutar = FormRalriRex.Boton("Ejecutar");
    private readonly Button _btnCancelar = FormRalriRex.Boton("Cancelar");
    private readonly ProgressBar _progreso = new() { Style = ProgressBarStyle.Continuous, Width = 220, Visible = false };
    private readonly Label _lblEstado = FormRalriRex.Nota();
    private readonly ListView _historial = new()
    {
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        Dock = DockStyle.Fill,
        MinimumSize = new Size(0, 180),
        ShowItemToolTips = true,
    };
    private readonly Button _btnAbrirArchivo = FormRalriRex.Boton("Abrir archivo");
    private readonly Button _btnAbrirCarpeta = FormRalriRex.Boton("Abrir carpeta");
    private readonly Label _lblDetalle = FormRalriRex.Nota();

    /// <summary>
    /// Maps each parameter key to its field, its label and its definition. ArmarParametros fills
    /// it. Valores and AplicarVisibilidad read it.
    /// </summary>
    private readonly Dictionary<string, (Control CampoControl, Control Etiqueta, Parametro Parametro)> _controles = [];
    /// <summary>
    /// Built by ObtenerEjecutor and reused across runs while the API key read from the environment
    /// stays the same.
    /// </summary>
    private EjecutorConsultas? _ejecutor;
    /// <summary>
    /// The key that _ejecutor was built with. A mismatch on the next run causes a rebuild.
    /// </summary>
    private string? _keyDelEjecutor;
    /// <summary>
    /// Non-null only while a run is in progress. ActualizarBotonEjecutar uses it to keep Ejecutar
    /// disabled, and Cancelar signals it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public PanelConsultas(AlmacenConfiguracion almacen, string apiBaseUrl, Func<bool> hayCambiosSinGuardar)
    {
        _almacen = almacen;
        _apiBaseUrl = apiBaseUrl;
        _hayCambiosSinGuardar = hayCambiosSinGuardar;

        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new Padding(12);

        _historial.Columns.Add("Hora", 70);
        _historial.Columns.Add("RFC", 120);
        _historial.Columns.Add("Consulta", 190);
        _historial.Columns.Add("Resultado", 380);

        _consulta.Items.AddRange([.. CatalogoConsultas.Todas.Cast<object?>()]);
        _consulta.SelectedIndexChanged += (_, _) => ArmarParametros();
        // The handler is attached first, so setting the index here builds the form for the first
        // catalog entry.
        _consulta.SelectedIndex = 0;

        _btnEjecutar.BackColor = Color.FromArgb(0x13, 0xA0, 0xFF);
        _btnEjecutar.ForeColor = Color.White;
        _btnEjecutar.FlatStyle = FlatStyle.Flat;
        // The click handler awaits the run so that the UI thread stays free and Cancelar can still
        // be clicked.
        _btnEjecutar.Click += async (_, _) => await EjecutarAsync();
        _btnCancelar.Enabled = false;
        // This only signals the token. EjecutarAsync resets the buttons in its finally block after
        // the cancellation surfaces.
        _btnCancelar.Click += (_, _) => _cts?.Cancel();

        _historial.SelectedIndexChanged += (_, _) => MostrarSeleccion();
        _historial.DoubleClick += (_, _) => AbrirSeleccion(false);
        _btnAbrirArchivo.Click += (_, _) => AbrirSeleccion(false);
        _btnAbrirCarpeta.Click += (_, _) => AbrirSeleccion(true);

        _rfcs.ItemCheck += (_, _) =>
        {
            // ItemCheck fires before CheckedItems reflects the new state, so the button update is
            // posted to run afterwards. The handle check avoids BeginInvoke before the control
            // exists.
            if (IsHandleCreated)
                BeginInvoke(ActualizarBotonEjecutar);
        };

        Controls.Add(Construir());
        // Fills the RFC list after the layout exists. MostrarSeleccion then sets the initial state
        // of the open buttons, which is disabled because nothing is selected.
        RefrescarRfcs();
        MostrarSeleccion();
    }

    /// <summary>El scroll va en la página; la lista y el historial tienen alto propio.</summary>
    private Control Construir()
    {
        TableLayoutPanel pagina = new() { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
        pagina.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pagina.Controls.Add(FormRalriRex.Nota("Ejecuta las consultas del SAT con la e.firma de este equipo. Cada consulta cuenta en la cuota de tu plan y queda en la bitácora de tu cuenta."));

        TableLayoutPanel arriba = new() { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };

        Button btnTodos = FormRalriRex.Boton("Todos"); btnTodos.Click += (_, _) => Marcar(true);
        Button btnNinguno = FormRalriRex.Boton("Ninguno"); btnNinguno.Click += (_, _) => Marcar(false);
        Button btnActualizar = FormRalriRex.Boton("Actualizar"); btnActualizar.Click += (_, _) => RefrescarRfcs();

        FlowLayoutPanel columnaRfc = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        columnaRfc.Controls.Add(Titulo("1. RFC"));
        columnaRfc.Controls.Add(_rfcs);
        columnaRfc.Controls.Add(FormRalriRex.Fila(btnTodos, btnNinguno, btnActualizar));
        columnaRfc.Controls.Add(_lblRfcs);

        FlowLayoutPanel columnaConsulta = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(24, 0, 0, 0) };
        columnaConsulta.Controls.Add(Titulo("2. Consulta"));
        columnaConsulta.Controls.Add(_consulta);
        columnaConsulta.Controls.Add(_parametros);
        columnaConsulta.Controls.Add(FormRalriRex.Fila(_btnEjecutar, _btnCancelar, _progreso));
        columnaConsulta.Controls.Add(_lblEstado);

        arriba.Controls.Add(columnaRfc, 0, 0);
        arriba.Controls.Add(columnaConsulta, 1, 0);
        pagina.Controls.Add(arriba);

        pagina.Controls.Add(Titulo("3. Resultados de esta sesión"));
        pagina.Controls.Add(_historial);
        pagina.Controls.Add(FormRalriRex.Fila(_btnAbrirArchivo, _btnAbrirCarpeta));
        pagina.Controls.Add(_lblDetalle);
        return pagina;
    }

    private static Label Titulo(string texto) => new()
    {
        Text = texto,
        AutoSize = true,
        Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold),
        Margin = new Padding(3, 8, 3, 4),
    };

    private void ArmarParametros()
    {
        // Layout is suspended while many rows are added and resumed once at the end.
        _parametros.SuspendLayout();
        // The form is cleared before the type check, so a selection that is not a query leaves it
        // empty. The old fields and their help are disposed, since Clear only detaches them.
        _ayuda.RemoveAll();
        foreach (Control viejo in _parametros.Controls.Cast<Control>().ToList())
            viejo.Dispose();
        _parametros.Controls.Clear();
        _controles.Clear();

        if (_consulta.SelectedItem is not DefinicionConsulta definicion)
            return;

        int fila = 0;
        foreach (Parametro p in definicion.Parametros)
        {
            Label etiqueta = new()
            {
                Text = p.Etiqueta,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 7, 8, 3),
            };

            Control campo;
            switch (p.Tipo)
            {
                // The range runs from the first fiscal year the API accepts up to the current
                // year. A missing or unparsable Default falls back to last year.
                case TipoParametro.Entero:
                    campo = new NumericUpDown
                    {
                        Minimum = DeclaracionesApi.PrimerEjercicio,
                        Maximum = DateTime.Today.Year,
                        Value = int.TryParse(p.Default, out int d) ? d : DateTime.Today.Year - 1,
                        Width = 90,
                    };
                    break;

                case TipoParametro.Eleccion:
                    campo = Combo(p);
                    break;

                case TipoParametro.Fecha:
                    // Only the parameter keyed "desde" starts on the first day of the current
                    // month. Every other date field starts on today.
                    campo = new DateTimePicker
                    {
                        Format = DateTimePickerFormat.Short,
                        Width = 130,
                        Value = p.Clave == "desde" ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) : DateTime.Today,
                    };
                    break;

                case TipoParametro.Booleano:
                    // Only the exact string "true" starts the box checked.
                    campo = new CheckBox { Text = "", Checked = p.Default == "true", AutoSize = true };
                    break;

                default:
                    campo = new TextBox { Width = 300, Text = p.Default ?? "" };
                    break;
            }

            if (p.Ayuda is not null)
                _ayuda.SetToolTip(campo, p.Ayuda);
            // Only combo changes re-run the visibility rules, since VisibleSi conditions compare
            // against choice values.
            if (campo is ComboBox combo)
                combo.SelectedIndexChanged += (_, _) => AplicarVisibilidad();

            _parametros.Controls.Add(etiqueta, 0, fila);
            _parametros.Controls.Add(campo, 1, fila);
            // A duplicate key overwrites the earlier entry, but both rows stay in the table.
            _controles[p.Clave] = (campo, etiqueta, p);
            fila++;
        }

        _parametros.ResumeLayout();
        // Hides the dependent fields for the default choices right after the form is built.
        AplicarVisibilidad();
    }

    private static ComboBox Combo(Parametro p)
    {
        ComboBox combo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        // Items are KeyValuePair entries: the Value is shown to the user, and Valores returns the
        // Key.
        combo.DisplayMember = nameof(KeyValuePair<string, string>.Value);
        combo.ValueMember = nameof(KeyValuePair<string, string>.Key);
        foreach (KeyValuePair<string, string> opcion in p.Opciones ?? [])
            combo.Items.Add(opcion);
        // FindIndex returns -1 when no option key matches Default, and Math.Max turns that into
        // the first option.
        combo.SelectedIndex = Math.Max(0, (p.Opciones ?? []).ToList().FindIndex(o => o.Key == p.Default));
        return combo;
    }

    private void AplicarVisibilidad()
    {
        Dictionary<string, string?> valores = Valores();
        foreach ((Control campoControl, Control etiqueta, Parametro p) in _controles.Values)
        {
            // A field with no VisibleSi is always shown. Otherwise it shows only when its source
            // field's current value equals ValorRequerido. A source key with no field reads as
            // null.
            bool visible = p.VisibleSi is not { } condicion || valores.GetValueOrDefault(condicion.ParamOrigen) == condicion.ValorRequerido;
            campoControl.Visible = visible;
            etiqueta.Visible = visible;
        }
    }

    /// <summary>Valores del formulario (ISO para fechas).</summary>
    private Dictionary<string, string?> Valores()
    {
        Dictionary<string, string?> valores = [];
        foreach ((string clave, (Control control, _, _)) in _controles)
        {
            // A combo with no selection, or a control of any other type, yields null for its key.
            // The numeric value is truncated to int.
            valores[clave] = control switch
            {
                NumericUpDown n => ((int)n.Value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ComboBox c when c.SelectedItem is KeyValuePair<string, string> o => o.Key,
                DateTimePicker d => d.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CheckBox k => k.Checked ? "true" : "false",
                TextBox t => t.Text,
                _ => null,
            };
        }
        return valores;
    }

    /// <summary>Entorno vivo: lee la configuración guardada en cada llamada, con las variables de
    /// entorno como respaldo.</summary>
    private Func<string, string?> Env =>
        Entorno.ConArchivo(Environment.GetEnvironmentVariable, _almacen.Leer);

    /// <summary>Los RFC vienen de <see cref="CarpetaEfirmas.Listar"/>; sólo se muestran los que están listos.</summary>
    public void RefrescarRfcs()
    {
        // The checks are remembered by RFC text so that a refresh keeps the user's selection for
        // RFCs that are still listed.
        HashSet<string> marcados = _rfcs.CheckedItems.Cast<string>().ToHashSet();
        _rfcs.Items.Clear();

        // The environment is read once, so the folder and the listing come from the same snapshot
        // of the saved settings.
        Func<string, string?> leer = Env;
        string? carpeta = leer("RALRIREX_FIEL_DIR");
        IReadOnlyList<EntradaEfirma> entradas;
        try
        {
            entradas = CarpetaEfirmas.Listar(carpeta, leer);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On a read error the list stays empty, so the following update leaves Ejecutar
            // disabled.
            _lblRfcs.Text = "No se pudo leer la carpeta de e.firmas: " + ex.Message;
            ActualizarBotonEjecutar();
            return;
        }

        // An RFC is listed only when its entry has an RFC and Info reports it ready. A missing
        // Info counts as not ready.
        List<string> rfcs = [.. entradas.Where(e => e.Rfc is not null && (e.Info?.Lista ?? false)).Select(e => e.Rfc!)];

        foreach (string rfc in rfcs)
            _rfcs.Items.Add(rfc, marcados.Contains(rfc) || rfcs.Count == 1);

        // Counts the entries that have an RFC but are not ready, including those with no Info. For
        // example, 3 such entries out of 5 give "3 RFC más…".
        int descartados = entradas.Count(e => e.Rfc is not null && e.Info?.Lista != true);
        // The messages are checked in order: no folder configured, then no ready RFC, then some
        // RFCs needing attention, and otherwise an empty label.
        _lblRfcs.Text = carpeta is null
            ? "Elige la carpeta de e.firmas en la pestaña Configuración."
            : rfcs.Count == 0
                ? "No hay RFC listos. Agrégalos en la pestaña Configuración."
                : descartados > 0
                    ? $"{descartados} RFC más necesitan atención en Configuración."
                    : "";
        ActualizarBotonEjecutar();
    }

    private void Marcar(bool marcar)
    {
        for (int i = 0; i < _rfcs.Items.Count; i++)
            _rfcs.SetItemChecked(i, marcar);
        ActualizarBotonEjecutar();
    }

    private void ActualizarBotonEjecutar()
    {
        int marcados = _rfcs.CheckedItems.Count;
        _btnEjecutar.Enabled = _cts is null && marcados > 0;
        // The count appears only for more than one RFC. For example, with 3 checked the button
        // reads "Ejecutar para 3 RFC".
        _btnEjecutar.Text = marcados > 1 ? $"Ejecutar para {marcados} RFC" : "Ejecutar";
    }

    private async Task EjecutarAsync()
    {
        if (_consulta.SelectedItem is not DefinicionConsulta consulta)
            return;
        List<string> rfcs = [.. _rfcs.CheckedItems.Cast<string>()];
        if (rfcs.Count == 0)
            return;

        // Las consultas usan la configuración guardada.
        if (_hayCambiosSinGuardar())
        {
            MessageBox.Show(this, "Hay cambios sin guardar en la pestaña Configuración. Guárdalos antes de consultar: las consultas usan la configuración guardada.",
                "RalriRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Dictionary<string, string?> valores = Valores();
        // ArmarQuery is called here only to validate the fields. Its error text is shown in red,
        // and the raw values are what the executor receives.
        if (consulta.ArmarQuery(valores).Error is { } falta)
        {
            Estado(falta, Rojo);
            return;
        }
        // Only batches of two or more RFCs ask for confirmation, since each RFC counts separately
        // against the quota.
        if (rfcs.Count > 1 && MessageBox.Show(this,
                $"Se consultará «{consulta.Nombre}» para {rfcs.Count} RFC, uno por uno. Cada uno cuenta en la cuota de tu plan.\n\n¿Continuar?",
                "RalriRex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        EjecutorConsultas? ejecutor = ObtenerEjecutor();
        if (ejecutor is null)
            return;

        _cts = new CancellationTokenSource();
        _btnCancelar.Enabled = true;
        _progreso.Visible = true;
        _progreso.Maximum = rfcs.Count;
        _progreso.Value = 0;
        ActualizarBotonEjecutar();

        int hechos = 0;
        // Progress posts back to the UI thread it was created on, so the callback can touch
        // controls. hechos counts the results reported so far.
        Progress<ResultadoConsulta> avance = new(r =>
        {
            // Math.Min keeps Value within Maximum if more results are reported than there are
            // RFCs.
            _progreso.Value = Math.Min(++hechos, _progreso.Maximum);
            Agregar(r);
            // After the k-th result, rfcs[k] is the next RFC. With 3 RFCs, the first report shows
            // the second RFC as "2 de 3".
            if (hechos < rfcs.Count)
                Estado($"Consultando {rfcs[hechos]} ({hechos + 1} de {rfcs.Count})… el SAT puede tardar hasta un minuto.", SystemColors.GrayText);
        });

        try
        {
            // The status for the first RFC is set here. The progress callback updates it for the
            // later RFCs.
            Estado($"Consultando {rfcs[0]}{(rfcs.Count > 1 ? $" (1 de {rfcs.Count})" : "")}… el SAT puede tardar hasta un minuto.", SystemColors.GrayText);
            IReadOnlyList<ResultadoConsulta> resultados = await ejecutor.EjecutarLoteAsync(consulta, rfcs, valores, avance, _cts.Token);
            int exitos = resultados.Count(r => r.Exito);
            // A run counts as stopped only when the last result asks to halt the batch and fewer
            // results than RFCs came back.
            bool detenido = resultados.LastOrDefault() is { DetenerLote: true } && resultados.Count < rfcs.Count;
            // Green only when every RFC succeeded. Any failure or stop shows red.
            Estado(detenido ? "Se detuvo: " + resultados[^1].Mensaje : $"Listo: {exitos} de {rfcs.Count} RFC con éxito.", exitos == rfcs.Count ? Verde : Rojo);
        }
        catch (OperationCanceledException)
        {
            // hechos counts only the results already reported, so the count excludes the request
            // that was in flight.
            Estado($"Cancelado. Se completaron {hechos} de {rfcs.Count}; una consulta en curso pudo haber llegado al SAT.", SystemColors.GrayText);
        }
        finally
        {
            // Clearing _cts before ActualizarBotonEjecutar is what re-enables Ejecutar.
            _cts.Dispose();
            _cts = null;
            _btnCancelar.Enabled = false;
            _progreso.Visible = false;
            ActualizarBotonEjecutar();
        }
    }

    private EjecutorConsultas? ObtenerEjecutor()
    {
        Func<string, string?> env = Env;
        // A missing credential stops the run with a message before any client is built.
        if (LocalSettings.LeerCredencial(env).Credencial is null)
        {
            MessageBox.Show(this, "Falta la API key: configúrala en la pestaña Configuración.", "RalriRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        string? key = env("RALRIREX_API_KEY") ?? env("RALRIREX_API_TOKEN");
        // The executor is reused while the key is unchanged. The key comes from RALRIREX_API_KEY,
        // or RALRIREX_API_TOKEN when that is absent. A different key builds a new executor.
        if (_ejecutor is not null && key == _keyDelEjecutor)
            return _ejecutor;

        // The authentication handler gets the credential through a lambda that re-reads the saved
        // settings on each call. It also gets a factory for a separate client with a 30-second
        // timeout, and it wraps an HttpClientHandler as its inner handler.
        HttpClient ralrirex = new(new AutenticacionRalriRexHandler(new ProveedorTokenDinamico(() => LocalSettings.LeerCredencial(Env).Credencial, () =>
        {
            HttpClient cliente = new();
            ClienteRalriRex.Configurar(cliente, _apiBaseUrl, TimeSpan.FromSeconds(30), ClienteRalriRex.ComentarioApp);
            return cliente;
        }, TimeProvider.System)) { InnerHandler = new HttpClientHandler() });
        // Las consultas pueden tardar hasta un minuto por RFC.
        ClienteRalriRex.Configurar(ralrirex, _apiBaseUrl, TimeSpan.FromMinutes(10), ClienteRalriRex.ComentarioApp);
        RalriRexApiClient client = new(ralrirex, TimeProvider.System);
        // The executor also gets the live Env, so later configuration changes reach it without a
        // rebuild unless the key changes.
        _ejecutor = new EjecutorConsultas(client, new LlaveCifradoCache(TimeProvider.System), Env, TimeProvider.System);
        _keyDelEjecutor = key;
        return _ejecutor;
    }

    private void Agregar(ResultadoConsulta r)
    {
        // The result is stored in Tag, so that MostrarSeleccion and AbrirSeleccion can recover it
        // from the row.
        ListViewItem item = new(
        [
            DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            r.Rfc,
            r.Consulta.Nombre,
            (r.Exito ? "✓ " : "✗ ") + r.Mensaje,
        ])
        {
            Tag = r,
            ForeColor = r.Exito ? Verde : Rojo,
            ToolTipText = r.Mensaje,
        };
        // Newest results go first. Selecting the new row fires SelectedIndexChanged, which
        // refreshes the detail label.
        _historial.Items.Insert(0, item);
        item.Selected = true;
    }

    private void MostrarSeleccion()
    {
        // Exactly one row must be selected. Otherwise the buttons are disabled and the label is
        // cleared.
        ResultadoConsulta? r = _historial.SelectedItems.Count == 1 ? _historial.SelectedItems[0].Tag as ResultadoConsulta : null;
        // With no result, the lifted comparison against null is false, so the button is disabled.
        _btnAbrirArchivo.Enabled = r?.Archivos.Count > 0;
        _btnAbrirCarpeta.Enabled = r?.Carpeta is not null;
        // The note about the quota is added only to a failure whose LlegoAlSat is false.
        _lblDetalle.Text = r is null ? "" : r.Exito ? r.Mensaje + (r.Carpeta is null ? "" : "\nCarpeta: " + r.Carpeta) : r.Mensaje + (r.LlegoAlSat ? "" : "\n(No se llamó a RalriRex: no contó en la cuota.)");
        _lblDetalle.ForeColor = r?.Exito == false ? Rojo : SystemColors.ControlText;
    }

    /// <summary>Abre el archivo del resultado si su extensión es segura; con <paramref name="carpeta"/>,
    /// o si no hay archivo seguro, abre la carpeta.</summary>
    private void AbrirSeleccion(bool carpeta)
    {
        if (_historial.SelectedItems.Count != 1 || _historial.SelectedItems[0].Tag is not ResultadoConsulta r)
            return;

        // Prefers the first file that is neither .json nor .zip and falls back to the first file.
        // For example, ["a.json","b.xml"] picks b.xml.
        string? archivo = r.Archivos.FirstOrDefault(a => !a.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !a.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            ?? r.Archivos.FirstOrDefault();
        // The file is opened only when the folder was not requested and its extension is in
        // Extractores.ExtensionesSeguras. Otherwise the target is the result's folder, or the
        // chosen file's directory when Carpeta is null.
        string? objetivo = !carpeta && archivo is not null && Extractores.ExtensionesSeguras.Contains(Path.GetExtension(archivo))
            ? archivo
            : r.Carpeta ?? (archivo is null ? null : Path.GetDirectoryName(archivo));
        if (objetivo is null)
            return;

        try
        {
            // Shell execution opens the file with its associated application, or a directory in
            // the file browser.
            Process.Start(new ProcessStartInfo(objetivo) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            // Only Win32Exception and FileNotFoundException are shown to the user. Any other
            // exception propagates.
            MessageBox.Show(this, "No se pudo abrir " + objetivo + ": " + ex.Message, "RalriRex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Estado(string texto, Color color)
    {
        // Every status message sets its text and color together, so a color never outlives its
        // message.
        _lblEstado.Text = texto;
        _lblEstado.ForeColor = color;
    }
}
