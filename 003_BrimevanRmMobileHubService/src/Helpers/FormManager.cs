/*
 * Closes every open form whose class name is in a fixed set. When called off the UI thread, it
 * marshals the work through the first open form with BeginInvoke and returns before the forms
 * close.
 */
using System;
using System.Windows.Forms;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

public static class FormManager
{
    private static readonly HashSet<string> _formTypesToClose = new HashSet<string>
    {
        "ManagePairedDevicesForm",
        "ManageShopfrontsForm",
        "RegistrationForm",
        "SettingsForm",
        "TaskHistoryForm"
    };

    public static void CloseAllOpenDialogs()
    {
        if (Application.OpenForms.Count == 0) return;

        var mainForm = Application.OpenForms[0];
        if (mainForm == null || mainForm.IsDisposed) return;
        if (mainForm.InvokeRequired)
        {
            mainForm.BeginInvoke((Action)(CloseDialogsOnUIThread));
            return;
        }

        CloseDialogsOnUIThread();
    }

    private static void CloseDialogsOnUIThread()
    {
        // The loop walks backwards because Close removes forms from Application.OpenForms.
        for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
        {
            var form = Application.OpenForms[i];
            if (form != null && _formTypesToClose.Contains(form.GetType().Name))
            {
                Logger.Log($"Closing form due to incoming API request: {form.GetType().Name}");
                form.Close();
            }
        }
    }
}
