/*
 * Builds the main window in code and restores its saved size, position and splitter positions from
 * AppConfig. On load it starts the Web API when configured, and it shows the server's state in a
 * status label and a menu item. Static events from Logger, ActivityMonitor and UiNotifier are
 * subscribed in the constructor, moved onto the UI thread by OnUi and unsubscribed on close.
 * Dialogs that change settings, shopfronts or devices open only after the server password check,
 * and are followed by a panel refresh. On close the layout goes back into AppConfig, and the
 * server, task and connection managers are shut down before the config is saved.
 */
using Brimevan.Rm.MobileHub.Service.Controls;
using Brimevan.Rm.MobileHub.Service.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
/// The hub's window: shopfronts, paired devices, activity and the log, and the Web API's start and
/// stop. Program runs it first, so it stays Application.OpenForms[0], which FormManager relies on.
/// </summary>
public class MainForm : Form
{
    private readonly ShopfrontsPanel _shopfronts = new() { Dock = DockStyle.Fill };
    private readonly PairedDevicesPanel _devices = new() { Dock = DockStyle.Fill };
    private readonly ActivityIndicator _indicator = new() { Margin = new Padding(8, 6, 8, 6) };
    private readonly TextBox _log = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
        ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 9f)
    };
    // Panels above the log (SplitterDistance is their height); shopfronts left of the devices
    // (ShopfrontsSplitterDistance is their width).
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel1 };
    private readonly SplitContainer _panelSplit = new() { Dock = DockStyle.Fill };
    private readonly Label _serverStatus = new() { AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
    /// <summary>
    /// Hidden until a pairing code arrives; it is hidden again by the timer or when pairing
    /// completes.
    /// </summary>
    private readonly Label _pairingCode = new()
    {
        Dock = DockStyle.Top, Height = 56, Visible = false, TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Segoe UI", 18f, FontStyle.Bold), BackColor = Color.Gold, ForeColor = Color.Black
    };
    // A pairing code is valid for 5 minutes (PairedDeviceConfig.SetPairingCodeExpiry).
    private readonly System.Windows.Forms.Timer _pairingTimer = new() { Interval = 5 * 60 * 1000 };
    /// <summary>
    /// Its text and click action follow WebHostRunner.IsRunning at the moment UpdateServerState or
    /// the click runs.
    /// </summary>
    private readonly ToolStripMenuItem _serverItem = new();
    /// <summary>
    /// Invisible until the window is minimised to the tray; its Visible flag also tells OnResize
    /// the window is already there.
    /// </summary>
    private readonly NotifyIcon _tray = new() { Icon = SystemIcons.Application, Text = "Mobile Hub" };
    /// <summary>
    /// The last state other than Minimized. RestoreFromTray returns to it, and it is saved as
    /// FormMaximized.
    /// </summary>
    private FormWindowState _restoreState = FormWindowState.Normal;
    // Mono raises no Resize when the window manager minimizes the window (it does on restore), so
    // the state is also looked at twice a second.
    private readonly System.Windows.Forms.Timer _stateTimer = new() { Interval = 500, Enabled = true };

    public MainForm()
    {
        var config = AppConfig.Instance;
        Text = "Mobile Hub";
        // The saved size is applied whether or not a position has been saved.
        Size = new Size(config.FormWidth, config.FormHeight);
        // -1/-1 marks a position that has never been saved.
        if (config.FormLeft != -1 || config.FormTop != -1)
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(config.FormLeft, config.FormTop);
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
        }
        if (config.FormMaximized)
            WindowState = _restoreState = FormWindowState.Maximized;

        // The action is decided at click time from WebHostRunner, not from the menu text.
        _serverItem.Click += (s, e) => { if (WebHostRunner.IsRunning) StopServer(); else StartServer(); };
        var menu = new MenuStrip();
        menu.Items.Add(new ToolStripMenuItem("&File", null, new ToolStripMenuItem("E&xit", null, (s, e) => Close())));
        menu.Items.Add(new ToolStripMenuItem("&Server", null, _serverItem,
            new ToolStripMenuItem("S&ettings...", null, (s, e) => OpenSettings())));
        menu.Items.Add(new ToolStripMenuItem("&Tools", null,
            new ToolStripMenuItem("Task &History...", null, (s, e) => ShowDialogOf(new TaskHistoryForm())),
            new ToolStripMenuItem("Set Server &Password...", null, (s, e) => ShowDialogOf(new SetServerPasswordForm())),
            new ToolStripMenuItem("&Registration...", null, (s, e) =>
            {
                // The registration dialog opens only after RequestPasswordIfRequired returns true.
                if (ServerPasswordDialog.RequestPasswordIfRequired(this))
                    ShowDialogOf(new RegistrationForm());
            })));
        // Makes this strip the form's main menu.
        MainMenuStrip = menu;

        var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
        header.Controls.Add(_indicator);
        header.Controls.Add(_serverStatus);

        _panelSplit.Panel1.Controls.Add(_shopfronts);
        _panelSplit.Panel2.Controls.Add(_devices);
        _split.Panel1.Controls.Add(_panelSplit);
        _split.Panel2.Controls.Add(_log);

        // Docking lays out the last-added control first: menu, header, pairing code, then the rest.
        Controls.Add(_split);
        Controls.Add(_pairingCode);
        Controls.Add(header);
        Controls.Add(menu);

        // Runs after the controls exist, because it themes the panels and sizes the indicator.
        ApplyAppearance(config);

        _shopfronts.ManageClicked += (s, e) => ManageShopfronts(null);
        _shopfronts.ShopfrontDoubleClicked += (s, shopfront) => ManageShopfronts(shopfront);
        _devices.ManageClicked += (s, e) => ManageDevices(null);
        _devices.DeviceDoubleClicked += (s, device) => ManageDevices(device);
        _pairingTimer.Tick += (s, e) => HidePairingCode();
        // OnResize is called by hand only while the window is visible, minimised and set to go to
        // the tray. Once Hide has run, Visible is false and the timer stops acting.
        _stateTimer.Tick += (s, e) => { if (Visible && WindowState == FormWindowState.Minimized && AppConfig.Instance.MinimizeToTray) OnResize(EventArgs.Empty); };

        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Open", null, (s, e) => RestoreFromTray());
        trayMenu.Items.Add("Exit", null, (s, e) => Close());
        _tray.ContextMenuStrip = trayMenu;
        _tray.DoubleClick += (s, e) => RestoreFromTray();

        // These are static events, so they are removed again in OnFormClosed; otherwise the
        // sources would keep calling into a closed form.
        Logger.MessageLogged += OnLogWritten;
        ActivityMonitor.ActivityChanged += OnActivityChanged;
        ActivityMonitor.TaskCountChanged += OnTaskCountChanged;
        ActivityMonitor.StatsUpdated += OnStatsUpdated;
        UiNotifier.PairingCodeGenerated += OnPairingCodeGenerated;
        UiNotifier.PairingCompleted += OnPairingCompleted;
    }

    private void ApplyAppearance(AppConfig config)
    {
        // The theme name is compared without regard to case; any value other than "Dark" gives the
        // light theme.
        var isDark = string.Equals(config.Theme, "Dark", StringComparison.OrdinalIgnoreCase);
        _shopfronts.ApplyTheme(isDark);
        _devices.ApplyTheme(isDark);
        if (isDark) _indicator.ApplyDarkTheme(); else _indicator.ApplyLightTheme();

        // An unknown pattern name leaves the indicator's current pattern.
        if (Enum.TryParse<FlashPattern>(config.FlashPattern, true, out var pattern))
            _indicator.Pattern = pattern;
        // Setting Pattern resets the flash interval, so the saved interval goes on afterwards.
        _indicator.FlashInterval = config.FlashInterval;
        _indicator.ShowGlow = config.ShowGlow;
        _indicator.ShowTaskCount = config.ShowTaskCount;
        // IndicatorSize sets both width and height, so the indicator is square.
        _indicator.Size = new Size(config.IndicatorSize, config.IndicatorSize);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var config = AppConfig.Instance;
        // Applied in OnLoad, once docking has given the containers their size, because
        // SetSplitterDistance clamps against that size.
        SetSplitterDistance(_split, config.SplitterDistance);
        SetSplitterDistance(_panelSplit, config.ShopfrontsSplitterDistance);

        // UpdateServerState runs on both paths, because StartServer calls it itself.
        if (config.AutoStartServer)
            StartServer();
        else
            UpdateServerState();
    }

    /// <summary>
    /// A distance the current size cannot hold (a smaller window than last time) is clamped.
    /// </summary>
    private static void SetSplitterDistance(SplitContainer split, int distance)
    {
        var length = split.Orientation == Orientation.Vertical ? split.Width : split.Height;
        // For example, a horizontal split 600 high with Panel2MinSize 25 and SplitterWidth 4 turns
        // a saved 800 into 571. A saved 10 with Panel1MinSize 25 becomes 25.
        split.SplitterDistance = Math.Max(split.Panel1MinSize,
            Math.Min(distance, length - split.Panel2MinSize - split.SplitterWidth));
    }

    private void StartServer()
    {
        var port = AppConfig.Instance.Port;
        try
        {
            // Any exception from Start is caught below, so a busy or invalid port does not stop
            // the window from opening.
            WebHostRunner.Start(port);
            Logger.Log($"API server started on port {port}");
            UpdateServerState();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Failed to start API server on port {port}");
            UpdateServerState();
            // Set after UpdateServerState, so this message replaces the "Server stopped" text that
            // call just wrote.
            _serverStatus.Text = $"Server failed to start on port {port}: {ex.Message}";
        }
    }

    private void StopServer()
    {
        WebHostRunner.Stop();
        Logger.Log("API server stopped");
        UpdateServerState();
    }

    private void UpdateServerState()
    {
        _serverStatus.Text = WebHostRunner.IsRunning
            ? $"Server running on port {AppConfig.Instance.Port}"
            : "Server stopped";
        _serverItem.Text = WebHostRunner.IsRunning ? "S&top Server" : "&Start Server";
    }

    private void OpenSettings()
    {
        if (!ServerPasswordDialog.RequestPasswordIfRequired(this))
            return;

        // The port before the dialog is compared with the form's SelectedPort. The server is
        // restarted only when OK was chosen, the port changed and the server is running.
        var oldPort = AppConfig.Instance.Port;
        using var form = new SettingsForm();
        if (form.ShowDialog(this) == DialogResult.OK && form.SelectedPort != oldPort && WebHostRunner.IsRunning)
        {
            StopServer();
            StartServer();
        }
    }

    private void ManageShopfronts(ShopfrontConfig? shopfront)
    {
        if (!ServerPasswordDialog.RequestPasswordIfRequired(this))
            return;
        ShowDialogOf(new ManageShopfrontsForm(shopfront));
        // The panel is refreshed however the dialog closed, so it matches what the dialog saved.
        _shopfronts.RefreshShopfronts();
    }

    private void ManageDevices(PairedDeviceConfig? device)
    {
        if (!ServerPasswordDialog.RequestPasswordIfRequired(this))
            return;
        ShowDialogOf(new ManagePairedDevicesForm(device));
        _devices.RefreshDevices();
    }

    private void ShowDialogOf(Form form)
    {
        // The dialog is disposed once its modal loop ends.
        using (form)
            form.ShowDialog(this);
    }

    /// <summary>
    /// Logger, ActivityMonitor and UiNotifier raise their events on any thread (mostly request
    /// threads); the work is handed to the UI thread.
    /// </summary>
    private void OnUi(Action action)
    {
        // BeginInvoke queues the work without waiting, so the raising request thread is not
        // blocked. Events that arrive before the handle exists or after disposal are dropped.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(action);
    }

    /// <summary>
    /// Once the log passes 200,000 characters, its first half is cut. For example, 200,010
    /// characters keep the last 100,005 before the new line is added, and the cut may fall
    /// mid-line.
    /// </summary>
    private void OnLogWritten(object? sender, LogEntry entry) => OnUi(() =>
    {
        // The view keeps roughly the newest 200,000 characters.
        if (_log.TextLength > 200_000)
            _log.Text = _log.Text.Substring(_log.TextLength / 2);
        _log.AppendText(entry.Line + Environment.NewLine);
    });

    private void OnActivityChanged(object? sender, bool active) => OnUi(() => _indicator.IsActive = active);

    private void OnTaskCountChanged(object? sender, int count) => OnUi(() => _indicator.TaskCount = count);

    private void OnStatsUpdated(object? sender, ActivityStats stats) => OnUi(() =>
        _indicator.TooltipText = stats.IsBusy
            ? $"{stats.ActiveTasks} active task(s), {stats.TotalProcessed} processed"
            : $"Idle, {stats.TotalProcessed} processed");

    private void OnPairingCodeGenerated(object? sender, string code) => OnUi(() =>
    {
        // The end time shown is computed from the local clock when the code is displayed.
        _pairingCode.Text = $"Pairing code: {code}   (valid 5 minutes, until {DateTime.Now.AddMinutes(5):HH:mm})";
        _pairingCode.Visible = true;
        // Stop followed by Start restarts the five-minute countdown, so a newer code gets its full
        // time on screen.
        _pairingTimer.Stop();
        _pairingTimer.Start();
        _devices.RefreshDevices();
        // The balloon is shown only while the window sits in the tray, where the label cannot be
        // seen.
        if (_tray.Visible)
            _tray.ShowBalloonTip(10000, "Pairing code", code, ToolTipIcon.Info);
    });

    private void OnPairingCompleted(object? sender, EventArgs e) => OnUi(() =>
    {
        // Pairing done: the label goes away before the five minutes end, and its timer stops.
        HidePairingCode();
        _devices.RefreshDevices();
    });

    private void HidePairingCode()
    {
        _pairingTimer.Stop();
        _pairingCode.Visible = false;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Every non-minimised state is remembered, so a tray restore returns to Normal or
        // Maximized as it was.
        if (WindowState != FormWindowState.Minimized)
            _restoreState = WindowState;
        // Not while already in the tray: Mono still reads Minimized when RestoreFromTray shows the window.
        else if (AppConfig.Instance.MinimizeToTray && !_tray.Visible)
        {
            _tray.Visible = true;
            // The tray icon is shown before Hide, so the window always has a way back.
            Hide();
        }
    }

    private void RestoreFromTray()
    {
        // _tray.Visible stays true until after Show and the state change, so the resize events
        // they raise do not hide the window again.
        Show();
        WindowState = _restoreState;
        Activate();
        _tray.Visible = false;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unsubscribing first keeps new BeginInvoke calls from being queued during teardown.
        Logger.MessageLogged -= OnLogWritten;
        ActivityMonitor.ActivityChanged -= OnActivityChanged;
        ActivityMonitor.TaskCountChanged -= OnTaskCountChanged;
        ActivityMonitor.StatsUpdated -= OnStatsUpdated;
        UiNotifier.PairingCodeGenerated -= OnPairingCodeGenerated;
        UiNotifier.PairingCompleted -= OnPairingCompleted;

        var config = AppConfig.Instance;
        // RestoreBounds is used when the window is maximised or minimised, so the saved size and
        // position are those of the normal window.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        config.FormWidth = bounds.Width;
        config.FormHeight = bounds.Height;
        config.FormLeft = bounds.Left;
        config.FormTop = bounds.Top;
        // Taken from _restoreState, so a window closed from the tray or while minimised keeps its
        // maximised flag.
        config.FormMaximized = _restoreState == FormWindowState.Maximized;
        config.SplitterDistance = _split.SplitterDistance;
        config.ShopfrontsSplitterDistance = _panelSplit.SplitterDistance;

        // The web host is stopped first, then the task and connection managers are reset. The
        // config, holding the layout written above, is saved after them.
        WebHostRunner.Stop();
        TaskCancellationManager.Reset();
        OleDbConnectionManager.Reset();
        config.Save();

        // The icon is hidden before disposal so it is taken off the notification area straight
        // away.
        _tray.Visible = false;
        _tray.Dispose();
        _pairingTimer.Dispose();
        _stateTimer.Dispose();
        base.OnFormClosed(e);
    }
}
