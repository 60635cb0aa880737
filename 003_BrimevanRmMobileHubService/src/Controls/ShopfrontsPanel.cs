/*
 * Shows the shopfronts held in AppConfig.Instance as rows of a read-only grid, each row with a
 * status icon, a name and a path. A header above the grid shows the count and has Refresh and
 * Manage buttons. Every size passes through Scale, which uses the screen DPI read in the
 * constructor, so that value has to be set before any control is built. RefreshShopfronts rebuilds
 * the rows and stores each ShopfrontConfig in its row's Tag, which the double-click and
 * cell-formatting handlers read back. The panel raises ManageClicked and ShopfrontDoubleClicked
 * but changes no configuration itself, and ApplyTheme swaps between a light and a dark colour set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service.Controls;

public class ShopfrontsPanel : UserControl
{
    private DataGridView _grid;
    private Label _headerLabel;
    private Button _btnManage;
    private Button _btnRefresh;
    private Panel _headerPanel;

    public event EventHandler? ManageClicked;
    public event EventHandler<ShopfrontConfig>? ShopfrontDoubleClicked;

    /// <summary>
    /// Converts a size given in 96-DPI pixels to the current screen and truncates the result: at
    /// 120 DPI the factor is 1.25, so Scale(25) gives 31.
    /// </summary>
    private int Scale(int value) => (int)(value * _dpiScale);

    private Size ScaleSize(int w, int h) => new(Scale(w), Scale(h));

    private Point ScalePoint(int x, int y) => new(Scale(x), Scale(y));

    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96; the constructor overwrites the 1.0 before any
    /// control is created.
    /// </summary>
    private float _dpiScale = 1.0f;

    public ShopfrontsPanel()
    {
        // Calculate DPI scale immediately on construction
        using (var g = Graphics.FromHwnd(IntPtr.Zero)) _dpiScale = g.DpiX / 96.0f;
        // InitializeComponents must run after the DPI factor is set, because every size in it is
        // scaled.
        InitializeComponents();
        // Runs after the grid and header label exist, since it fills both, and it reads
        // AppConfig.Instance as soon as the panel is constructed.
        RefreshShopfronts();
    }

    private void InitializeComponents()
    {
        // These starting colours are the same as the dark set in ApplyTheme.
        this.BackColor = Color.FromArgb(45, 45, 48);
        Padding = new Padding(Scale(5));

        // Header panel
        _headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = Scale(35),
            BackColor = Color.FromArgb(37, 37, 38)
        };

        // RefreshShopfronts replaces this text with one that includes the shopfront count.
        _headerLabel = new Label
        {
            Text = "📁 Shopfronts",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Location = ScalePoint(5, 0),
            Size = ScaleSize(150, 35)
        };

        // The buttons get no Location here; PositionButtons places them.
        _btnRefresh = new Button
        {
            Text = "⟲",
            Size = ScaleSize(28, 25),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(60, 60, 60),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _btnRefresh.FlatAppearance.BorderSize = 0;
        _btnRefresh.Click += (s, e) => RefreshShopfronts();

        _btnManage = new Button
        {
            Text = "Manage",
            Size = ScaleSize(70, 25),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(60, 60, 60),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _btnManage.FlatAppearance.BorderSize = 0;
        // Only raises the event; the panel does no managing itself.
        _btnManage.Click += (s, e) => ManageClicked?.Invoke(this, EventArgs.Empty);

        _headerPanel.Controls.AddRange(new Control[] { _headerLabel, _btnRefresh, _btnManage });

        // Grid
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

        // Custom header colours show only because EnableHeadersVisualStyles is false; with visual
        // styles on, WinForms draws headers with the system theme.
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 45, 48);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        // Set equal to the header background so that header cells show no highlight colour.
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 45, 48);
        _grid.DefaultCellStyle.BackColor = Color.FromArgb(30, 30, 30);
        _grid.DefaultCellStyle.ForeColor = Color.LightGray;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 70, 70);
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(37, 37, 38);

        // The status column holds only an icon and is fixed at 25 scaled pixels, outside fill
        // sizing. Name and Path then split the remaining width 40:60.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Status",
            HeaderText = "",
            Width = Scale(25),
            MinimumWidth = Scale(25),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Name",
            HeaderText = "Name",
            FillWeight = 40f
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Path",
            HeaderText = "Path",
            FillWeight = 60f
        });

        _grid.CellDoubleClick += Grid_CellDoubleClick;
        _grid.CellFormatting += Grid_CellFormatting;

        // The grid is added before the header, so the header comes later in the collection and
        // docks to the top first. The Fill grid then takes only the space below the header instead
        // of sitting under it.
        Controls.Add(_grid);
        Controls.Add(_headerPanel);

        // The buttons are placed by hand from the right edge on every resize, rather than left to
        // their anchors.
        Resize += (s, e) => PositionButtons();
    }

    /// <summary>
    /// Places Manage 10 scaled pixels in from the right edge and Refresh 5 to the left of it, both
    /// 5 down. At scale 1 with Width 300, Manage sits at x 220 and Refresh at x 187.
    /// </summary>
    private void PositionButtons()
    {
        _btnManage.Location = new Point(Width - _btnManage.Width - Scale(10), Scale(5));
        _btnRefresh.Location = new Point(_btnManage.Left - _btnRefresh.Width - Scale(5), Scale(5));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The size is settled once the control loads, so the buttons are placed here before any
        // resize happens.
        PositionButtons();
    }

    /// <summary>
    /// Picks one of two colour sets and repaints. The placeholder row's grey and the red or grey
    /// text set in Grid_CellFormatting do not come from these colours, so they look the same in
    /// both themes.
    /// </summary>
    public void ApplyTheme(bool isDark)
    {
        Color bg, header, gridBg, altBg, text, bright, select, border, btn;

        if (!isDark)
        {
            bg = Color.FromArgb(245, 245, 245);
            header = Color.FromArgb(240, 240, 240);
            gridBg = Color.White;
            text = Color.Black;
            bright = Color.Black;
            select = Color.FromArgb(180, 210, 240);
            border = Color.FromArgb(200, 200, 200);
            altBg = Color.FromArgb(248, 248, 248);
            btn = Color.FromArgb(225, 225, 225);
        }
        else
        {
            bg = Color.FromArgb(45, 45, 48);
            header = Color.FromArgb(37, 37, 38);
            gridBg = Color.FromArgb(30, 30, 30);
            text = Color.LightGray;
            bright = Color.White;
            select = Color.FromArgb(70, 70, 70);
            border = Color.FromArgb(60, 60, 60);
            altBg = Color.FromArgb(37, 37, 38);
            btn = Color.FromArgb(60, 60, 60);
        }

        BackColor = bg;
        _headerPanel.BackColor = header;
        _headerLabel.ForeColor = bright;
        _btnManage.BackColor = btn;
        _btnManage.ForeColor = bright;
        _btnRefresh.BackColor = btn;
        _btnRefresh.ForeColor = bright;

        _grid.BackgroundColor = gridBg;
        _grid.GridColor = border;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = header;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = bright;
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = header;
        _grid.DefaultCellStyle.BackColor = gridBg;
        _grid.DefaultCellStyle.ForeColor = text;
        _grid.DefaultCellStyle.SelectionBackColor = select;
        _grid.DefaultCellStyle.SelectionForeColor = isDark ? Color.White : Color.Black;
        _grid.AlternatingRowsDefaultCellStyle.BackColor = altBg;

        // Forces a repaint so the rows already shown pick up the new default styles.
        _grid.Invalidate();
    }

    /// <summary>
    /// Clears and rebuilds every row from the current configuration, so calling it again never
    /// duplicates rows.
    /// </summary>
    public void RefreshShopfronts()
    {
        _grid.Rows.Clear();
        var shopfronts = AppConfig.Instance.Shopfronts;

        _headerLabel.Text = $"📁 Shopfronts ({shopfronts.Count})";

        foreach (var shopfront in shopfronts)
        {
            var rowIndex = _grid.Rows.Add();
            var row = _grid.Rows[rowIndex];

            // Status indicator
            var statusIcon = !shopfront.IsValid ? "🔴" : (shopfront.IsEnabled ? "🟢" : "⚫");
            // Invalid takes precedence over disabled. An invalid shopfront shows red whether it is
            // enabled or not; a valid one shows green when enabled and black when disabled.
            row.Cells["Status"].Value = statusIcon;

            row.Cells["Name"].Value = shopfront.Name;
            row.Cells["Path"].Value = shopfront.FolderPath;
            // The Tag links the row back to its config object for the double-click and formatting
            // handlers.
            row.Tag = shopfront;

            // Tooltip for status
            row.Cells["Status"].ToolTipText = shopfront.Status;
            row.Cells["Path"].ToolTipText = shopfront.FolderPath;
        }

        // No shopfronts message
        if (shopfronts.Count == 0)
        {
            // The placeholder row has no Tag, so double-clicking it raises nothing and
            // Grid_CellFormatting leaves its grey italic style alone.
            var rowIndex = _grid.Rows.Add();
            _grid.Rows[rowIndex].Cells["Name"].Value = "(No shopfronts configured)";
            _grid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Gray;
            _grid.Rows[rowIndex].DefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Italic);
        }
    }

    private void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // RowIndex is -1 when the header row is double-clicked, and that value must not be used to
        // index Rows.
        if (e.RowIndex >= 0)
        {
            var shopfront = _grid.Rows[e.RowIndex].Tag as ShopfrontConfig;
            if (shopfront != null)
            {
                ShopfrontDoubleClicked?.Invoke(this, shopfront);
            }
        }
    }

    /// <summary>
    /// Runs for each cell as it is painted and recolours the text of a whole row by shopfront
    /// state. Rows that are valid and enabled keep the theme's text colour.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0)
            return;

        var row = _grid.Rows[e.RowIndex];
        var shopfront = row.Tag as ShopfrontConfig;

        if (shopfront != null)
        {
            // Checked first so that an invalid shopfront is red even when disabled, which matches
            // its status icon.
            if (!shopfront.IsValid)
            {
                e.CellStyle.ForeColor = Color.IndianRed;
            }
            else if (!shopfront.IsEnabled)
            {
                e.CellStyle.ForeColor = Color.Gray;
            }
        }
    }

    /// <summary>
    /// Filters the configuration directly instead of reading the grid, so the result reflects
    /// current settings even before a refresh. Each call returns a new list.
    /// </summary>
    public List<ShopfrontConfig> GetActiveShopfronts()
    {
        return AppConfig.Instance.Shopfronts
            .Where(s => s.IsEnabled && s.IsValid)
            .ToList();
    }

    /// <summary>
    /// Also sets the cursor back to the default arrow, so a disabled button no longer shows the
    /// hand cursor.
    /// </summary>
    public void SetManageEnabled(bool enabled)
    {
        _btnManage.Enabled = enabled;
        _btnManage.Cursor = enabled ? Cursors.Hand : Cursors.Default;
    }
}
