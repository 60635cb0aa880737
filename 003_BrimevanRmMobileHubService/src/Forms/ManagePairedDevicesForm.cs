/*
 * Shows every paired device in the shared AppConfig.Instance and edits that list in place: each
 * button changes the config objects, then SaveAndReload saves through AppConfig.Instance.Save and
 * rebuilds every row. Each row's Tag holds its PairedDeviceConfig, which Selected reads back, so
 * the buttons act on the very objects the config holds. Reload reselects the device it is given by
 * reference, so a changed or new device stays highlighted after the rebuild.
 */
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service.Forms;

/// <summary>
/// Lists the paired devices in AppConfig, enables/disables and removes them, and makes a new
/// pairing code (a pending device the mobile app claims with POST /api/pair). Each change is saved
/// at once.
/// </summary>
public class ManagePairedDevicesForm : DpiAwareForm
{
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false
    };

    public ManagePairedDevicesForm(PairedDeviceConfig? select = null)
    {
        Text = "Manage Paired Devices";
        ClientSize = new Size(700, 360);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;

        _list.Columns.Add("Device", 160);
        _list.Columns.Add("Type", 80);
        _list.Columns.Add("Drawer", 60);
        _list.Columns.Add("Status", 80);
        _list.Columns.Add("Last Seen", 150);
        _list.Columns.Add("Pairing Code", 140);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
        AddButton(buttons, "New Pairing Code", () =>
        {
            // The new device starts disabled under a placeholder name, and gets an API key, a
            // pairing code and the code's expiry before it is added and saved, so the saved entry
            // already carries the code the user is shown.
            var device = new PairedDeviceConfig { DeviceName = "Pending...", IsEnabled = false };
            device.GenerateApiKey();
            device.GeneratePairingCode();
            device.SetPairingCodeExpiry();
            AppConfig.Instance.PairedDevices.Add(device);
            Logger.Log($"Pairing code generated on the desktop, expires at {device.PairingCodeExpiresAt:HH:mm:ss}");
            SaveAndReload(device);
            UiNotifier.NotifyPairingCode(device.PairingCode);
        });
        AddButton(buttons, "Enable/Disable", () =>
        {
            // Does nothing when no row is selected.
            if (Selected is not { } device) return;
            device.IsEnabled = !device.IsEnabled;
            SaveAndReload(device);
        });
        AddButton(buttons, "Remove", () =>
        {
            if (Selected is not { } device) return;
            if (MessageBox.Show(this, $"Remove device '{device.DeviceName}'? It will have to pair again.", "Remove Device",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            AppConfig.Instance.PairedDevices.Remove(device);
            // Passing null leaves no row selected, because the removed device no longer appears in
            // the list.
            SaveAndReload(null);
        });
        AddButton(buttons, "Close", Close);

        Controls.Add(_list);
        Controls.Add(buttons);
        Reload(select);
    }

    private PairedDeviceConfig? Selected =>
        _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as PairedDeviceConfig : null;

    private void Reload(PairedDeviceConfig? select)
    {
        _list.Items.Clear();
        foreach (var device in AppConfig.Instance.PairedDevices)
        {
            // A pending device shows its code until it expires.
            var code = string.IsNullOrEmpty(device.PairingCode) ? ""
                : device.IsPairingCodeExpired ? $"{device.PairingCode} (expired)"
                : $"{device.PairingCode} (until {device.PairingCodeExpiresAt:HH:mm})";
            var item = new ListViewItem(new[]
            {
                device.DeviceName, device.DeviceType, device.CashDrawer, device.Status, device.LastSeenText, code
            }) { Tag = device };
            _list.Items.Add(item);
            // Compared by reference, so only the exact object passed in is highlighted; every
            // other row is set to unselected.
            item.Selected = device == select;
        }
    }

    private void SaveAndReload(PairedDeviceConfig? select)
    {
        AppConfig.Instance.Save();
        Reload(select);
    }
}
