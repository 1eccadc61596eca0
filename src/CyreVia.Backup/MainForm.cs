/*
 * Builds the main window and tray icon of a Windows backup client and connects them to the
 * injected config store, API client, backup engine and diagnostics reporter. Until the stored
 * config holds a protected token, the setup card is shown, where the user registers the device and
 * picks folders. After that, the dashboard card shows live engine status, the schedule, the
 * folders and the startup option. Most user actions write through _store.Update and then call
 * LoadConfigurationIntoControls, which re-reads the config and repaints the controls while
 * _updatingControls keeps the change handlers from writing back. Engine status and shutdown events
 * reach the form as events and are marshalled to the UI thread, and once the device is associated
 * a user close hides the window to the tray instead of closing it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyreVia.Backup.Core;

namespace CyreVia.Backup;

/// <summary>
/// Owns the tray icon, the application icon, the header bitmap and two engine event subscriptions,
/// and releases all of them in Dispose.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Palette shared by the builders, ApplyTheme, UpdateShutdownButton and the status handlers.
    /// ApplyTheme compares a button's BackColor with Accent by value to recognise primary buttons,
    /// so a button gets the primary look only if its colour is set to Accent before theming runs.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(11, 17, 23);
    private static readonly Color Surface = Color.FromArgb(20, 29, 38);
    private static readonly Color SurfaceRaised = Color.FromArgb(25, 37, 48);
    private static readonly Color Border = Color.FromArgb(43, 59, 72);
    private static readonly Color TextPrimary = Color.FromArgb(235, 242, 247);
    private static readonly Color TextMuted = Color.FromArgb(153, 170, 183);
    private static readonly Color Accent = Color.FromArgb(47, 199, 170);
    private static readonly Color Warning = Color.FromArgb(255, 183, 77);

    /// <summary>
    /// The form keeps no cached copy of the config. Every decision re-reads it through _store.Read,
    /// and every change goes through _store.Update.
    /// </summary>
    private readonly ConfigStore _store;
    private readonly CyreViaApi _api;
    private readonly BackupEngine _engine;
    private readonly AppDiagnostics _diagnostics;
    /// <summary>
    /// _appIcon serves both the form and the tray, and _brandImage is a bitmap made from it for the
    /// header. Both are disposed in Dispose.
    /// </summary>
    private readonly Icon _appIcon;
    private readonly Bitmap _brandImage;
    /// <summary>
    /// Read only in the Shown handler, where it hides the window at launch if the device is already
    /// associated.
    /// </summary>
    private readonly bool _startHidden;
    private readonly Panel _setupPanel;
    private readonly Panel _dashboardPanel;
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _trayPause;
    /// <summary>
    /// Set only by ExitApplication. While it is false, OnFormClosing turns a user close of an
    /// associated device into hiding to the tray.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// True while LoadConfigurationIntoControls assigns values. The SelectedIndexChanged,
    /// ValueChanged and CheckedChanged events that these assignments raise then return early and do
    /// not write the same values back to the store.
    /// </summary>
    private bool _updatingControls;
    /// <summary>
    /// Becomes true only after ShutdownManager.Schedule succeeds, and stays true until the user
    /// cancels. It takes precedence over the engine's shutdown-after-run request in both
    /// UpdateShutdownButton and ToggleShutdownAfterBackupAsync.
    /// </summary>
    private bool _shutdownScheduled;

    private readonly TextBox _username = new();
    private readonly TextBox _password = new();
    private readonly TextBox _deviceName = new();
    /// <summary>
    /// The setup list holds plain path strings. The dashboard list holds FolderRow items, so
    /// removal can find a folder by its Id.
    /// </summary>
    private readonly ListBox _setupFolders = new();
    private readonly ListBox _dashboardFolders = new();
    private readonly Button _associateButton = new();
    private readonly Button _runButton = new();
    private readonly Button _pauseButton = new();
    private readonly Label _deviceLabel = new();
    private readonly Label _statusLabel = new();
    private readonly Label _lastRunLabel = new();
    private readonly Label _countsLabel = new();
    private readonly Label _diagnosticStatus = new();
    private readonly ProgressBar _progress = new();
    private readonly Button _shutdownButton = new();
    private readonly CheckBox _startWithWindows = new();
    private readonly ComboBox _scheduleSelect = new();
    private readonly NumericUpDown _customIntervalMinutes = new();
    private readonly FlowLayoutPanel _customIntervalRow = new();
    private readonly Label _scheduleHint = new();

    /// <summary>
    /// Construction order matters. Both panels exist before ApplyTheme walks the control tree. The
    /// engine handlers are attached before _engine.Start, so no early status is missed.
    /// LoadConfigurationIntoControls runs last because it reads the engine's CurrentStatus and sets
    /// the shutdown button's flat border colour, which only shows once ApplyTheme has made the
    /// button flat.
    /// </summary>
    public MainForm(
        ConfigStore store,
        CyreViaApi api,
        BackupEngine engine,
        AppDiagnostics diagnostics,
        bool startHidden)
    {
        _store = store;
        _api = api;
        _engine = engine;
        _diagnostics = diagnostics;
        _startHidden = startHidden;
        _appIcon = LoadApplicationIcon();
        // ToBitmap produces a separate image, so the header can show it while _appIcon remains in
        // use by the form and the tray.
        _brandImage = _appIcon.ToBitmap();

        Text = "CyreVia Backup";
        Icon = _appIcon;
        Width = 940;
        Height = 820;
        MinimumSize = new Size(900, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Background;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;

        // Two rows: a fixed 92-pixel header, and a content area that takes the remaining height.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            Padding = new Padding(34, 28, 34, 28)
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(BuildHeader(), 0, 0);

        // Both cards are docked to fill the same panel, and only one is visible at a time.
        // LoadConfigurationIntoControls and ShowSetup choose which one.
        var content = new Panel { Dock = DockStyle.Fill };
        _setupPanel = BuildSetupPanel();
        _dashboardPanel = BuildDashboardPanel();
        content.Controls.Add(_setupPanel);
        content.Controls.Add(_dashboardPanel);
        root.Controls.Add(content, 0, 1);
        Controls.Add(root);
        ApplyTheme(this);

        // The tray menu repeats the main actions so they still work while the window is hidden.
        // Its pause item is kept in _trayPause so the text can follow the paused state.
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Abrir CyreVia Backup", null, (_, _) => ShowWindow());
        // RunBackupFromUiAsync catches failures from RunNowAsync and reports them itself, so this
        // async menu handler does not pass those failures into the message loop.
        trayMenu.Items.Add("Fazer backup agora", null, async (_, _) => await RunBackupFromUiAsync());
        _trayPause = new ToolStripMenuItem("Pausar backup", null, (_, _) => TogglePause());
        trayMenu.Items.Add(_trayPause);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Sair", null, (_, _) => ExitApplication());

        _tray = new NotifyIcon
        {
            Icon = _appIcon,
            Text = "CyreVia Backup",
            Visible = true,
            ContextMenuStrip = trayMenu
        };
        _tray.DoubleClick += (_, _) => ShowWindow();
        _engine.StatusChanged += OnEngineStatus;
        _engine.ShutdownRequested += OnShutdownRequested;
        _engine.Start();
        LoadConfigurationIntoControls();
        // Hiding waits until Shown, after the window has appeared once. A device without a token
        // stays visible even when startHidden is set, because setup needs the window.
        Shown += (_, _) =>
        {
            if (_startHidden && IsAssociated())
            {
                HideToTray();
            }
        };
    }

    /// <summary>
    /// Uses absolute positions: the 56-pixel logo sits at the left edge, and the title and subtitle
    /// start at x 72 and x 74 to clear it.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill };
        var logo = new PictureBox
        {
            Image = _brandImage,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(56, 56),
            Location = new Point(0, 2)
        };
        var title = new Label
        {
            Text = "CyreVia Backup",
            Font = new Font("Segoe UI Semibold", 24F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(72, 0)
        };
        var subtitle = new Label
        {
            Text = "Os teus ficheiros, guardados automaticamente e sem abrir o browser.",
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(74, 51)
        };
        header.Controls.Add(logo);
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        return header;
    }

    /// <summary>
    /// The setup card only collects input, and nothing is stored until AssociateAsync succeeds. The
    /// text boxes and the folder list are fields, so LoadConfigurationIntoControls can prefill them
    /// when the user returns through the account button.
    /// </summary>
    private Panel BuildSetupPanel()
    {
        var card = CardPanel();
        var layout = VerticalLayout();
        layout.Controls.Add(Heading("Associar este computador"));
        layout.Controls.Add(Muted("Introduz a conta CyreVia uma única vez. A password não fica guardada no computador."));
        _username.PlaceholderText = "Utilizador";
        _password.PlaceholderText = "Password";
        // Masks the typed characters. The value is read only in AssociateAsync, which clears the
        // box after a successful registration.
        _password.UseSystemPasswordChar = true;
        _deviceName.PlaceholderText = "Nome deste computador";
        layout.Controls.Add(Field("Utilizador CyreVia", _username));
        layout.Controls.Add(Field("Password", _password));
        layout.Controls.Add(Field("Nome do computador", _deviceName));
        var foldersLabel = Heading("Pastas incluídas");
        foldersLabel.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
        layout.Controls.Add(foldersLabel);
        _setupFolders.Height = 112;
        _setupFolders.HorizontalScrollbar = true;
        layout.Controls.Add(_setupFolders);
        var folderButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        folderButtons.Controls.Add(ActionButton("Adicionar pasta", (_, _) => AddSetupFolder(), false));
        folderButtons.Controls.Add(ActionButton("Remover", (_, _) => RemoveSetupFolder(), false));
        layout.Controls.Add(folderButtons);
        _associateButton.Text = "Associar e começar o backup";
        _associateButton.AutoSize = true;
        _associateButton.Padding = new Padding(14, 7, 14, 7);
        _associateButton.BackColor = Accent;
        // AssociateAsync handles its own errors and restores this button's text and enabled state
        // in its finally block.
        _associateButton.Click += async (_, _) => await AssociateAsync();
        layout.Controls.Add(_associateButton);
        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// A 218-pixel status card spans the top. Below it, a two-by-two grid puts the schedule card
    /// over the account card in the 41 percent left column, and the folder card spans both rows of
    /// the 59 percent right column. Children use fixed positions, and each card's Resize handler
    /// stretches widths and moves the controls pinned to the bottom.
    /// </summary>
    private Panel BuildDashboardPanel()
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Background };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 218));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var status = SectionCard();
        status.Margin = new Padding(0, 0, 0, 12);
        _deviceLabel.Location = new Point(24, 20);
        _deviceLabel.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);
        _deviceLabel.ForeColor = TextMuted;
        _deviceLabel.AutoSize = true;
        status.Controls.Add(_deviceLabel);
        _statusLabel.Text = "Pronto para proteger os teus ficheiros";
        _statusLabel.Location = new Point(24, 47);
        _statusLabel.Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold);
        _statusLabel.ForeColor = Accent;
        _statusLabel.AutoSize = true;
        status.Controls.Add(_statusLabel);
        _countsLabel.Text = "Nenhuma execução ativa";
        _countsLabel.Location = new Point(25, 84);
        _countsLabel.ForeColor = TextMuted;
        _countsLabel.AutoSize = true;
        status.Controls.Add(_countsLabel);
        _lastRunLabel.Location = new Point(25, 104);
        _lastRunLabel.ForeColor = TextMuted;
        _lastRunLabel.AutoSize = true;
        status.Controls.Add(_lastRunLabel);
        _progress.Location = new Point(25, 130);
        // This is only the starting width; the status card's Resize handler sets the width
        // actually used.
        _progress.Width = 100;
        _progress.Height = 8;
        _progress.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        _progress.Style = ProgressBarStyle.Continuous;
        status.Controls.Add(_progress);
        var actions = new FlowLayoutPanel
        {
            AutoSize = false,
            FlowDirection = FlowDirection.LeftToRight,
            Location = new Point(19, 148),
            Height = 56,
            WrapContents = true
        };
        _runButton.Text = "Fazer backup agora";
        _runButton.AutoSize = true;
        _runButton.Padding = new Padding(12, 6, 12, 6);
        _runButton.BackColor = Accent;
        _runButton.Click += async (_, _) => await RunBackupFromUiAsync();
        _pauseButton.Text = "Pausar";
        _pauseButton.AutoSize = true;
        _pauseButton.Padding = new Padding(12, 6, 12, 6);
        _pauseButton.Click += (_, _) => TogglePause();
        _shutdownButton.Text = "Desligar o PC quando o backup acabar";
        _shutdownButton.AutoSize = true;
        _shutdownButton.Padding = new Padding(12, 6, 12, 6);
        _shutdownButton.Click += async (_, _) => await ToggleShutdownAfterBackupAsync();
        actions.Controls.Add(_runButton);
        actions.Controls.Add(_pauseButton);
        actions.Controls.Add(_shutdownButton);
        status.Controls.Add(actions);
        // Widths follow the card, with a floor of 100 pixels. For a client width of 600, the
        // status label wraps at 550 and the progress bar is 550 wide. The button row is 562 wide
        // from x 19, which leaves a right margin of 19.
        status.Resize += (_, _) =>
        {
            _statusLabel.MaximumSize = new Size(Math.Max(100, status.ClientSize.Width - 50), 0);
            _progress.Width = Math.Max(100, status.ClientSize.Width - 50);
            actions.Width = Math.Max(100, status.ClientSize.Width - 38);
        };
        layout.Controls.Add(status, 0, 0); // 0,0 full width

        var settings = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41F));
        settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 59F));
        settings.RowStyles.Add(new RowStyle(SizeType.Percent, 43F));
        settings.RowStyles.Add(new RowStyle(SizeType.Percent, 57F));

        var schedule = SectionCard();
        schedule.Margin = new Padding(0, 0, 7, 7);
        var scheduleTitle = Heading("Quando fazer backup");
        scheduleTitle.Location = new Point(24, 20);
        schedule.Controls.Add(scheduleTitle);
        _scheduleSelect.DropDownStyle = ComboBoxStyle.DropDownList;
        _scheduleSelect.Width = 100;
        _scheduleSelect.Location = new Point(25, 57);
        // The combo box holds ScheduleChoice records and displays each one's Label through
        // ToString. ChangeScheduleSetting casts SelectedItem back to read Mode, Minutes and
        // Custom.
        foreach (var choice in ScheduleChoices)
        {
            _scheduleSelect.Items.Add(choice);
        }
        _scheduleSelect.SelectedIndexChanged += (_, _) => ChangeScheduleSetting();
        schedule.Controls.Add(_scheduleSelect);
        _customIntervalRow.AutoSize = true;
        _customIntervalRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _customIntervalRow.FlowDirection = FlowDirection.LeftToRight;
        _customIntervalRow.WrapContents = false;
        _customIntervalRow.Location = new Point(25, 88);
        var before = new Label { Text = "A cada", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
        // NumericUpDown throws ArgumentOutOfRangeException for a Value outside Minimum and
        // Maximum. Any minutes assigned during a reload must therefore lie between 1 and
        // BackupSchedule.MaximumIntervalMinutes.
        _customIntervalMinutes.Minimum = 1;
        _customIntervalMinutes.Maximum = BackupSchedule.MaximumIntervalMinutes;
        _customIntervalMinutes.Value = BackupSchedule.DefaultIntervalMinutes;
        _customIntervalMinutes.Width = 90;
        // Editing the minutes runs the same handler as picking a choice. While a preset is
        // selected, that handler ignores this box and saves the preset's minutes again.
        _customIntervalMinutes.ValueChanged += (_, _) => ChangeScheduleSetting();
        var after = new Label { Text = "minutos", AutoSize = true, Margin = new Padding(6, 8, 0, 0) };
        _customIntervalRow.Controls.Add(before);
        _customIntervalRow.Controls.Add(_customIntervalMinutes);
        _customIntervalRow.Controls.Add(after);
        schedule.Controls.Add(_customIntervalRow);
        // UpdateSchedulePresentation sets the vertical position: y 98 sits under the combo box,
        // and y 125 sits under the visible custom-minutes row.
        _scheduleHint.AutoSize = false;
        _scheduleHint.Size = new Size(100, 60);
        _scheduleHint.ForeColor = TextMuted;
        _scheduleHint.Location = new Point(25, 98);
        schedule.Controls.Add(_scheduleHint);
        // The hint fills the card down to a 20-pixel bottom margin. For a card 250 pixels high
        // with the hint at y 98, the hint height is 250 - 98 - 20 = 132, and it never goes below
        // 34.
        schedule.Resize += (_, _) =>
        {
            _scheduleSelect.Width = Math.Max(100, schedule.ClientSize.Width - 50);
            _scheduleHint.Width = Math.Max(100, schedule.ClientSize.Width - 50);
            _scheduleHint.Height = Math.Max(34, schedule.ClientSize.Height - _scheduleHint.Top - 20);
        };
        settings.Controls.Add(schedule, 0, 0);

        var folders = SectionCard();
        folders.Margin = new Padding(7, 0, 0, 0);
        var foldersTitle = Heading("Pastas protegidas");
        foldersTitle.Location = new Point(24, 20);
        folders.Controls.Add(foldersTitle);
        var foldersHint = Muted("Mantemos a estrutura original. Pastas temporárias, caches e ficheiros do sistema são ignorados.");
        foldersHint.Location = new Point(25, 51);
        folders.Controls.Add(foldersHint);
        _dashboardFolders.Location = new Point(25, 105);
        _dashboardFolders.Size = new Size(100, 100);
        _dashboardFolders.HorizontalScrollbar = true;
        folders.Controls.Add(_dashboardFolders);
        var folderActions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Location = new Point(19, 100) };
        folderActions.Controls.Add(ActionButton("Adicionar pasta", (_, _) => AddDashboardFolder(), false));
        folderActions.Controls.Add(ActionButton("Remover", (_, _) => RemoveDashboardFolder(), false));
        folders.Controls.Add(folderActions);
        // The buttons are pinned 18 pixels above the bottom, but no higher than y 130, and the
        // list fills the space above them less 12 pixels, with a minimum of 80. For a client
        // height of 400 and a button row 40 high, the buttons sit at 342 and the list is 342 - 105
        // - 12 = 225 high.
        folders.Resize += (_, _) =>
        {
            foldersHint.MaximumSize = new Size(Math.Max(100, folders.ClientSize.Width - 50), 0);
            folderActions.Top = Math.Max(130, folders.ClientSize.Height - folderActions.Height - 18);
            _dashboardFolders.Width = Math.Max(100, folders.ClientSize.Width - 50);
            _dashboardFolders.Height = Math.Max(80, folderActions.Top - _dashboardFolders.Top - 12);
        };
        settings.Controls.Add(folders, 1, 0);
        // Spanning both rows lets the folder list use the full height on the right side, while
        // schedule and account share the left side.
        settings.SetRowSpan(folders, 2);

        var account = SectionCard();
        account.Margin = new Padding(0, 7, 7, 0);
        _startWithWindows.Text = "Iniciar automaticamente com o Windows";
        _startWithWindows.AutoSize = true;
        _startWithWindows.Location = new Point(25, 20);
        // ChangeStartupSetting ignores this event during reloads, so only a user click changes the
        // Windows startup registration.
        _startWithWindows.CheckedChanged += (_, _) => ChangeStartupSetting();
        account.Controls.Add(_startWithWindows);
        // WrapContents lets the three buttons move onto a second line when the card is narrow. The
        // 78-pixel height leaves room for two lines.
        var buttons = new FlowLayoutPanel { AutoSize = false, FlowDirection = FlowDirection.LeftToRight, Location = new Point(19, 48), Width = 100, Height = 78, WrapContents = true };
        buttons.Controls.Add(ActionButton("Conta", (_, _) => ShowSetup(), false));
        buttons.Controls.Add(ActionButton("Ver logs", (_, _) => OpenDiagnostics(), false));
        buttons.Controls.Add(ActionButton("Enviar logs", async (_, _) => await SendDiagnosticsNowAsync(), false));
        account.Controls.Add(buttons);
        _diagnosticStatus.Text = "Os diagnósticos são enviados automaticamente para o EPYC, sem conteúdo dos ficheiros.";
        _diagnosticStatus.ForeColor = TextMuted;
        _diagnosticStatus.AutoSize = false;
        _diagnosticStatus.Size = new Size(100, 48);
        _diagnosticStatus.Location = new Point(25, 138);
        account.Controls.Add(_diagnosticStatus);
        account.Resize += (_, _) =>
        {
            buttons.Width = Math.Max(100, account.ClientSize.Width - 38);
            _diagnosticStatus.Top = Math.Max(128, account.ClientSize.Height - _diagnosticStatus.Height - 18);
            _diagnosticStatus.Width = Math.Max(100, account.ClientSize.Width - 50);
        };
        settings.Controls.Add(account, 0, 1);
        layout.Controls.Add(settings, 0, 1);

        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Shared by the run button, the tray item, association, folder adding and the shutdown toggle.
    /// A failure from RunNowAsync is reported to diagnostics and shown in a dialog rather than
    /// rethrown, which is why several callers discard the returned task.
    /// </summary>
    private async Task RunBackupFromUiAsync()
    {
        try
        {
            await _engine.RunNowAsync();
        }
        catch (Exception ex)
        {
            _diagnostics.Report("error", "manual_backup_action_failed", "The manual backup action failed.", ex);
            MessageBox.Show("Não foi possível iniciar o backup. O diagnóstico foi enviado automaticamente.", "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Cycles through three states. If a shutdown is already scheduled, it cancels that. If
    /// shutdown-after-run is pending, it withdraws the request. Otherwise it arms the request. Each
    /// branch refreshes the button so its text names the next action.
    /// </summary>
    private async Task ToggleShutdownAfterBackupAsync()
    {
        if (_shutdownScheduled)
        {
            try
            {
                // _shutdownScheduled is cleared only after Cancel returns. If Cancel throws, the
                // flag stays true and the button keeps offering to cancel.
                ShutdownManager.Cancel();
                _shutdownScheduled = false;
                _diagnostics.Report("info", "shutdown_aborted", "Scheduled Windows shutdown was cancelled by the user.");
                _statusLabel.Text = "Desligamento cancelado. O computador vai continuar ligado.";
                UpdateShutdownButton();
            }
            catch (Exception ex)
            {
                _diagnostics.Report("error", "shutdown_abort_failed", "Windows did not cancel the scheduled shutdown.", ex);
                MessageBox.Show(ex.Message, "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return;
        }

        // A shutdown was requested but has not been scheduled yet, so the backup is still pending
        // or running, and this branch withdraws the request.
        if (_engine.ShutdownAfterRunRequested)
        {
            _engine.RequestShutdownAfterRun(false);
            _statusLabel.Text = "Desligamento automático desativado para este backup.";
            UpdateShutdownButton();
            return;
        }

        // Arms the request and, when nothing is running, starts a backup so the request has a run
        // to follow. If a run is already going, the request applies to that run.
        _engine.RequestShutdownAfterRun(true);
        _statusLabel.Text = "O PC vai desligar uma única vez quando este backup terminar.";
        UpdateShutdownButton();
        if (!_engine.CurrentStatus.Running)
        {
            await RunBackupFromUiAsync();
        }
    }

    /// <summary>
    /// Raised by the engine, possibly on another thread, so the work is always posted with
    /// BeginInvoke. The disposal check avoids posting to a form that is being torn down.
    /// </summary>
    private void OnShutdownRequested()
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        try
        {
            BeginInvoke(() =>
            {
                try
                {
                    // _shutdownScheduled is set only after Schedule returns. If Schedule throws,
                    // the catch keeps the flag false, so the button never offers to cancel a
                    // shutdown that was not set.
                    ShutdownManager.Schedule();
                    _shutdownScheduled = true;
                    _diagnostics.Report("info", "shutdown_scheduled", "Windows shutdown was scheduled after backup completion.");
                    _statusLabel.Text = "Backup terminado. O PC desliga dentro de 60 segundos.";
                    _statusLabel.ForeColor = Warning;
                    UpdateShutdownButton();
                    _tray.ShowBalloonTip(10_000, "Backup terminado", "O PC desliga dentro de 60 segundos. Abre a app para cancelar.", ToolTipIcon.Info);
                }
                catch (Exception ex)
                {
                    _diagnostics.Report("error", "shutdown_schedule_failed", "Windows did not schedule shutdown.", ex);
                    _shutdownScheduled = false;
                    UpdateShutdownButton();
                    MessageBox.Show(ex.Message, "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
        }
        catch (InvalidOperationException)
        {
            // The form is closing after the handle was obtained but before UI dispatch.
        }
    }

    /// <summary>
    /// Derives the button from two flags, checking _shutdownScheduled first. A scheduled shutdown
    /// shows the cancel text, a pending engine request shows the opt-out text, and otherwise the
    /// default offer appears. Either flag switches the background and border to the warning
    /// colours.
    /// </summary>
    private void UpdateShutdownButton()
    {
        _shutdownButton.Text = _shutdownScheduled
            ? "Cancelar desligamento (60 s)"
            : _engine.ShutdownAfterRunRequested
                ? "Não desligar no fim"
            : "Desligar o PC quando o backup acabar";
        _shutdownButton.BackColor = _shutdownScheduled || _engine.ShutdownAfterRunRequested
            ? Color.FromArgb(86, 61, 25)
            : Color.FromArgb(25, 38, 47);
        _shutdownButton.FlatAppearance.BorderColor = _shutdownScheduled || _engine.ShutdownAfterRunRequested ? Warning : Accent;
    }

    /// <summary>
    /// Creates the log folder and an empty log file when they are missing, so Explorer's /select
    /// switch has an existing file to highlight. The quotes keep a path containing spaces as a
    /// single argument.
    /// </summary>
    private void OpenDiagnostics()
    {
        try
        {
            var logPath = _diagnostics.LocalLogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            if (!File.Exists(logPath))
            {
                File.WriteAllText(logPath, string.Empty);
            }

            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{logPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _diagnostics.Report("error", "open_diagnostics_failed", "The local diagnostics folder could not be opened.", ex);
            MessageBox.Show(ex.Message, "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// FlushNowAsync reports success as a bool. When it returns false, the text says the entries
    /// stay on disk, and the colour changes to Warning.
    /// </summary>
    private async Task SendDiagnosticsNowAsync()
    {
        _diagnosticStatus.Text = "A enviar diagnósticos…";
        var sent = await _diagnostics.FlushNowAsync();
        _diagnosticStatus.Text = sent
            ? "Diagnósticos enviados ao EPYC."
            : "Ficam guardados localmente e serão reenviados quando houver ligação.";
        _diagnosticStatus.ForeColor = sent ? Accent : Warning;
    }

    /// <summary>
    /// Validates the form, registers with the server URL and install id already in the config, and
    /// keeps the returned token only in protected form. It then writes account, folders and flags
    /// in one Update call. Startup registration, clearing the password, the reload and the first
    /// backup all follow that write. The reload switches to the dashboard because a token now
    /// exists.
    /// </summary>
    private async Task AssociateAsync()
    {
        var username = _username.Text.Trim();
        var password = _password.Text;
        var deviceName = _deviceName.Text.Trim();
        // Folders that no longer exist are dropped, and entries that differ only by case collapse
        // to the first. For example, C:\Docs, c:\docs and a missing C:\Gone become just C:\Docs.
        var folders = _setupFolders.Items.Cast<string>()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The password is tested only for being blank and is passed untrimmed, so any spaces at
        // its ends reach the API as typed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(deviceName))
        {
            MessageBox.Show("Preenche o utilizador, a password e o nome do computador.", "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (folders.Count == 0)
        {
            MessageBox.Show("Escolhe pelo menos uma pasta para guardar.", "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Disabled while the request is pending so a second click cannot start another
        // registration. The finally block re-enables it whether registration worked or not.
        _associateButton.Enabled = false;
        _associateButton.Text = "A associar…";
        try
        {
            var current = _store.Read();
            // With CancellationToken.None the request cannot be cancelled from the UI; it runs
            // until the API call completes or throws.
            var registration = await _api.RegisterAsync(current.ServerUrl, username, password, deviceName, current.InstallId, CancellationToken.None);
            var protectedToken = _store.ProtectToken(registration.Token);
            // Replaces the whole folder list, so any previously stored folder missing from the
            // setup list is dropped. It also unpauses and turns startup on, and labels each folder
            // with its directory name passed through BackupRules.SafeLabel.
            _store.Update(config =>
            {
                config.Username = registration.Username;
                config.DeviceName = deviceName;
                config.ProtectedToken = protectedToken;
                config.Paused = false;
                config.StartWithWindows = true;
                config.Folders = folders.Select(path => new BackupFolder
                {
                    Path = path,
                    Label = BackupRules.SafeLabel(new DirectoryInfo(path).Name)
                }).ToList();
            });
            // Brings the Windows startup registration in line with the StartWithWindows value just
            // written to the config.
            StartupManager.SetEnabled(true);
            _password.Clear();
            _diagnostics.Report("info", "device_associated", "This Windows device was associated with CyreVia.");
            LoadConfigurationIntoControls();
            // The task is discarded because RunBackupFromUiAsync reports its own failures.
            _ = RunBackupFromUiAsync();
        }
        catch (Exception ex)
        {
            _diagnostics.Report("error", "device_association_failed", "The Windows device could not be associated.", ex);
            MessageBox.Show("Não foi possível associar: " + ex.Message, "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _associateButton.Enabled = true;
            _associateButton.Text = "Associar e começar o backup";
        }
    }

    /// <summary>
    /// The one place that turns the stored config and the engine's current status into control
    /// state. It runs at construction, after each write so the controls show what was saved, and
    /// after a failed write so they return to the stored values.
    /// </summary>
    private void LoadConfigurationIntoControls()
    {
        var config = _store.Read();
        _updatingControls = true;
        _username.Text = config.Username;
        _deviceName.Text = config.DeviceName;
        _setupFolders.Items.Clear();
        foreach (var folder in config.Folders)
        {
            _setupFolders.Items.Add(folder.Path);
        }
        _dashboardFolders.Items.Clear();
        foreach (var folder in config.Folders)
        {
            _dashboardFolders.Items.Add(new FolderRow(folder.Id, folder.Path));
        }
        _deviceLabel.Text = config.DeviceName + " · " + config.Username;
        _lastRunLabel.Text = config.LastRunUtc.HasValue
            ? $"Último backup: {config.LastRunUtc.Value.ToLocalTime():g}"
            : "Ainda sem backup concluído.";
        var mode = BackupSchedule.NormalizeMode(config.ScheduleMode);
        var minutes = BackupSchedule.NormalizeIntervalMinutes(config.IntervalMinutes);
        // Interval presets match on both mode and minutes. Manual and startup match on mode alone.
        // An interval length with no preset, such as 45, falls through to the custom choice, and
        // so does any interval while the custom choice is selected, so its minutes can be set.
        var keepCustom = mode == BackupSchedule.Interval && _scheduleSelect.SelectedItem is ScheduleChoice { Custom: true };
        // On the first load SelectedItem is null, so keepCustom is false. Mode Interval with 180
        // minutes picks the three-hour preset, and mode Manual picks the manual choice whatever
        // the stored minutes are.
        var currentChoice = keepCustom ? null : ScheduleChoices.FirstOrDefault(choice =>
            choice.Mode == mode && (choice.Mode != BackupSchedule.Interval || choice.Minutes == minutes));
        // Single needs exactly one Custom entry in ScheduleChoices, and any other count makes it
        // throw here.
        currentChoice ??= ScheduleChoices.Single(choice => choice.Custom);
        // Setting Value and SelectedItem raises their change events. ChangeScheduleSetting
        // refreshes the hint and then returns, because _updatingControls is set.
        _customIntervalMinutes.Value = minutes;
        _scheduleSelect.SelectedItem = currentChoice;
        UpdateSchedulePresentation(currentChoice, minutes);
        _startWithWindows.Checked = config.StartWithWindows;
        // Startup mode locks the checkbox because ChangeScheduleSetting has already forced Windows
        // startup on for that mode.
        _startWithWindows.Enabled = mode != BackupSchedule.Startup;
        _pauseButton.Text = config.Paused ? "Retomar" : "Pausar";
        _trayPause.Text = config.Paused ? "Retomar backup" : "Pausar backup";
        // A running backup keeps showing what the engine reports, even when paused. An idle engine
        // resets to the ready text, and any other phase leaves the labels to OnEngineStatus.
        if (config.Paused && !_engine.CurrentStatus.Running)
        {
            _statusLabel.Text = "Backup em pausa";
            _statusLabel.ForeColor = Warning;
            _countsLabel.Text = "Retoma quando quiseres continuar a proteger os ficheiros.";
            _runButton.Enabled = false;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
        }
        else if (_engine.CurrentStatus.Phase == BackupPhases.Idle)
        {
            _statusLabel.Text = "Pronto para proteger os teus ficheiros";
            _statusLabel.ForeColor = Accent;
            _countsLabel.Text = "Nenhuma execução ativa";
            _runButton.Enabled = true;
        }

        UpdateShutdownButton();
        _updatingControls = false;

        // The token alone decides which card appears, so a reload after ShowSetup returns to the
        // dashboard whenever a token exists.
        _setupPanel.Visible = !IsAssociated(config);
        _dashboardPanel.Visible = IsAssociated(config);
        _dashboardPanel.BringToFront();
    }

    /// <summary>
    /// Renders one engine status snapshot. Both branches apply the same updates: the first posts
    /// them with BeginInvoke when the event arrives off the UI thread, and the second applies them
    /// directly.
    /// </summary>
    private void OnEngineStatus(BackupRunStatus status)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(() =>
                {
                    _statusLabel.Text = status.Message;
                    // Uses the warning colour for a failed phase, or for a finished run that had
                    // failed files. Everything else uses Accent.
                    _statusLabel.ForeColor = status.Phase == BackupPhases.Failed || (!status.Running && status.Failed > 0) ? Warning : Accent;
                    _runButton.Enabled = !status.Running;
                    if (status.Running && status.Phase == BackupPhases.Uploading)
                    {
                        // With 512 MiB sent of 2 GiB, 536870912 * 100 / 2147483648 = 25. A total
                        // of zero or less reports 100, and the clamp keeps the value within 0 to
                        // 100.
                        var percent = status.BytesTotal <= 0 ? 100 : (int)Math.Clamp(status.BytesTransferred * 100 / status.BytesTotal, 0, 100);
                        var speedSuffix = status.BytesPerSecond > 0
                            ? $"  ·  {FormatBytes((long)status.BytesPerSecond)}/s"
                            : string.Empty;
                        var eta = status.Eta is { } estimate ? $"  ·  ETA: ~{FormatEta(estimate)}" : "  ·  a calcular ETA…";
                        // With no planned uploads, every scanned file is up to date. Otherwise the
                        // counter is finished uploads plus failures out of the planned count, so 3
                        // uploaded and 1 failed of 10 shows 4/10.
                        _countsLabel.Text = status.PlannedUploads == 0
                            ? $"{status.Scanned:N0} analisados  ·  tudo atualizado"
                            : $"{status.Uploaded + status.Failed:N0}/{status.PlannedUploads:N0} alterações  ·  {FormatBytes(status.BytesTransferred)} de {FormatBytes(status.BytesTotal)}  ·  {percent}%{speedSuffix}{eta}";
                        _progress.Style = ProgressBarStyle.Continuous;
                        _progress.Value = percent;
                    }
                    else if (status.Running)
                    {
                        // The byte total is unknown while scanning, so the bar switches to the
                        // marquee animation instead of a percentage.
                        _countsLabel.Text = $"{status.Scanned:N0} analisados  ·  {status.Skipped:N0} sem alterações  ·  a calcular o total…";
                        _progress.Style = ProgressBarStyle.Marquee;
                        _progress.MarqueeAnimationSpeed = 24;
                    }
                    else
                    {
                        // A finished run with a Total of zero or less shows the idle text. The bar
                        // ends full only for Completed, and any other final phase empties it.
                        _countsLabel.Text = status.Total <= 0
                            ? "Nenhuma execução ativa"
                            : $"{status.Scanned:N0} analisados  ·  {status.Uploaded:N0} enviados  ·  {status.Skipped:N0} sem alterações  ·  {status.Failed:N0} com erro";
                        _progress.Style = ProgressBarStyle.Continuous;
                        _progress.Value = status.Phase == BackupPhases.Completed ? 100 : 0;
                    }
                    var trayText = "CyreVia Backup - " + status.Message;
                    // Caps the tooltip at 63 characters: a 70-character text keeps its first 63,
                    // and shorter text is kept whole.
                    _tray.Text = trayText[..Math.Min(63, trayText.Length)];
                    UpdateShutdownButton();
                    if (!status.Running)
                    {
                        // When the run stops, the last-run time is re-read from the store rather
                        // than taken from the status. A run with failed files also raises a
                        // five-second balloon.
                        var latest = _store.Read();
                        _lastRunLabel.Text = latest.LastRunUtc.HasValue
                            ? $"Último backup: {latest.LastRunUtc.Value.ToLocalTime():g}"
                            : "Ainda sem backup concluído.";
                        if (status.Failed > 0)
                        {
                            _tray.ShowBalloonTip(5000, "CyreVia Backup", status.Message, ToolTipIcon.Warning);
                        }
                    }
                });
            }
            else
            {
                // Same updates as the posted branch, applied directly because the event already
                // arrived on the UI thread.
                _statusLabel.Text = status.Message;
                _statusLabel.ForeColor = status.Phase == BackupPhases.Failed || (!status.Running && status.Failed > 0) ? Warning : Accent;
                _runButton.Enabled = !status.Running;
                if (status.Running && status.Phase == BackupPhases.Uploading)
                {
                    var percent = status.BytesTotal <= 0 ? 100 : (int)Math.Clamp(status.BytesTransferred * 100 / status.BytesTotal, 0, 100);
                    var speedSuffix = status.BytesPerSecond > 0
                        ? $"  ·  {FormatBytes((long)status.BytesPerSecond)}/s"
                        : string.Empty;
                    var eta = status.Eta is { } estimate ? $"  ·  ETA: ~{FormatEta(estimate)}" : "  ·  a calcular ETA…";
                    _countsLabel.Text = status.PlannedUploads == 0
                        ? $"{status.Scanned:N0} analisados  ·  tudo atualizado"
                        : $"{status.Uploaded + status.Failed:N0}/{status.PlannedUploads:N0} alterações  ·  {FormatBytes(status.BytesTransferred)} de {FormatBytes(status.BytesTotal)}  ·  {percent}%{speedSuffix}{eta}";
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Value = percent;
                }
                else if (status.Running)
                {
                    _countsLabel.Text = $"{status.Scanned:N0} analisados  ·  {status.Skipped:N0} sem alterações  ·  a calcular o total…";
                    _progress.Style = ProgressBarStyle.Marquee;
                    _progress.MarqueeAnimationSpeed = 24;
                }
                else
                {
                    _countsLabel.Text = status.Total <= 0
                        ? "Nenhuma execução ativa"
                            : $"{status.Scanned:N0} analisados  ·  {status.Uploaded:N0} enviados  ·  {status.Skipped:N0} sem alterações  ·  {status.Failed:N0} com erro";
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Value = status.Phase == BackupPhases.Completed ? 100 : 0;
                }
                var trayText = "CyreVia Backup - " + status.Message;
                _tray.Text = trayText[..Math.Min(63, trayText.Length)];
                UpdateShutdownButton();
                if (!status.Running)
                {
                    var latest = _store.Read();
                    _lastRunLabel.Text = latest.LastRunUtc.HasValue
                        ? $"Último backup: {latest.LastRunUtc.Value.ToLocalTime():g}"
                        : "Ainda sem backup concluído.";
                    if (status.Failed > 0)
                    {
                        _tray.ShowBalloonTip(5000, "CyreVia Backup", status.Message, ToolTipIcon.Warning);
                    }
                }
            }
        }
        catch (InvalidOperationException)
        {
            // The form handle was already released while its final status event was in flight.
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. 500 gives "500 B",
    /// 1536 gives "1.5 KB", and a negative input is treated as 0. Beyond 1024 TB the value stays in
    /// TB, for example "2048 TB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var value = Math.Max(0, bytes);
        double scaled = value;
        var unit = 0;
        while (scaled >= 1024 && unit < units.Length - 1)
        {
            scaled /= 1024;
            unit++;
        }

        return unit == 0 ? $"{value:N0} {units[unit]}" : $"{scaled:0.#} {units[unit]}";
    }

    /// <summary>
    /// 30 seconds gives "menos de 1 min". 90 seconds rounds up to "2 min". 2 h 5 min gives "2h
    /// 05min", and 27 hours gives "1d 3h".
    /// </summary>
    private static string FormatEta(TimeSpan eta)
    {
        if (eta < TimeSpan.FromMinutes(1)) return "menos de 1 min";
        if (eta < TimeSpan.FromHours(1)) return $"{Math.Ceiling(eta.TotalMinutes):N0} min";
        if (eta < TimeSpan.FromDays(1)) return $"{(int)eta.TotalHours}h {eta.Minutes:D2}min";
        return $"{(int)eta.TotalDays}d {eta.Hours}h";
    }

    /// <summary>
    /// Flips the flag inside the Update callback, so the new value comes from the stored state
    /// rather than the button text. The captured result then drives the engine, the diagnostic
    /// event and, when resuming, ResumeAsync.
    /// </summary>
    private void TogglePause()
    {
        var paused = false;
        _store.Update(config =>
        {
            config.Paused = !config.Paused;
            paused = config.Paused;
        });
        _engine.SetPaused(paused);
        _diagnostics.Report("info", paused ? "pause_clicked" : "resume_clicked", paused ? "The user paused backup." : "The user resumed backup.");
        _statusLabel.Text = paused ? "Backup em pausa." : "Backup retomado.";
        LoadConfigurationIntoControls();
        if (!paused)
        {
            // The task is discarded. ResumeFromUiAsync reports a failure to diagnostics and shows
            // no dialog.
            _ = ResumeFromUiAsync();
        }
    }

    private async Task ResumeFromUiAsync()
    {
        try
        {
            await _engine.ResumeAsync();
        }
        catch (Exception ex)
        {
            _diagnostics.Report("error", "resume_action_failed", "The backup resume action failed.", ex);
        }
    }

    /// <summary>
    /// Interval choices take their minutes from the preset, with a floor of 1, or from the box for
    /// the custom choice. Manual and Startup keep the stored minutes. Picking the hourly preset
    /// therefore saves 60, while switching to Manual with 45 stored keeps 45.
    /// </summary>
    private void ChangeScheduleSetting()
    {
        if (_scheduleSelect.SelectedItem is not ScheduleChoice choice)
        {
            return;
        }

        var minutes = choice.Mode == BackupSchedule.Interval
            ? choice.Custom ? (int)_customIntervalMinutes.Value : Math.Max(1, choice.Minutes)
            : BackupSchedule.NormalizeIntervalMinutes(_store.Read().IntervalMinutes);
        // The hint is refreshed before the _updatingControls check, so it matches the selection
        // during a reload too.
        UpdateSchedulePresentation(choice, minutes);
        if (_updatingControls)
        {
            return;
        }

        try
        {
            // Startup mode requires launching with Windows, so Windows startup is enabled first
            // and the config flag is then forced to true alongside the mode.
            var forceStartup = choice.Mode == BackupSchedule.Startup;
            if (forceStartup)
            {
                StartupManager.SetEnabled(true);
            }
            _store.Update(config =>
            {
                config.ScheduleMode = choice.Mode;
                config.IntervalMinutes = BackupSchedule.NormalizeIntervalMinutes(minutes);
                if (forceStartup)
                {
                    config.StartWithWindows = true;
                }
            });
            _diagnostics.Report("info", "schedule_changed", "Backup schedule changed to " + choice.Mode + ".");
            // The reload re-selects the matching choice. For example, custom minutes of 30 map
            // back to the thirty-minute preset unless the custom choice is still selected.
            LoadConfigurationIntoControls();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível alterar o horário: " + ex.Message, "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Puts the controls back to the stored schedule after a failed write, with no handler
            // re-entering while they are reset.
            LoadConfigurationIntoControls();
        }
    }

    /// <summary>
    /// Shows the minutes row only for the custom choice, and moves the hint below that row so the
    /// two do not overlap.
    /// </summary>
    private void UpdateSchedulePresentation(ScheduleChoice choice, int minutes)
    {
        _customIntervalRow.Visible = choice.Custom;
        _scheduleHint.Top = choice.Custom ? 125 : 98;
        // Manual and Startup match first. The custom case needs its guard. Every remaining choice
        // is an interval preset whose Description completes the sentence.
        _scheduleHint.Text = choice.Mode switch
        {
            BackupSchedule.Manual =>
                "Só faz backup quando carregares em “Fazer backup agora”, na janela ou junto ao relógio.",
            BackupSchedule.Startup =>
                "Faz um backup uma vez quando iniciares sessão no Windows. O arranque automático fica ligado.",
            _ when choice.Custom =>
                $"Faz backup a cada {minutes} minutos enquanto o programa estiver aberto em segundo plano.",
            _ =>
                "Faz backup automaticamente " + choice.Description + ". O botão manual continua sempre disponível."
        };
    }

    /// <summary>
    /// Windows is changed before the config, so if StartupManager refuses, the stored flag is left
    /// as it was. The catch then reloads, which puts the checkbox back to the stored value without
    /// re-entering this handler.
    /// </summary>
    private void ChangeStartupSetting()
    {
        if (_updatingControls)
        {
            return;
        }

        try
        {
            StartupManager.SetEnabled(_startWithWindows.Checked);
            _store.Update(config => config.StartWithWindows = _startWithWindows.Checked);
            _diagnostics.Report("info", "windows_startup_changed", _startWithWindows.Checked ? "Windows startup enabled." : "Windows startup disabled.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("O Windows não deixou alterar o arranque automático: " + ex.Message, "CyreVia Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            LoadConfigurationIntoControls();
        }
    }

    /// <summary>
    /// Edits only the in-memory list, and nothing is saved until association. The duplicate check
    /// ignores case, so C:\Docs and c:\docs count as one entry.
    /// </summary>
    private void AddSetupFolder()
    {
        var folder = ChooseFolder();
        if (folder is not null && !_setupFolders.Items.Cast<string>().Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            _setupFolders.Items.Add(folder);
        }
    }

    private void RemoveSetupFolder()
    {
        if (_setupFolders.SelectedItem is { } selected)
        {
            _setupFolders.Items.Remove(selected);
        }
    }

    /// <summary>
    /// Saves directly to the config after a duplicate check that ignores case and compares against
    /// stored paths. A cancelled dialog or an existing path changes nothing.
    /// </summary>
    private void AddDashboardFolder()
    {
        var folder = ChooseFolder();
        if (folder is null)
        {
            return;
        }

        var exists = _store.Read().Folders.Any(existing => existing.Path.Equals(folder, StringComparison.OrdinalIgnoreCase));
        if (exists)
        {
            return;
        }

        var runAutomatically = false;
        _store.Update(config =>
        {
            config.Folders.Add(new BackupFolder
            {
                Path = folder,
                Label = BackupRules.SafeLabel(new DirectoryInfo(folder).Name)
            });
            // Decided inside the same Update call. In interval mode a backup starts right away so
            // the new folder is covered without waiting; manual and startup modes wait for their
            // usual trigger.
            runAutomatically = BackupSchedule.NormalizeMode(config.ScheduleMode) == BackupSchedule.Interval;
        });
        _diagnostics.Report("info", "protected_folder_added", "A protected folder was added.");
        LoadConfigurationIntoControls();
        if (runAutomatically)
        {
            _ = RunBackupFromUiAsync();
        }
    }

    /// <summary>
    /// Removes the stored entry whose Id matches, and the reload rebuilds both folder lists from
    /// the config.
    /// </summary>
    private void RemoveDashboardFolder()
    {
        if (_dashboardFolders.SelectedItem is not FolderRow selected)
        {
            return;
        }

        _store.Update(config => config.Folders.RemoveAll(folder => folder.Id == selected.Id));
        _diagnostics.Report("info", "protected_folder_removed", "A protected folder was removed.");
        LoadConfigurationIntoControls();
    }

    /// <summary>
    /// Returns null when the dialog is cancelled. The using declaration disposes the dialog after
    /// the result is read.
    /// </summary>
    private static string? ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Escolhe a pasta que o CyreVia deve guardar automaticamente",
            ShowNewFolderButton = false
        };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Shows the setup card without changing the config. The fields still hold the values from the
    /// last reload, and the password box is empty after a successful association.
    /// </summary>
    private void ShowSetup()
    {
        _setupPanel.Visible = true;
        _dashboardPanel.Visible = false;
        _setupPanel.BringToFront();
    }

    /// <summary>
    /// Restores the taskbar entry that HideToTray removed and un-minimizes the window before
    /// activating it.
    /// </summary>
    private void ShowWindow()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void HideToTray()
    {
        // ShowInTaskbar recreates the window handle, and Mono maps a hidden form's new handle, so
        // it changes before Hide.
        ShowInTaskbar = false;
        Hide();
    }

    /// <summary>
    /// Hides the tray icon before closing so it does not linger, and sets _reallyClose so
    /// OnFormClosing lets the close through.
    /// </summary>
    private void ExitApplication()
    {
        _reallyClose = true;
        _tray.Visible = false;
        Close();
    }

    /// <summary>
    /// Only a user close of an associated device is turned into hiding. Tray exit, Windows
    /// shutdown, application exit requests and any close before association all proceed normally.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs eventArgs)
    {
        if (!_reallyClose && eventArgs.CloseReason == CloseReason.UserClosing && IsAssociated())
        {
            eventArgs.Cancel = true;
            HideToTray();
            return;
        }
        base.OnFormClosing(eventArgs);
    }

    /// <summary>
    /// Detaches from the engine first, so engine events stop reaching a disposed form. It then
    /// releases the tray icon and the two images the form owns.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _engine.StatusChanged -= OnEngineStatus;
            _engine.ShutdownRequested -= OnShutdownRequested;
            _tray.Dispose();
            _brandImage.Dispose();
            _appIcon.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Reads the config each time, so the answer reflects the latest association or setup.
    /// </summary>
    private bool IsAssociated() => IsAssociated(_store.Read());

    /// <summary>
    /// A non-blank protected token is the only sign of association.
    /// </summary>
    private static bool IsAssociated(BackupConfig config) => !string.IsNullOrWhiteSpace(config.ProtectedToken);

    /// <summary>
    /// Full-size card used by the setup view, with 24 pixels of inner padding on every side.
    /// </summary>
    private static Panel CardPanel() => new()
    {
        Dock = DockStyle.Fill,
        BackColor = Surface,
        Padding = new Padding(24)
    };

    private static Panel SectionCard(int width, int height) => new()
    {
        Width = width,
        Height = height,
        BackColor = Surface,
        Padding = new Padding(24),
        Margin = new Padding(0, 0, 0, 14)
    };

    /// <summary>
    /// Fill-docked card for the dashboard grid cells. Callers set their own margins afterwards to
    /// form the gaps between cards.
    /// </summary>
    private static Panel SectionCard() => new()
    {
        Dock = DockStyle.Fill,
        BackColor = Surface,
        Padding = new Padding(24),
        Margin = Padding.Empty
    };

    /// <summary>
    /// Both paths return a clone, so the form owns its icon and can dispose it without touching the
    /// extracted icon or the shared system icon. The extracted icon is disposed when the method
    /// returns.
    /// </summary>
    private static Icon LoadApplicationIcon()
    {
        using var extracted = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        return (Icon?)extracted?.Clone() ?? (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// A top-to-bottom flow without wrapping that scrolls when the setup content is taller than the
    /// card.
    /// </summary>
    private static FlowLayoutPanel VerticalLayout() => new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(2)
    };

    private static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
        Margin = new Padding(0, 0, 0, 6)
    };

    /// <summary>
    /// A maximum width of 620 with height 0 makes the label wrap at 620 pixels and grow in height
    /// to fit the text.
    /// </summary>
    private static Label Muted(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(620, 0),
        ForeColor = TextMuted,
        Margin = new Padding(0, 0, 0, 10)
    };

    /// <summary>
    /// Puts the caption at the top of a 62-pixel panel and the input 24 pixels below it, at a fixed
    /// width of 600.
    /// </summary>
    private static Panel Field(string label, Control input)
    {
        var panel = new Panel { Width = 620, Height = 62, Margin = new Padding(0, 2, 0, 2) };
        var text = new Label { Text = label, AutoSize = true, Location = new Point(0, 0), ForeColor = TextMuted };
        input.Location = new Point(0, 24);
        input.Width = 600;
        panel.Controls.Add(text);
        panel.Controls.Add(input);
        return panel;
    }

    /// <summary>
    /// Sets the flat style here already. ApplyTheme later sets the border and text colours, and
    /// gives every button without the Accent background the raised surface colour.
    /// </summary>
    private static Button ActionButton(string text, EventHandler click, bool primary)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(10, 5, 10, 5)
        };
        button.Click += click;
        if (primary)
        {
            button.BackColor = Accent;
        }
        return button;
    }

    /// <summary>
    /// Recursive pass over the tree as it exists when called, so only controls created before the
    /// constructor calls it get the theme. A button with the Accent background keeps it and gets
    /// dark text, and every other button gets SurfaceRaised with the normal text colour.
    /// </summary>
    private static void ApplyTheme(Control control)
    {
        foreach (Control child in control.Controls)
        {
            if (child is TextBox or ListBox or ComboBox or NumericUpDown)
            {
                child.BackColor = Color.FromArgb(8, 14, 20);
                child.ForeColor = TextPrimary;
            }

            if (child is Button button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = button.BackColor == Accent ? Accent : Border;
                button.ForeColor = button.BackColor == Accent ? Color.FromArgb(5, 37, 31) : TextPrimary;
                if (button.BackColor != Accent)
                {
                    button.BackColor = SurfaceRaised;
                }
            }

            ApplyTheme(child);
        }
    }

    /// <summary>
    /// The ListBox displays ToString, which is the path, while removal uses Id.
    /// </summary>
    private sealed class FolderRow(string id, string path)
    {
        public string Id { get; } = id;
        public override string ToString() => path;
    }

    /// <summary>
    /// ToString supplies the label shown in the combo box. The instances in ScheduleChoices are the
    /// ones assigned to SelectedItem.
    /// </summary>
    private sealed record ScheduleChoice(
        string Label,
        string Mode,
        int Minutes = 0,
        bool Custom = false,
        string Description = "")
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Order matters: FirstOrDefault in LoadConfigurationIntoControls picks the first entry whose
    /// mode and minutes match. Exactly one entry must have Custom set, and its Minutes of 0 is
    /// never used, because the minutes box supplies the value.
    /// </summary>
    private static readonly ScheduleChoice[] ScheduleChoices =
    [
        new("Só quando carregar no botão", BackupSchedule.Manual),
        new("Ao iniciar o Windows", BackupSchedule.Startup),
        new("De 15 em 15 minutos", BackupSchedule.Interval, 15, Description: "de 15 em 15 minutos"),
        new("De 30 em 30 minutos", BackupSchedule.Interval, 30, Description: "de 30 em 30 minutos"),
        new("De hora a hora", BackupSchedule.Interval, 60, Description: "de hora a hora"),
        new("De 3 em 3 horas", BackupSchedule.Interval, 180, Description: "de 3 em 3 horas"),
        new("De 6 em 6 horas", BackupSchedule.Interval, 360, Description: "de 6 em 6 horas"),
        new("De 12 em 12 horas", BackupSchedule.Interval, 720, Description: "de 12 em 12 horas"),
        new("Uma vez por dia", BackupSchedule.Interval, 1440, Description: "uma vez por dia"),
        new("Intervalo personalizado…", BackupSchedule.Interval, Custom: true)
    ];
}
