/*
 * Manages AppConfig.Instance.Shopfronts the same way as the paired devices: rows are tagged with
 * their ShopfrontConfig, and every change is saved and the rows rebuilt by SaveAndReload, with the
 * changed shopfront reselected. Adding and editing share one modal dialog, Edit. It copies the
 * typed values into the shopfront only when OK passes validation and either the database test
 * succeeds or the user agrees to save anyway. A new shopfront joins the list only after OK. When
 * the form is opened with a shopfront to edit, that row is selected at once and its dialog opens
 * once the form is shown.
 */
using Brimevan.Rm.MobileHub.Service.Db;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service.Forms;

/// <summary>
/// Adds, edits, enables/disables and removes the shopfronts in AppConfig; each change is saved at
/// once. Opened from the shopfronts panel (Manage, or a double-click that edits that shopfront).
/// </summary>
public class ManageShopfrontsForm : DpiAwareForm
{
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false
    };

    public ManageShopfrontsForm(ShopfrontConfig? edit = null)
    {
        Text = "Manage Shopfronts";
        ClientSize = new Size(640, 360);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;

        _list.Columns.Add("Name", 160);
        _list.Columns.Add("Folder", 300);
        _list.Columns.Add("Status", 120);
        _list.DoubleClick += (s, e) => EditSelected();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
        // The new ShopfrontConfig is not added here; Edit adds it only when the dialog returns OK,
        // so cancelling leaves no empty entry behind.
        AddButton(buttons, "Add...", () => Edit(new ShopfrontConfig(), isNew: true));
        AddButton(buttons, "Edit...", EditSelected);
        AddButton(buttons, "Enable/Disable", () =>
        {
            if (Selected is not { } shopfront) return;
            shopfront.IsEnabled = !shopfront.IsEnabled;
            SaveAndReload(shopfront);
        });
        AddButton(buttons, "Remove", () =>
        {
            // Does nothing without a selection, and removes only after the user answers Yes.
            if (Selected is not { } shopfront) return;
            if (MessageBox.Show(this, $"Remove shopfront '{shopfront.Name}'?", "Remove Shopfront",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            AppConfig.Instance.Shopfronts.Remove(shopfront);
            SaveAndReload(null);
        });
        AddButton(buttons, "Close", Close);

        Controls.Add(_list);
        Controls.Add(buttons);
        Reload(edit);
        // Edit is deferred to Shown, so its dialog opens with this form already on screen as its
        // owner.
        if (edit != null)
            Shown += (s, e) => Edit(edit, isNew: false);
    }

    private ShopfrontConfig? Selected =>
        _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as ShopfrontConfig : null;

    private void EditSelected()
    {
        if (Selected is { } shopfront)
            Edit(shopfront, isNew: false);
    }

    private void Reload(ShopfrontConfig? select)
    {
        _list.Items.Clear();
        foreach (var shopfront in AppConfig.Instance.Shopfronts)
        {
            var item = new ListViewItem(new[] { shopfront.Name, shopfront.FolderPath, shopfront.Status }) { Tag = shopfront };
            _list.Items.Add(item);
            // Compared by reference, so only the exact object passed in ends up selected.
            item.Selected = shopfront == select;
        }
    }

    private void SaveAndReload(ShopfrontConfig? select)
    {
        AppConfig.Instance.Save();
        Reload(select);
    }

    /// <summary>
    /// Name, folder, database password and enabled flag. OK tests the database (recent.mdb in the
    /// folder) and asks before saving one that cannot be opened.
    /// </summary>
    private void Edit(ShopfrontConfig shopfront, bool isNew)
    {
        // A plain DpiAwareForm built afresh on each call and disposed by using when Edit returns;
        // every control below is created for it.
        using var dialog = new DpiAwareForm
        {
            Text = isNew ? "Add Shopfront" : "Edit Shopfront", ClientSize = new Size(480, 170),
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false
        };
        // Column 0 holds the labels, column 1 stretches to the remaining width for the text boxes,
        // and column 2 holds the Browse button.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(10) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var txtName = new TextBox { Text = shopfront.Name, Dock = DockStyle.Fill };
        var txtFolder = new TextBox { Text = shopfront.FolderPath, Dock = DockStyle.Fill };
        // A null password is shown as empty. Whatever is typed is saved back, so OK with an empty
        // box stores an empty string rather than null.
        var txtPassword = new TextBox { Text = shopfront.DatabasePassword ?? "", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        var chkEnabled = new CheckBox { Text = "Enabled", Checked = shopfront.IsEnabled, AutoSize = true };
        var btnBrowse = new Button { Text = "Browse...", AutoSize = true };
        btnBrowse.Click += (s, e) =>
        {
            // The browser opens at the folder currently typed, not at the saved one.
            using var browser = new FolderBrowserDialog { SelectedPath = txtFolder.Text };
            if (browser.ShowDialog(dialog) == DialogResult.OK)
                txtFolder.Text = browser.SelectedPath;
        };
        var btnOk = new Button { Text = "OK", AutoSize = true, MinimumSize = StandardButtonSize };
        // Only Cancel closes through its own DialogResult. OK has none, so the dialog stays open
        // until its click handler sets DialogResult itself, which lets a failed check simply
        // return.
        var btnCancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = StandardButtonSize, DialogResult = DialogResult.Cancel };
        btnOk.Click += (s, e) =>
        {
            var name = txtName.Text.Trim();
            var folder = txtFolder.Text.Trim();
            // Both values are trimmed first, so text made only of spaces counts as empty.
            if (name.Length == 0 || folder.Length == 0)
            {
                MessageBox.Show(dialog, "Name and folder are required.", "Shopfront", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The untrimmed password is tested against recent.mdb in the typed folder. On failure
            // only the error text is shown, and anything but Yes keeps the dialog open with the
            // shopfront unchanged.
            var (success, _, error) = WriteTransactionDbHelper.TestDatabaseConnection(folder, txtPassword.Text);
            if (!success && MessageBox.Show(dialog, $"Database connection test failed: {error}\n\nSave anyway?",
                    "Shopfront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Values are copied only once every check has passed, so a cancelled or rejected edit
            // leaves the shopfront exactly as it was.
            shopfront.Name = name;
            shopfront.FolderPath = folder;
            shopfront.DatabasePassword = txtPassword.Text;
            shopfront.IsEnabled = chkEnabled.Checked;
            dialog.DialogResult = DialogResult.OK;
        };

        table.Controls.Add(new Label { Text = "Name:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        table.Controls.Add(txtName, 1, 0);
        table.Controls.Add(new Label { Text = "Folder:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        table.Controls.Add(txtFolder, 1, 1);
        table.Controls.Add(btnBrowse, 2, 1);
        table.Controls.Add(new Label { Text = "Database password:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        table.Controls.Add(txtPassword, 1, 2);
        table.Controls.Add(chkEnabled, 1, 3);
        var okCancel = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        okCancel.Controls.Add(btnCancel);
        okCancel.Controls.Add(btnOk);
        // Row 4 spans all three columns, so RightToLeft places OK and Cancel together at the right
        // edge.
        table.Controls.Add(okCancel, 0, 4);
        table.SetColumnSpan(okCancel, 3);
        dialog.Controls.Add(table);
        // Enter runs OK's click handler with its checks, and Escape closes the dialog as a cancel.
        dialog.AcceptButton = btnOk;
        dialog.CancelButton = btnCancel;

        // Cancel, or closing the window, returns here with nothing added, logged or saved.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // The new shopfront is added before the save, so the saved config includes it and Reload
        // can select it.
        if (isNew)
            AppConfig.Instance.Shopfronts.Add(shopfront);
        Logger.Log($"Shopfront {(isNew ? "added" : "updated")}: {shopfront.Name} ({shopfront.FolderPath})");
        SaveAndReload(shopfront);
    }
}
