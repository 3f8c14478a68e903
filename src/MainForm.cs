/*
 * Builds the application's dark-themed main window around a capture object, a license manager and
 * a list of decoder protocols. The constructor lays out six stacked rows (header, connection
 * settings, actions with status, passing grid, log, footer links), restores the saved address,
 * port and protocol from text files, and wires every button through Guard, which reports
 * exceptions in a message box and then calls UpdateView. UpdateView also runs every 200 ms: it
 * reads the capture state to enable controls, appends new passings to the grid and copies queued
 * messages into the log. Outside preview mode, the Shown event checks for updates and refreshes
 * the license online, and that refresh then repeats every minute. Preview renders two screenshots
 * without any user input.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace TimeReader
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Shared colour palette; being internal and static, other types in the assembly can reach
        /// it.
        /// </summary>
        internal static readonly Color Bg = Color.FromArgb(17, 20, 26), Surface = Color.FromArgb(25, 30, 38),
            TextColor = Color.FromArgb(232, 237, 244), Muted = Color.FromArgb(159, 171, 188),
            Gold = Color.FromArgb(214, 183, 107);
        readonly LinkLabel updateLink = new LinkLabel();
        /// <summary>
        /// Re-entrancy flags for the two async checks. Each is set before its first await and
        /// cleared in finally. The continuations resume on the WinForms synchronization context, so
        /// the flags are only touched on the UI thread.
        /// </summary>
        bool updateBusy, licenseCheckBusy;
        /// <summary>
        /// A Windows Forms timer, so its async Tick handler runs on the UI thread.
        /// </summary>
        readonly Timer licenseRefresh = new Timer();
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        /// <summary>
        /// Runs after base.OnHandleCreated so Handle is valid. This override fires again whenever
        /// the handle is recreated, so the attribute is reapplied each time.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Passes attribute 20 with value 1. The returned status is ignored, and a missing
            // dwmapi.dll or entry point is swallowed, so the form still opens where the call is
            // unavailable.
            try { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        readonly Capture capture;
        readonly LicenseManager licensing;
        /// <summary>
        /// Stops UpdateView, which runs every 200 ms, from queuing the license dialog on every
        /// tick. It is cleared after a revocation or once ShowLicense ends with a valid license.
        /// </summary>
        bool licensePromptShown;
        readonly TextBox address = new TextBox();
        readonly CheckBox demo = new DarkCheckBox();
        readonly NumericUpDown port = new NumericUpDown();
        readonly ComboBox protocols = new DarkComboBox();
        readonly Label selectedProtocol = new Label();
        readonly Label selectedPort = new Label();
        readonly Button connect = new DarkButton(), start = new DarkButton(), stop = new DarkButton(), export = new DarkButton();
        readonly Label state = new Label(), counter = new Label(), session = new Label();
        readonly DataGridView grid = new DataGridView();
        readonly TextBox log = new TextBox();
        readonly Timer refresh = new Timer(), generator = new Timer();
        readonly string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeReader");
        Image brandImage;
        /// <summary>
        /// Number of passings already copied from the capture into the grid, used as the start
        /// index for Snapshot. It keeps counting after old grid rows are trimmed, so it can exceed
        /// the grid row count.
        /// </summary>
        int displayed;

        public MainForm(bool preview = false)
        {
            // Preview mode keeps its license store in the temp folder, so the screenshots never
            // read or write the normal license state.
            licensing = preview ? new LicenseManager(Path.Combine(Path.GetTempPath(), "TimeReader-preview-license"), new string('a', 64)) : new LicenseManager();
            // The capture starts on the "Chronelec" protocol. The protocol chosen in the combo box
            // replaces it through SelectProtocol on each connect.
            capture = new Capture(DecoderProtocols.Create("Chronelec"), licensing);
            Text = "TimeReader | PELDEVIK"; Size = new Size(1230, 810); MinimumSize = new Size(1080, 680);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10F); BackColor = Bg; ForeColor = TextColor;
            AutoScaleMode = AutoScaleMode.Dpi;
            // When the embedded icon resource is absent, the stream is null and the default form
            // icon stays.
            using (var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TimeReader.BrandIcon"))
                if (icon != null) Icon = new Icon(icon);

            // Row heights in order: header 94, settings 88, actions 85, the grid takes all
            // remaining height, log 108, footer 30.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(24) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            Controls.Add(root);
            var header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(new Label { Text = "TimeReader", Font = new Font("Segoe UI", 28F, FontStyle.Bold), ForeColor = TextColor, AutoSize = true, Location = new Point(0, 9) });
            using (var logoStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TimeReader.BrandLogo"))
            {
                // Image.FromStream needs its stream kept open, so the image is copied into an
                // independent Bitmap before the stream is disposed. brandImage stays null when the
                // resource is absent and is disposed in FormClosing.
                if (logoStream != null) using (var logo = Image.FromStream(logoStream)) brandImage = new Bitmap(logo);
            }
            var logoBox = new PictureBox { Image = brandImage, SizeMode = PictureBoxSizeMode.Zoom,
                Width = 290, Dock = DockStyle.Right, Padding = new Padding(5, 12, 5, 22), AccessibleName = "Logo PELDEVIK" };
            header.Controls.Add(logoBox);
            // Draws the separator 8 pixels above the header's bottom edge on every repaint.
            header.Paint += (s, e) => { using (var pen = new Pen(Color.FromArgb(51, 58, 69))) e.Graphics.DrawLine(pen, 0, header.Height - 8, header.Width, header.Height - 8); };
            root.Controls.Add(header, 0, 0);

            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
            protocols.DropDownStyle = ComboBoxStyle.DropDownList; protocols.FlatStyle = FlatStyle.Flat;
            protocols.BackColor = Surface; protocols.ForeColor = TextColor; protocols.Width = 175;
            protocols.Items.AddRange(DecoderProtocols.Names); protocols.SelectedIndex = 0;
            // Owner drawing lets the drop-down list use the dark palette. DrawItem can fire with
            // index -1 when there is no item, which the handler skips.
            protocols.DrawMode = DrawMode.OwnerDrawFixed; protocols.ItemHeight = 23;
            protocols.DrawItem += (s, e) => {
                if (e.Index < 0) return;
                using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(54, 65, 82) : Surface))
                    e.Graphics.FillRectangle(bg, e.Bounds);
                TextRenderer.DrawText(e.Graphics, protocols.Items[e.Index].ToString(), Font, e.Bounds, TextColor, TextFormatFlags.VerticalCenter);
            };
            address.Width = 185; address.BackColor = Surface; address.ForeColor = TextColor; address.BorderStyle = BorderStyle.FixedSingle;
            // Default port 2008 within the full UDP range 1 to 65535.
            port.Minimum = 1; port.Maximum = 65535; port.Value = 2008; port.Width = 105; port.BackColor = Surface; port.ForeColor = TextColor; port.BorderStyle = BorderStyle.FixedSingle;
            string addressConfig = Path.Combine(dataRoot, "address.txt");
            string portConfig = Path.Combine(dataRoot, "port.txt");
            string protocolConfig = Path.Combine(dataRoot, "protocol.txt");
            // Restores the last saved settings. The address is only trimmed, not validated.
            if (File.Exists(addressConfig)) address.Text = File.ReadAllText(addressConfig).Trim();
            // The range check matters because assigning a NumericUpDown value outside
            // Minimum..Maximum throws. An unreadable or out-of-range file just leaves 2008.
            if (File.Exists(portConfig)) { int savedPort; if (int.TryParse(File.ReadAllText(portConfig), out savedPort) && savedPort >= 1 && savedPort <= 65535) port.Value = savedPort; }
            // A saved protocol that is no longer in the list is ignored, leaving the first item
            // selected.
            if (File.Exists(protocolConfig)) { string saved = File.ReadAllText(protocolConfig).Trim(); if (protocols.Items.Contains(saved)) protocols.SelectedItem = saved; }
            var protocolField = Field("PROTOCOLE", protocols, 190);
            var portField = Field("PORT UDP", port, 125);
            // Read-only labels placed at the same spot as the inputs. UpdateView shows them while
            // connected, in place of the hidden combo box and port field.
            foreach (Label value in new Label[] { selectedProtocol, selectedPort })
            { value.BackColor = Surface; value.ForeColor = TextColor; value.BorderStyle = BorderStyle.FixedSingle;
              value.Location = new Point(0, 25); value.Height = 29; value.TextAlign = ContentAlignment.MiddleLeft;
              value.Padding = new Padding(5, 0, 0, 0); value.Visible = false; }
            selectedProtocol.Width = protocols.Width; selectedPort.Width = port.Width;
            protocolField.Controls.Add(selectedProtocol); portField.Controls.Add(selectedPort);
            row.Controls.Add(protocolField);
            row.Controls.Add(Field("ADRESSE IP", address, 200));
            row.Controls.Add(portField);
            SetupButton(connect, "Connecter", Color.FromArgb(58, 69, 87)); connect.Margin = new Padding(8, 21, 18, 0);
            row.Controls.Add(connect);
            demo.Text = "Démonstration"; demo.AutoSize = true; demo.ForeColor = Muted; demo.Margin = new Padding(8, 30, 0, 0);
            row.Controls.Add(demo);
            root.Controls.Add(row, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            SetupButton(start, "▶  Start", Color.FromArgb(0, 121, 99)); SetupButton(stop, "■  Stop", Color.FromArgb(155, 52, 61));
            SetupButton(export, "Exporter CSV", Color.FromArgb(47, 87, 144));
            actions.Controls.Add(start); actions.Controls.Add(stop); actions.Controls.Add(export);
            var statusPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Width = 590, Height = 80, WrapContents = false, Margin = new Padding(22, 0, 0, 0) };
            state.AutoSize = true; state.ForeColor = Gold; counter.AutoSize = true; session.AutoSize = true; session.ForeColor = Muted;
            statusPanel.Controls.Add(state); statusPanel.Controls.Add(counter); statusPanel.Controls.Add(session);
            actions.Controls.Add(statusPanel);
            root.Controls.Add(actions, 0, 2);

            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false; grid.BackgroundColor = Surface; grid.BorderStyle = BorderStyle.None;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false; grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(39, 46, 58); grid.ColumnHeadersDefaultCellStyle.ForeColor = TextColor;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(39, 46, 58);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            grid.ColumnHeadersHeight = 44; grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.DefaultCellStyle.BackColor = Surface; grid.DefaultCellStyle.ForeColor = TextColor;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(60, 73, 95); grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.GridColor = Color.FromArgb(43, 50, 63);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; grid.RowTemplate.Height = 31;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(30, 35, 44);
            // One column per capture header. Sorting is disabled so rows stay in arrival order.
            foreach (string h in TimeReader.Capture.Headers) { int i = grid.Columns.Add(h, h); grid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable; }
            // Column indexes 7 and 2 must exist, so the capture must define at least eight
            // headers; otherwise this throws.
            grid.Columns[7].FillWeight = 210F; grid.Columns[2].FillWeight = 130F;
            root.Controls.Add(grid, 0, 3);

            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Dock = DockStyle.Fill;
            log.BackColor = Bg; log.ForeColor = Muted; log.BorderStyle = BorderStyle.None; log.Margin = new Padding(0, 14, 0, 0);
            root.Controls.Add(log, 0, 4);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var sessionFolder = new LinkLabel { Text = "Ouvrir les sauvegardes automatiques", AutoSize = true, LinkColor = Gold, ActiveLinkColor = Color.White, VisitedLinkColor = Gold, Margin = new Padding(0, 7, 0, 0) };
            // Creates the Sessions folder first so Explorer always has an existing path to open.
            sessionFolder.LinkClicked += (s, e) => { Directory.CreateDirectory(Path.Combine(dataRoot, "Sessions")); System.Diagnostics.Process.Start("explorer.exe", Path.Combine(dataRoot, "Sessions")); };
            footer.Controls.Add(sessionFolder);
            var licenseLink = new LinkLabel { Text = "Licence / Mon compte", AutoSize = true, LinkColor = Gold, Margin = new Padding(35, 7, 0, 0) };
            licenseLink.LinkClicked += (s, e) => ShowLicense();
            footer.Controls.Add(licenseLink);
            root.Controls.Add(footer, 0, 5);
            // Shows the assembly version as major.minor.build.
            updateLink.Text = "Mises à jour · v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            updateLink.AutoSize = true; updateLink.LinkColor = Gold; updateLink.Margin = new Padding(25, 7, 0, 0);
            footer.Controls.Add(updateLink);
            updateLink.LinkClicked += (s, e) => CheckUpdates(true);
            // The automatic check passes false, so it stays silent unless a newer version changes
            // the link text.
            if (!preview) Shown += (s, e) => CheckUpdates(false);

            // Toggles the connection: when connected it disconnects and returns before any
            // settings are touched.
            connect.Click += delegate {
                Guard(delegate {
                    if (capture.Connected) { capture.Disconnect(); return; }
                    capture.SelectProtocol((string)protocols.SelectedItem);
                    // The same port value is passed to both port parameters.
                    capture.Connect(address.Text.Trim(), demo.Checked, (int)port.Value, (int)port.Value);
                    // Settings are saved only after Connect returns without throwing, and never in
                    // demo mode. A failed connection or a demo session therefore leaves the saved
                    // values unchanged. A file write error is shown by Guard while the connection
                    // stays open.
                    if (!demo.Checked)
                    {
                        Directory.CreateDirectory(dataRoot);
                        File.WriteAllText(addressConfig, address.Text.Trim());
                        File.WriteAllText(portConfig, port.Value.ToString(CultureInfo.InvariantCulture));
                        File.WriteAllText(protocolConfig, (string)protocols.SelectedItem);
                    }
                });
            };
            start.Click += (s, e) => Guard(delegate {
                // Outside demo mode, a zero trial count opens the license dialog instead of
                // starting.
                if (!demo.Checked && licensing.Remaining == 0)
                {
                    ShowLicense();
                    return;
                }
                capture.Start(Path.Combine(dataRoot, "Sessions"));
                // A new session starts empty, so the grid and its index are reset together.
                displayed = 0; grid.Rows.Clear();
                session.Text = "Heure PC start : " + capture.Started.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            });
            stop.Click += (s, e) => Guard(delegate { capture.Stop(); });
            export.Click += (s, e) => Guard(delegate {
                // The suggested file name comes from the current session file. The button is only
                // enabled once FilePath is non-null.
                using (var dialog = new SaveFileDialog { Title = "Exporter la session", Filter = "Fichier CSV (*.csv)|*.csv", FileName = Path.GetFileName(capture.FilePath), OverwritePrompt = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) { capture.Export(dialog.FileName); MessageBox.Show(this, "Export enregistré :\n" + dialog.FileName, "TimeReader"); }
            });

            // Polling timer: every 200 ms UpdateView pulls new passings and messages from the
            // capture.
            refresh.Interval = 200; refresh.Tick += (s, e) => UpdateView(); refresh.Start();
            // Calls DemoPassing every 1.5 s whatever the demo checkbox says. Guard turns any
            // exception into a message box and refreshes the view after each tick.
            generator.Interval = 1500; generator.Tick += (s, e) => Guard(delegate { capture.DemoPassing(); }); generator.Start();
            if (!preview)
            {
                licenseRefresh.Interval = 60000;
                // The per-minute check starts only after the first check finishes on Shown. The
                // IsDisposed test covers a form closed during that await.
                licenseRefresh.Tick += async (s, e) => await RefreshLicense();
                Shown += async (s, e) =>
                {
                    await RefreshLicense();
                    if (!IsDisposed) licenseRefresh.Start();
                };
            }
            // Timers are stopped before the capture is disposed so that no later tick can reach a
            // disposed capture.
            FormClosing += (s, e) => { licenseRefresh.Stop(); refresh.Stop(); generator.Stop(); capture.Dispose(); if (brandImage != null) brandImage.Dispose(); };
            // Sets the initial disconnected state of the controls and texts before the form is
            // first shown.
            UpdateView();
        }

        /// <summary>
        /// Wraps an input in a 76-pixel-high panel with a small bold caption at the top and the
        /// input at y = 25. The panel is returned so the caller can add overlay labels at that same
        /// position.
        /// </summary>
        Control Field(string label, Control input, int width)
        {
            var panel = new Panel { Width = width, Height = 76, Margin = new Padding(0, 0, 12, 0) };
            panel.Controls.Add(new Label { Text = label, ForeColor = Muted, Font = new Font("Segoe UI", 8F, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) });
            input.Location = new Point(0, 25); panel.Controls.Add(input);
            return panel;
        }
        /// <summary>
        /// Gives every action button the same flat 132×40 look in the given colour.
        /// </summary>
        void SetupButton(Button b, string text, Color color)
        {
            b.Text = text; b.Width = 132; b.Height = 40; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.BackColor = color; b.ForeColor = Color.White; b.Margin = new Padding(0, 0, 10, 0); b.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Any exception from the action appears only as its message. UpdateView runs whether or
        /// not the action threw, so controls reflect whatever state change happened before the
        /// failure.
        /// </summary>
        void Guard(Action action)
        {
            try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "TimeReader — erreur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            UpdateView();
        }
        /// <summary>
        /// Fetches the latest published version; manual selects whether result dialogs appear. The
        /// busy flag and the disabled link prevent overlapping checks. All failures, including
        /// network errors, a payload over 16384 characters, a missing "version" key or a bad cast
        /// or parse, end in the catch block, which speaks only for manual checks.
        /// </summary>
        async void CheckUpdates(bool manual)
        {
            if (updateBusy) return;
            updateBusy = true; updateLink.Enabled = false;
            try
            {
                Version latest = await System.Threading.Tasks.Task.Run(() =>
                {
                    // An environment variable can replace the base address. The tick count makes
                    // every URL unique, which bypasses HTTP caches.
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create((Environment.GetEnvironmentVariable("TIMEREADER_SERVER") ?? "https://peldevik.com/") + "software/timereader-update.json?t=" + DateTime.UtcNow.Ticks);
                    // 8-second limits for the connection and for reading, and redirects are
                    // refused. The request runs inside Task.Run so the blocking calls stay off the
                    // UI thread.
                    request.Timeout = 8000; request.ReadWriteTimeout = 8000; request.AllowAutoRedirect = false;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        string payload = reader.ReadToEnd();
                        if (payload.Length > 16384) throw new InvalidDataException();
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var data = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(payload);
                        return Version.Parse((string)data["version"]);
                    }
                });
                // The form may have closed during the await, so nothing touches its controls after
                // that.
                if (IsDisposed) return;
                if (latest > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version)
                {
                    updateLink.Text = "Mise à jour disponible · " + latest.ToString(3);
                    // The installer download opens through the shell only after a manual check and
                    // a Yes answer. An automatic check only changes the link text.
                    if (manual && MessageBox.Show(this, "TimeReader " + latest.ToString(3) + " est disponible.\nTélécharger le MSI ? Arrêtez la lecture et fermez TimeReader avant de l’installer.\nVotre licence et vos sauvegardes sont conservées.", "Mise à jour TimeReader", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://peldevik.com/software/TimeReader-Setup.msi") { UseShellExecute = true });
                }
                else if (manual) MessageBox.Show(this, "TimeReader est à jour (v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + ").", "Mises à jour", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception) { if (manual && !IsDisposed) MessageBox.Show(this, "Vérification indisponible. Vérifiez votre connexion Internet et réessayez. Vous pouvez continuer à utiliser TimeReader hors ligne.", "Mises à jour", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { updateBusy = false; if (!IsDisposed) updateLink.Enabled = true; }
        }
        /// <summary>
        /// Returns a Task so the Shown handler can await the first check before starting the timer.
        /// </summary>
        async System.Threading.Tasks.Task RefreshLicense()
        {
            if (licenseCheckBusy) return;
            licenseCheckBusy = true;
            try
            {
                // A true result means this machine's license was revoked. In that case a running
                // non-demo reading is stopped and the prompt flag is cleared, so UpdateView may
                // offer the license dialog again.
                bool revoked = await licensing.RefreshOnline();
                if (IsDisposed) return;
                if (revoked)
                {
                    if (capture.Running && !demo.Checked) capture.Stop();
                    licensePromptShown = false;
                    UpdateView();
                    MessageBox.Show(this, "Ce poste a été déconnecté depuis votre espace client. La lecture est arrêtée. Vos passages restent enregistrés et exportables.", "TimeReader — poste déconnecté", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            // La déconnexion internet ne doit pas interrompre une lecture déjà autorisée.
            catch (Exception ex) { if (!IsDisposed) log.AppendText("Vérification licence : " + ex.Message + Environment.NewLine); }
            finally { licenseCheckBusy = false; }
        }
        /// <summary>
        /// Modal, so the caller waits until the dialog closes. The prompt flag is cleared only when
        /// the dialog leaves a valid license.
        /// </summary>
        void ShowLicense()
        {
            using (var dialog = new LicenseDialog(licensing)) dialog.ShowDialog(this);
            if (licensing.Licensed) licensePromptShown = false;
            UpdateView();
        }
        /// <summary>
        /// Derives all control states and texts from the capture and license state. It is safe to
        /// call repeatedly, and Guard and the 200 ms timer both do.
        /// </summary>
        void UpdateView()
        {
            connect.Text = capture.Connected ? "Déconnecter" : "Connecter";
            address.ReadOnly = capture.Connected;
            // While connected, protocol, port and demo are locked and the address turns read-only,
            // because these values were passed to Connect.
            demo.Enabled = port.Enabled = protocols.Enabled = !capture.Connected;
            protocols.Visible = port.Visible = !capture.Connected;
            selectedProtocol.Visible = selectedPort.Visible = capture.Connected;
            selectedProtocol.Text = (string)protocols.SelectedItem;
            selectedPort.Text = port.Value.ToString(CultureInfo.InvariantCulture);
            // Start needs a live, non-faulted connection with no reading under way.
            start.Enabled = capture.Connected && !capture.Running && !capture.Faulted;
            stop.Enabled = capture.Running;
            export.Enabled = capture.FilePath != null;
            // A fault overrides every other state. For example, with demo on, connected and
            // running, the text reads "DÉMONSTRATION • Start envoyé • en attente / réception".
            state.Text = (capture.Faulted ? "ERREUR • déconnectez puis reconnectez" : (demo.Checked ? "DÉMONSTRATION • " : "") + (capture.Running ? "Start envoyé • en attente / réception" : (capture.Connected ? "UDP prêt • lecture arrêtée" : "Déconnecté")));
            // The trial total of 20 is fixed in this text; only the remaining count comes from the
            // license manager.
            counter.Text = capture.Count + " passage(s) enregistré(s) • " + (licensing.Licensed ? "Licence activée" : "Essai : " + licensing.Remaining + " / 20 restants");
            // The dialog is queued with BeginInvoke so it opens after the current handler or tick
            // returns, not nested inside UpdateView.
            if (capture.LicenseRequired && !licensing.Licensed && !licensePromptShown)
            { licensePromptShown = true; BeginInvoke(new Action(delegate { if (!IsDisposed) ShowLicense(); })); }
            // If the capture now holds fewer passings than were shown, a new session has begun, so
            // the grid is rebuilt from zero.
            if (displayed > capture.Count) { displayed = 0; grid.Rows.Clear(); }
            // Snapshot returns the passings from index displayed onward; each one becomes one grid
            // row.
            Passing[] incoming = capture.Snapshot(displayed);
            foreach (Passing p in incoming) { grid.Rows.Add(p.Fields()); displayed++; }
            while (grid.Rows.Count > 2000) grid.Rows.RemoveAt(0);
            // The grid scrolls to the bottom only when new rows arrived, so otherwise the user's
            // scroll position is kept.
            if (incoming.Length > 0 && grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = grid.Rows.Count - 1;
            foreach (string message in capture.DrainMessages()) log.AppendText(message + Environment.NewLine);
            // Trims the log once it passes 18000 characters, keeping the last 12000. At 18500 the
            // first 6500 are dropped.
            if (log.TextLength > 18000) log.Text = log.Text.Substring(log.TextLength - 12000);
        }

        /// <summary>
        /// Renders a demo session with eight passings to path, then the disconnected settings view
        /// to a "-settings" PNG in the same folder, and closes the form.
        /// </summary>
        public void Preview(string path)
        {
            demo.Checked = true;
            capture.SelectProtocol((string)protocols.SelectedItem);
            capture.Connect("", true, (int)port.Value, (int)port.Value);
            capture.Start(Path.Combine(Path.GetTempPath(), "TimeReader-preview"));
            for (int i = 0; i < 8; i++) capture.DemoPassing();
            session.Text = "Heure PC start : " + capture.Started.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            // DoEvents lets the form lay out and paint before DrawToBitmap copies the whole
            // window, frame included.
            Show(); Application.DoEvents(); UpdateView();
            using (var bitmap = new Bitmap(Width, Height))
            {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                bitmap.Save(path);
            }
            // Disconnecting shows the editable settings fields again for the second capture.
            capture.Disconnect(); demo.Checked = false; UpdateView(); Application.DoEvents();
            using (var bitmap = new Bitmap(Width, Height))
            {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                bitmap.Save(Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "-settings.png"));
            }
            Close();
        }
    }
}
