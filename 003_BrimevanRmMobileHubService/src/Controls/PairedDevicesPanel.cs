/*
 * Shows the devices held in AppConfig.Instance.PairedDevices as a read-only grid under a header
 * with a device count, a refresh button and a Manage button. RefreshDevices rebuilds the grid from
 * the configuration; the constructor, the refresh button and UpdateDeviceLastConnected call it.
 * Each row carries its PairedDeviceConfig in Tag, which the double-click and cell-formatting
 * handlers read back. Manage and double-click only raise ManageClicked and DeviceDoubleClicked.
 * The only configuration writes here are the last-connected time and address. Pixel sizes are
 * scaled once from screen DPI, and ApplyTheme recolors the existing controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service.Controls
{
    /// <summary>
    /// Control to display and manage paired mobile devices.
    /// </summary>
    public class PairedDevicesPanel : UserControl
    {
        #region Fields

        private DataGridView _grid;
        private Label _headerLabel;
        private Button _btnManage;
        private Button _btnRefresh;
        private Panel _headerPanel;
        /// <summary>
        /// Screen DPI divided by 96, read once in the constructor; every pixel size passes through
        /// Scale.
        /// </summary>
        private float _dpiScale = 1.0f;

        #endregion

        public PairedDevicesPanel()
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) _dpiScale = g.DpiX / 96f;
            InitializeComponents();
            // Rows are filled straight from the configuration during construction, before the
            // control has a parent.
            RefreshDevices();
        }

        #region Helper Methods

        /// <summary>
        /// Truncates toward zero: at 125% scaling, Scale(35) gives 43, not 44.
        /// </summary>
        private int Scale(int value) => (int)(value * _dpiScale);
        private Size ScaleSize(int w, int h) => new Size(Scale(w), Scale(h));
        private Point ScalePoint(int x, int y) => new Point(Scale(x), Scale(y));

        #endregion

        #region Initialization

        private void InitializeComponents()
        {
            BackColor = Color.FromArgb(45, 45, 48);
            Padding = new Padding(Scale(5));

            // Header
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = Scale(35),
                BackColor = Color.FromArgb(37, 37, 38)
            };

            _headerLabel = new Label
            {
                Text = "📱 Paired Devices",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = ScalePoint(5, 0),
                Size = ScaleSize(180, 35)
            };

            _btnRefresh = new Button
            {
                Text = "⟲",
                Size = ScaleSize(28, 25),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 60, 60),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            _btnRefresh.FlatAppearance.BorderSize = 0;
            // Refresh rereads AppConfig.Instance, so changes made elsewhere appear only after this
            // or another RefreshDevices call.
            _btnRefresh.Click += (s, e) => RefreshDevices();

            _btnManage = new Button
            {
                Text = "Manage",
                Size = ScaleSize(70, 25),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(60, 60, 60),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Right | AnchorStyles.Top
            };
            _btnManage.FlatAppearance.BorderSize = 0;
            // The panel only raises ManageClicked; with no subscriber the click does nothing.
            _btnManage.Click += (s, e) => ManageClicked?.Invoke(this, EventArgs.Empty);

            // The buttons sit at the default location (0,0) until PositionButtons places them.
            _headerPanel.Controls.AddRange(new Control[] { _headerLabel, _btnRefresh, _btnManage });

            // DataGridView
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.FromArgb(30, 30, 30),
                GridColor = Color.FromArgb(60, 60, 60),
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersHeight = Scale(30),
                RowTemplate = { Height = Scale(28) },
                EnableHeadersVisualStyles = false
            };

            // Style headers
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 45, 48);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 45, 48);

            _grid.DefaultCellStyle.BackColor = Color.FromArgb(30, 30, 30);
            _grid.DefaultCellStyle.ForeColor = Color.LightGray;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 70, 70);
            _grid.DefaultCellStyle.SelectionForeColor = Color.White;

            _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(37, 37, 38);

            // Columns
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Status",
                HeaderText = "",
                Width = Scale(25),
                MinimumWidth = Scale(25),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            });
            // Only Status has a fixed width. The other four columns share the remaining width by
            // FillWeight 35:20:15:35, so DeviceName and LastSeen each get a third (35 of 105).
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "DeviceName", HeaderText = "Device", FillWeight = 35 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Type", FillWeight = 20 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CashDrawer", HeaderText = "Drawer", FillWeight = 15 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastSeen", HeaderText = "Last Seen", FillWeight = 35 });

            _grid.CellDoubleClick += Grid_CellDoubleClick;
            _grid.CellFormatting += Grid_CellFormatting;

            // The Fill grid is added before the Top header because WinForms docks the last-added
            // control first. In this order the header takes the top strip and the grid fills the
            // space below it.
            Controls.Add(_grid);
            Controls.Add(_headerPanel);

            // Position buttons on resize
            Resize += (s, e) => PositionButtons();
        }

        /// <summary>
        /// Position buttons in top-right corner.
        /// </summary>
        private void PositionButtons()
        {
            // Manage sits 10 scaled pixels from the right edge, and Refresh sits 5 pixels to its
            // left, both 5 pixels down. Refresh is computed from Manage's new Left, so Manage must
            // be placed first.
            _btnManage.Location = new Point(Width - _btnManage.Width - Scale(10), Scale(5));
            _btnRefresh.Location = new Point(_btnManage.Left - _btnRefresh.Width - Scale(5), Scale(5));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Places the buttons once the control has loaded, which covers the case where no
            // Resize fires after construction.
            PositionButtons();
        }

        #endregion

        #region Theme

        /// <summary>
        /// Apply theme colors.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
            Color backColor, headerBackColor, headerTextColor;
            Color buttonBackColor, buttonTextColor;
            Color gridBackColor, gridHeaderBackColor, gridHeaderTextColor, gridForeColor;
            Color gridRowSelectedBackColor, gridGridColor, gridAlternateRowBackColor;

            // Only colors change; fonts, sizes and rows stay as they are. Disabled devices stay
            // gray because Grid_CellFormatting sets their fore color at paint time, and the
            // placeholder row keeps its own gray style.
            if (isDark)
            {
                // Dark theme colors
                backColor = Color.FromArgb(45, 45, 48);
                headerBackColor = Color.FromArgb(37, 37, 38);
                headerTextColor = Color.White;

                buttonBackColor = Color.FromArgb(60, 60, 60);
                buttonTextColor = Color.White;

                gridBackColor = Color.FromArgb(30, 30, 30);
                gridHeaderBackColor = Color.FromArgb(37, 37, 38);
                gridHeaderTextColor = Color.White;
                gridForeColor = Color.LightGray;
                gridRowSelectedBackColor = Color.FromArgb(70, 70, 70);
                gridGridColor = Color.FromArgb(60, 60, 60);
                gridAlternateRowBackColor = Color.FromArgb(37, 37, 38);
            }
            else
            {
                // Light theme colors
                backColor = Color.FromArgb(245, 245, 245);
                headerBackColor = Color.FromArgb(240, 240, 240);
                headerTextColor = Color.Black;

                buttonBackColor = Color.FromArgb(225, 225, 225);
                buttonTextColor = Color.Black;

                gridBackColor = Color.White;
                gridHeaderBackColor = Color.FromArgb(240, 240, 240);
                gridHeaderTextColor = Color.Black;
                gridForeColor = Color.Black;
                gridRowSelectedBackColor = Color.FromArgb(180, 210, 240);
                gridGridColor = Color.FromArgb(200, 200, 200);
                gridAlternateRowBackColor = Color.FromArgb(248, 248, 248);
            }

            // Panel
            BackColor = backColor;

            // Header
            _headerPanel.BackColor = headerBackColor;
            _headerLabel.ForeColor = headerTextColor;

            // Buttons
            _btnManage.BackColor = buttonBackColor;
            _btnManage.ForeColor = buttonTextColor;
            _btnRefresh.BackColor = buttonBackColor;
            _btnRefresh.ForeColor = buttonTextColor;

            // Grid
            _grid.BackgroundColor = gridBackColor;
            _grid.GridColor = gridGridColor;

            _grid.ColumnHeadersDefaultCellStyle.BackColor = gridHeaderBackColor;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = gridHeaderTextColor;
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = gridHeaderBackColor;

            _grid.DefaultCellStyle.BackColor = gridBackColor;
            _grid.DefaultCellStyle.ForeColor = gridForeColor;
            _grid.DefaultCellStyle.SelectionBackColor = gridRowSelectedBackColor;
            // Selected text gets full contrast against the selection color of each palette.
            _grid.DefaultCellStyle.SelectionForeColor = isDark ? Color.White : Color.Black;

            _grid.AlternatingRowsDefaultCellStyle.BackColor = gridAlternateRowBackColor;

            // Force refresh
            _grid.Invalidate();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Refresh the devices list.
        /// </summary>
        public void RefreshDevices()
        {
            // Clears every row, including an earlier placeholder row, so repeated calls never
            // duplicate entries.
            _grid.Rows.Clear();

            // The shared configuration list is read directly; apart from the row Tags, the grid
            // keeps no copy of the data.
            var devices = AppConfig.Instance.PairedDevices;
            // The count in the header includes disabled devices.
            _headerLabel.Text = $"📱 Paired Devices ({devices.Count})";

            foreach (var device in devices)
            {
                int rowIdx = _grid.Rows.Add();
                var row = _grid.Rows[rowIdx];

                string statusIcon = device.IsEnabled ? "🟢" : "⚫";
                // Uses the general short date-time format of the current culture; a device that
                // never connected shows "Never".
                string lastSeen = device.LastConnected?.ToString("g") ?? "Never";

                row.Cells["Status"].Value = statusIcon;
                row.Cells["DeviceName"].Value = device.DeviceName;
                row.Cells["Type"].Value = device.DeviceType;
                row.Cells["CashDrawer"].Value = device.CashDrawer;
                row.Cells["LastSeen"].Value = lastSeen;
                // Tag links the row back to its config object for double-click and formatting;
                // both handlers ignore rows without a Tag.
                row.Tag = device;

                // Tooltip with more info
                row.Cells["Status"].ToolTipText = device.Status;
                // At most the first 8 characters of the key; a null or shorter key shows what it has.
                row.Cells["DeviceName"].ToolTipText = $"API Key: {device.ApiKey?.Substring(0, Math.Min(8, device.ApiKey.Length))}...";
            }

            // Show "No devices" message
            if (devices.Count == 0)
            {
                // The placeholder row has no Tag, so double-clicking it raises nothing and
                // Grid_CellFormatting leaves its gray italic style alone.
                int rowIdx = _grid.Rows.Add();
                _grid.Rows[rowIdx].Cells["DeviceName"].Value = "(No devices paired)";
                _grid.Rows[rowIdx].DefaultCellStyle.ForeColor = Color.Gray;
                _grid.Rows[rowIdx].DefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Italic);
            }
        }

        /// <summary>
        /// Update a device's last connected time.
        /// </summary>
        public void UpdateDeviceLastConnected(string apiKey, string? ipAddress = null)
        {
            // String equality here is ordinal and case-sensitive, and only the first match is
            // updated; a null apiKey matches a device whose ApiKey is null.
            var device = AppConfig.Instance.PairedDevices.FirstOrDefault(d => d.ApiKey == apiKey);
            // When no device matches, nothing is saved and the grid is left unchanged.
            if (device != null)
            {
                device.LastConnected = DateTime.Now;
                // Overwrites the stored address even when ipAddress is omitted, in which case it
                // becomes null.
                device.IpAddress = ipAddress;
                // The configuration is changed and saved on the calling thread. Only the grid
                // rebuild is marshalled to the UI thread, queued with BeginInvoke so the caller
                // does not wait for it.
                AppConfig.Instance.Save();

                // Refresh on UI thread
                if (InvokeRequired)
                    BeginInvoke(new Action(RefreshDevices));
                else
                    RefreshDevices();
            }
        }

        /// <summary>
        /// Get devices that can accept connections.
        /// </summary>
        public List<PairedDeviceConfig> GetActiveDevices()
        {
            // Builds a new list on each call holding only enabled devices, in configuration order.
            return AppConfig.Instance.PairedDevices
                .Where(d => d.IsEnabled)
                .ToList();
        }

        #endregion

        #region Events

        public event EventHandler? ManageClicked;
        /// <summary>
        /// Raised with the row's PairedDeviceConfig as the event argument.
        /// </summary>
        public event EventHandler<PairedDeviceConfig>? DeviceDoubleClicked;

        private void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for the column header, which has no device behind it.
            if (e.RowIndex >= 0)
            {
                var device = _grid.Rows[e.RowIndex].Tag as PairedDeviceConfig;
                if (device != null)
                {
                    DeviceDoubleClicked?.Invoke(this, device);
                }
            }
        }

        private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells belong to no data row, so they are skipped.
            if (e.RowIndex < 0) return;

            var row = _grid.Rows[e.RowIndex];
            // Runs every time a cell is formatted, so for disabled devices this gray overrides
            // both theme and default cell colors; enabled devices keep the grid's styles.
            if (row.Tag is PairedDeviceConfig device && !device.IsEnabled)
            {
                e.CellStyle!.ForeColor = Color.Gray;
            }
        }

        #endregion
    }
}
