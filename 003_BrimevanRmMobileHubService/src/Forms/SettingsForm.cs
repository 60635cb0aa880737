/*
 * Settings dialog for the hub service: it loads values from AppConfig.Instance, shows the machine
 * name and a local IPv4 address, and lets the user check whether a port can be bound. On OK it
 * writes the values back to the config and saves it, then adds or removes this application's Run
 * registry entry. The registry entry is read from and written to both HKLM and HKCU. The caller
 * reads SelectedPort and SettingsSaved after the dialog closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Microsoft.Win32;

namespace Brimevan.Rm.MobileHub.Service.Forms;

public class SettingsForm : Form
{
    /// <summary>
    /// The same subkey path is used under both HKLM and HKCU. The value name identifies this
    /// application's entry in either hive.
    /// </summary>
    private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupValueName = "BrimevanMobileHubService";

    /// <summary>
    /// Set from the config in LoadSettings and changed only by a successful OK. After Cancel it
    /// still holds the loaded port, and SettingsSaved stays false.
    /// </summary>
    public int SelectedPort { get; private set; }
    public bool SettingsSaved { get; private set; }

    public SettingsForm()
    {
        // Must run first, because LoadSettings and DisplayNetworkInfo write to controls that are
        // only created here.
        InitializeComponent();
        LoadSettings();
        DisplayNetworkInfo();
        // Mono's stand-in fonts are taller than the design's, so the dialog grows to show every row.
        Load += (s, e) => ClientSize = new Size(ClientSize.Width, Math.Max(ClientSize.Height, Controls[0].PreferredSize.Height));
    }

    private void LoadSettings()
    {
        var config = AppConfig.Instance;
        // The config port must lie within numPort's 1–65535 range set in InitializeComponent,
        // because NumericUpDown throws on a value outside Minimum..Maximum.
        numPort.Value = config.Port;
        SelectedPort = config.Port;
        chkAutoStartServer.Checked = config.AutoStartServer;
        chkAutoStartWithWindows.Checked = config.AutoStartWithWindows;
        // The registry wins over the stored flag. For example, if the config says true but no Run
        // value exists in either hive, the box starts unchecked. The config itself is corrected
        // only when OK saves.
        var actualStartupEnabled = IsStartupRegistryEntryEnabled();
        if (actualStartupEnabled != config.AutoStartWithWindows)
        {
            chkAutoStartWithWindows.Checked = actualStartupEnabled;
        }
    }

    private void DisplayNetworkInfo()
    {
        lblPcName.Text = Environment.MachineName;
        lblIpAddress.Text = GetLocalIPAddress();
    }

    private string GetLocalIPAddress()
    {
        try
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            // Takes the first non-loopback IPv4 address in the order the resolver returns them. If
            // there is none, or the lookup throws, the label shows 127.0.0.1.
            var ip = host.AddressList.FirstOrDefault(ip =>
                ip.AddressFamily == AddressFamily.InterNetwork &&
                !IPAddress.IsLoopback(ip));
            return ip?.ToString() ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    private void btnOk_Click(object sender, EventArgs e)
    {
        var port = (int)numPort.Value;
        // Keeps the same 1–65535 range numPort enforces, so the config never receives a port
        // outside it.
        if (port < 1 || port > 65535)
        {
            MessageBox.Show("Port must be between 1 and 65535.", "Invalid Port",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var config = AppConfig.Instance;
        config.Port = port;
        config.AutoStartServer = chkAutoStartServer.Checked;
        config.AutoStartWithWindows = chkAutoStartWithWindows.Checked;
        // The config is saved before the registry is touched, so a startup failure below only
        // warns. The dialog still closes with OK and the new settings kept.
        config.Save();

        // Update Windows startup
        if (!SetWindowsStartup(chkAutoStartWithWindows.Checked))
        {
            MessageBox.Show("Failed to update Windows startup setting. You may need to run the application as Administrator.",
                "Startup Setting", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        SelectedPort = port;
        SettingsSaved = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void btnTestPort_Click(object sender, EventArgs e)
    {
        TestPort((int)numPort.Value);
    }

    private void TestPort(int port)
    {
        try
        {
            // Binding on all interfaces and releasing at once only shows the port was free at this
            // moment. A SocketException from Start is reported as "in use", and any other
            // exception is shown with its message.
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();

            lblPortStatus.Text = $"✓ Port {port} is available";
            lblPortStatus.ForeColor = Color.Green;
            Logger.Log($"Port test: {port} is available");
        }
        catch (SocketException)
        {
            lblPortStatus.Text = $"✗ Port {port} is in use";
            lblPortStatus.ForeColor = Color.Red;
            Logger.LogWarning($"Port test: {port} is in use");
        }
        catch (Exception ex)
        {
            lblPortStatus.Text = $"✗ Error testing port: {ex.Message}";
            lblPortStatus.ForeColor = Color.Red;
            Logger.LogError($"Port test error: {ex.Message}");
        }
    }

    private bool SetWindowsStartup(bool enable)
    {
        try
        {
            // The stored command is the running executable's full path. Moving the program leaves
            // a stale entry until this is saved again.
            var appPath = Application.ExecutablePath;

            if (enable)
            {
                return AddToStartup(appPath);
            }
            else
            {
                return RemoveFromStartup();
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to update Windows startup setting");
            return false;
        }
    }

    private bool AddToStartup(string appPath)
    {
        // Try Local Machine first (requires admin rights)
        try
        {
            // OpenSubKey returns null when the key is missing, which skips to the HKCU fallback as
            // well, just like a failed write would.
            using var key = Registry.LocalMachine.OpenSubKey(StartupRegistryKey, writable: true);
            if (key != null)
            {
                // The path is quoted so that a path containing spaces is read as one command.
                key.SetValue(StartupValueName, $"\"{appPath}\"");
                Logger.Log("Added application to Windows startup (all users)");
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            Logger.LogWarning("Admin rights required for all-users startup. Falling back to current user.");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error adding to HKLM startup");
        }

        // Fallback to Current User
        try
        {
            // Created when missing: Windows always has it, Mono's registry (~/.mono/registry) starts empty.
            using var key = Registry.CurrentUser.CreateSubKey(StartupRegistryKey);
            if (key != null)
            {
                key.SetValue(StartupValueName, $"\"{appPath}\"");
                Logger.Log("Added application to Windows startup (current user)");
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error adding to HKCU startup");
        }

        return false;
    }

    private bool RemoveFromStartup()
    {
        // Removal is tried in both hives, because an entry may exist in either one depending on
        // which write succeeded earlier.
        var removed = false;

        // Try to remove from Local Machine
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(StartupRegistryKey, writable: true);
            if (key?.GetValue(StartupValueName) != null)
            {
                key.DeleteValue(StartupValueName, throwOnMissingValue: false);
                Logger.Log("Removed application from Windows startup (all users)");
                removed = true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            Logger.LogWarning("Admin rights required to remove all-users startup entry");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error removing from HKLM startup");
        }

        // Try to remove from Current User
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, writable: true);
            if (key?.GetValue(StartupValueName) != null)
            {
                key.DeleteValue(StartupValueName, throwOnMissingValue: false);
                Logger.Log("Removed application from Windows startup (current user)");
                removed = true;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error removing from HKCU startup");
        }

        // Success means something was deleted or no entry remains. For example, if the entry
        // exists only in HKLM and deleting it is denied, removed is false and the check still
        // finds it, so false triggers the warning in btnOk_Click.
        return removed || !IsStartupRegistryEntryEnabled();
    }

    /// <summary>
    /// Returns true if the value exists in HKLM or HKCU, checking HKLM first. Any registry error is
    /// logged and reported as not enabled.
    /// </summary>
    private bool IsStartupRegistryEntryEnabled()
    {
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(StartupRegistryKey))
            {
                if (key?.GetValue(StartupValueName) != null)
                {
                    return true;
                }
            }

            using (var key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey))
            {
                if (key?.GetValue(StartupValueName) != null)
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error checking startup registry");
        }

        return false;
    }

    /// <summary>
    /// Releases the component container, if one was set, before the base form disposes its
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private System.ComponentModel.IContainer? components = null;
    private GroupBox groupBoxNetwork;
    private Label lblPcNameTitle;
    private Label lblPcName;
    private Label lblIpAddressTitle;
    private Label lblIpAddress;
    private GroupBox groupBoxServer;
    private Label lblPort;
    private NumericUpDown numPort;
    private Button btnTestPort;
    private Label lblPortStatus;
    private CheckBox chkAutoStartServer;
    private GroupBox groupBoxStartup;
    private CheckBox chkAutoStartWithWindows;
    private Label lblStartupInfo;
    private Button btnOk;
    private Button btnCancel;

    /// <summary>
    /// Builds the layout in code: a one-column table with four auto-sized rows for the three group
    /// boxes and the button row. Layout is suspended while controls are added, then resumed and
    /// performed once. The button panel flows right to left, so Cancel, which is added first, sits
    /// rightmost. AcceptButton and CancelButton map Enter and Escape to OK and Cancel.
    /// </summary>
    private void InitializeComponent()
    {
        groupBoxNetwork = new GroupBox();
        lblPcNameTitle = new Label();
        lblPcName = new Label();
        lblIpAddressTitle = new Label();
        lblIpAddress = new Label();
        groupBoxServer = new GroupBox();
        lblPort = new Label();
        numPort = new NumericUpDown();
        btnTestPort = new Button();
        lblPortStatus = new Label();
        chkAutoStartServer = new CheckBox();
        groupBoxStartup = new GroupBox();
        chkAutoStartWithWindows = new CheckBox();
        lblStartupInfo = new Label();
        btnOk = new Button();
        btnCancel = new Button();
        var mainLayout = new TableLayoutPanel();
        var networkLayout = new TableLayoutPanel();
        var serverLayout = new TableLayoutPanel();
        var startupLayout = new TableLayoutPanel();
        var buttonsPanel = new FlowLayoutPanel();
        mainLayout.SuspendLayout();
        groupBoxNetwork.SuspendLayout();
        networkLayout.SuspendLayout();
        groupBoxServer.SuspendLayout();
        serverLayout.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)numPort).BeginInit();
        groupBoxStartup.SuspendLayout();
        startupLayout.SuspendLayout();
        buttonsPanel.SuspendLayout();
        SuspendLayout();

        mainLayout.Dock = DockStyle.Fill;
        mainLayout.ColumnCount = 1;
        mainLayout.RowCount = 4;
        mainLayout.Padding = new Padding(12);
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // groupBoxNetwork
        // Top, not Fill: Mono sizes an AutoSize GroupBox from its Fill child's current bounds, so the box
        // (and the child filling it) grows on every layout pass and pushes the rest out of the dialog.
        networkLayout.Dock = DockStyle.Top;
        networkLayout.ColumnCount = 2;
        networkLayout.RowCount = 2;
        networkLayout.AutoSize = true;
        networkLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        networkLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        networkLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        groupBoxNetwork.AutoSize = true;
        groupBoxNetwork.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        groupBoxNetwork.Dock = DockStyle.Fill;
        groupBoxNetwork.Margin = new Padding(0, 0, 0, 10);
        groupBoxNetwork.Padding = new Padding(10);
        groupBoxNetwork.TabIndex = 0;
        groupBoxNetwork.TabStop = false;
        groupBoxNetwork.Text = "Network Information";

        lblPcNameTitle.AutoSize = true;
        lblPcNameTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblPcNameTitle.Margin = new Padding(3, 6, 10, 3);
        lblPcNameTitle.TabIndex = 0;
        lblPcNameTitle.Text = "Server Name:";

        lblPcName.AutoSize = true;
        lblPcName.Margin = new Padding(0, 6, 3, 3);
        lblPcName.TabIndex = 1;
        lblPcName.Text = "...";

        lblIpAddressTitle.AutoSize = true;
        lblIpAddressTitle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblIpAddressTitle.Margin = new Padding(3, 6, 10, 3);
        lblIpAddressTitle.TabIndex = 2;
        lblIpAddressTitle.Text = "IP Address:";

        lblIpAddress.AutoSize = true;
        lblIpAddress.Margin = new Padding(0, 6, 3, 3);
        lblIpAddress.TabIndex = 3;
        lblIpAddress.Text = "...";

        networkLayout.Controls.Add(lblPcNameTitle, 0, 0);
        networkLayout.Controls.Add(lblPcName, 1, 0);
        networkLayout.Controls.Add(lblIpAddressTitle, 0, 1);
        networkLayout.Controls.Add(lblIpAddress, 1, 1);
        groupBoxNetwork.Controls.Add(networkLayout);

        // groupBoxServer
        serverLayout.Dock = DockStyle.Top;
        serverLayout.ColumnCount = 3;
        serverLayout.RowCount = 3;
        serverLayout.AutoSize = true;
        serverLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        serverLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        serverLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        serverLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        groupBoxServer.AutoSize = true;
        groupBoxServer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        groupBoxServer.Dock = DockStyle.Fill;
        groupBoxServer.Margin = new Padding(0, 0, 0, 10);
        groupBoxServer.Padding = new Padding(10);
        groupBoxServer.TabIndex = 1;
        groupBoxServer.TabStop = false;
        groupBoxServer.Text = "Server Settings";

        lblPort.AutoSize = true;
        lblPort.Margin = new Padding(3, 6, 10, 3);
        lblPort.TabIndex = 0;
        lblPort.Text = "Port:";

        numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
        numPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        numPort.Size = new Size(80, 23);
        numPort.Margin = new Padding(0, 3, 10, 3);
        numPort.TabIndex = 0;
        numPort.Value = new decimal(new int[] { 5000, 0, 0, 0 });

        btnTestPort.AutoSize = false;
        btnTestPort.Size = new Size(80, 25);
        btnTestPort.Margin = new Padding(0, 3, 3, 3);
        btnTestPort.TabIndex = 1;
        btnTestPort.Text = "Test Port";
        btnTestPort.UseVisualStyleBackColor = true;
        btnTestPort.Click += btnTestPort_Click;

        lblPortStatus.AutoSize = true;
        lblPortStatus.Margin = new Padding(3, 6, 3, 3);
        lblPortStatus.TabIndex = 2;

        chkAutoStartServer.AutoSize = true;
        chkAutoStartServer.Margin = new Padding(3, 6, 3, 3);
        chkAutoStartServer.TabIndex = 2;
        chkAutoStartServer.Text = "Auto-start service on application launch";
        chkAutoStartServer.UseVisualStyleBackColor = true;

        serverLayout.Controls.Add(lblPort, 0, 0);
        serverLayout.Controls.Add(numPort, 1, 0);
        serverLayout.Controls.Add(btnTestPort, 2, 0);
        serverLayout.Controls.Add(lblPortStatus, 0, 1);
        serverLayout.SetColumnSpan(lblPortStatus, 3);
        serverLayout.Controls.Add(chkAutoStartServer, 0, 2);
        serverLayout.SetColumnSpan(chkAutoStartServer, 3);
        groupBoxServer.Controls.Add(serverLayout);

        // groupBoxStartup
        startupLayout.Dock = DockStyle.Top;
        startupLayout.ColumnCount = 1;
        startupLayout.RowCount = 2;
        startupLayout.AutoSize = true;
        startupLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        groupBoxStartup.AutoSize = true;
        groupBoxStartup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        groupBoxStartup.Dock = DockStyle.Fill;
        groupBoxStartup.Margin = new Padding(0, 0, 0, 10);
        groupBoxStartup.Padding = new Padding(10);
        groupBoxStartup.TabIndex = 2;
        groupBoxStartup.TabStop = false;
        groupBoxStartup.Text = "Windows Startup";

        chkAutoStartWithWindows.AutoSize = true;
        chkAutoStartWithWindows.Margin = new Padding(3, 3, 3, 3);
        chkAutoStartWithWindows.TabIndex = 0;
        chkAutoStartWithWindows.Text = "Start application automatically when Windows starts";
        chkAutoStartWithWindows.UseVisualStyleBackColor = true;

        lblStartupInfo.AutoSize = true;
        lblStartupInfo.ForeColor = Color.Gray;
        lblStartupInfo.Margin = new Padding(3, 3, 3, 3);
        lblStartupInfo.TabIndex = 1;
        lblStartupInfo.Text = "(Applies to all users on this computer)";

        startupLayout.Controls.Add(chkAutoStartWithWindows, 0, 0);
        startupLayout.Controls.Add(lblStartupInfo, 0, 1);
        groupBoxStartup.Controls.Add(startupLayout);

        // Buttons
        buttonsPanel.FlowDirection = FlowDirection.RightToLeft;
        buttonsPanel.AutoSize = true;
        buttonsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        buttonsPanel.Dock = DockStyle.Fill;
        buttonsPanel.WrapContents = false;

        btnCancel.Size = new Size(110, 28);
        btnCancel.Margin = new Padding(0, 6, 0, 0);
        btnCancel.TabIndex = 4;
        btnCancel.Text = "Cancel";
        btnCancel.UseVisualStyleBackColor = true;
        btnCancel.Click += btnCancel_Click;

        btnOk.Size = new Size(110, 28);
        btnOk.Margin = new Padding(0, 6, 6, 0);
        btnOk.TabIndex = 3;
        btnOk.Text = "OK";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += btnOk_Click;

        buttonsPanel.Controls.Add(btnCancel);
        buttonsPanel.Controls.Add(btnOk);

        mainLayout.Controls.Add(groupBoxNetwork, 0, 0);
        mainLayout.Controls.Add(groupBoxServer, 0, 1);
        mainLayout.Controls.Add(groupBoxStartup, 0, 2);
        mainLayout.Controls.Add(buttonsPanel, 0, 3);

        // Form
        AcceptButton = btnOk;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        CancelButton = btnCancel;
        ClientSize = new Size(420, 380);
        Controls.Add(mainLayout);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SettingsForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Settings";

        mainLayout.ResumeLayout(false);
        mainLayout.PerformLayout();
        groupBoxNetwork.ResumeLayout(false);
        groupBoxNetwork.PerformLayout();
        networkLayout.ResumeLayout(false);
        networkLayout.PerformLayout();
        groupBoxServer.ResumeLayout(false);
        groupBoxServer.PerformLayout();
        serverLayout.ResumeLayout(false);
        serverLayout.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)numPort).EndInit();
        groupBoxStartup.ResumeLayout(false);
        groupBoxStartup.PerformLayout();
        startupLayout.ResumeLayout(false);
        startupLayout.PerformLayout();
        buttonsPanel.ResumeLayout(false);
        buttonsPanel.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
