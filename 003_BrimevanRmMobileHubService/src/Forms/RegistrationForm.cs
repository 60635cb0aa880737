/*
 * Builds a licence dialog around a LicenseManager made from the default root path and from the
 * Keygen account and product token in AppConfig. ShowStatus fills the status label from
 * GetLicenseStatus, once at start and again after each call. Activate and Transfer both go through
 * RunAsync. It checks that a key was entered, disables both buttons while the call is awaited, and
 * writes the outcome to the result label. One CancellationTokenSource is passed to every call and
 * cancelled when the form closes, and RunAsync checks IsDisposed before it touches any control
 * after the await.
 */
using System.Drawing;
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Licensing;

namespace Brimevan.Rm.MobileHub.Service.Forms
{
    /// <summary>
    /// Enter the licence key and activate it on this machine or transfer it here from another one;
    /// shows the stored licence status and the licensing service's last answer.
    /// </summary>
    public class RegistrationForm : DpiAwareForm
    {
        /// <summary>
        /// These are nullable because InitializeComponents creates them rather than their
        /// declarations; later code reaches them with "!".
        /// </summary>
        private Label? lblStatus;
        private TextBox? txtLicenseKey;
        private TextBox? txtLicenseId;
        private Label? lblResult;
        private Button? btnActivate;
        private Button? btnTransfer;
        private Button? btnClose;

        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// One source serves the whole form, so closing the form cancels whichever licence call is
        /// still running.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        public RegistrationForm()
        {
            var config = AppConfig.Instance;
            _licenseManager = new LicenseManager(LicenseManager.GetDefaultRootPath(), config.KeygenAccount, config.KeygenProductToken);
            InitializeComponents();
            ShowStatus();
        }

        private void InitializeComponents()
        {
            // Layout is suspended while the controls are added, then done once at the end.
            SuspendLayout();

            Text = "Registration";
            ClientSize = new Size(480, 300);
            MinimumSize = new Size(420, 280);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(15),
                AutoSize = false
            };
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // status
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // licence key
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // licence id
            // Only this row takes a percentage, so the spare height goes to the service's answer
            // while the other rows keep their natural size.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // service's answer
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // buttons

            // A width limit of 440 with a height of 0 makes the auto-sized label wrap at 440 and
            // grow downward, which allows a two-line status.
            lblStatus = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 12)
            };
            mainPanel.Controls.Add(lblStatus, 0, 0);
            mainPanel.SetColumnSpan(lblStatus, 2);

            txtLicenseKey = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            mainPanel.Controls.Add(new Label { Text = "License Key:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 10, 3) }, 0, 1);
            mainPanel.Controls.Add(txtLicenseKey, 1, 1);

            // Optional: validation normally supplies the licence id.
            txtLicenseId = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            mainPanel.Controls.Add(new Label { Text = "License ID (optional):", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 10, 3) }, 0, 2);
            mainPanel.Controls.Add(txtLicenseId, 1, 2);

            lblResult = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(80, 80, 80),
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 12, 0, 0)
            };
            mainPanel.Controls.Add(lblResult, 0, 3);
            mainPanel.SetColumnSpan(lblResult, 2);

            // With RightToLeft, the first button added sits at the right edge: Close ends up
            // rightmost, then Transfer, then Activate.
            var buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                WrapContents = false,
                Margin = new Padding(0, 5, 0, 0)
            };
            btnClose = new Button { Text = "Close", AutoSize = true, MinimumSize = StandardButtonSize, DialogResult = DialogResult.Cancel, Margin = new Padding(0) };
            btnTransfer = new Button { Text = "Transfer", AutoSize = true, MinimumSize = StandardButtonSize, Margin = new Padding(0, 0, 6, 0) };
            btnActivate = new Button { Text = "Activate", AutoSize = true, MinimumSize = StandardButtonSize, Margin = new Padding(0, 0, 6, 0) };
            // Activate also passes the account and the trimmed licence id, and drops the fourth
            // part of the result to fit the three-part shape that RunAsync takes.
            btnActivate.Click += async (s, e) => await RunAsync(async ct =>
            {
                var (ok, code, detail, _) = await _licenseManager.RegisterOrActivateAsync(AppConfig.Instance.KeygenAccount, LicenseKey, txtLicenseId?.Text.Trim(), ct);
                return (ok, code, detail);
            });
            // Transfer needs only the key.
            btnTransfer.Click += async (s, e) => await RunAsync(ct => _licenseManager.TransferAsync(LicenseKey, ct));
            buttonPanel.Controls.Add(btnClose);
            buttonPanel.Controls.Add(btnTransfer);
            buttonPanel.Controls.Add(btnActivate);
            mainPanel.Controls.Add(buttonPanel, 0, 4);
            mainPanel.SetColumnSpan(buttonPanel, 2);

            Controls.Add(mainPanel);
            // Enter runs Activate, and Escape closes the form through Close's Cancel result.
            AcceptButton = btnActivate;
            CancelButton = btnClose;

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Trimmed; empty when the text box does not exist.
        /// </summary>
        private string LicenseKey => txtLicenseKey?.Text.Trim() ?? "";

        private void ShowStatus()
        {
            var status = _licenseManager.GetLicenseStatus();
            // Joins the code and the detail with " - ", skipping either when empty. For example,
            // code "A" and detail "B" give "A - B", and both empty give "", so no second line is
            // shown.
            var detail = string.Join(" - ", new[] { status.Code, status.Detail }.Where(t => !string.IsNullOrEmpty(t)));
            lblStatus!.Text = $"Status: {status.State}" + (status.IsReadOnly ? " (read-only)" : "") + (detail.Length > 0 ? "\n" + detail : "");
            // The colour follows CanWrite alone, not the State text.
            lblStatus.ForeColor = status.CanWrite ? Color.DarkGreen : Color.DarkRed;
        }

        /// <summary>
        /// Runs one licence call with the buttons disabled, then shows the refreshed status and the
        /// service's answer.
        /// </summary>
        private async Task RunAsync(Func<CancellationToken, Task<(bool ok, string code, string detail)>> call)
        {
            // An empty key stops here, before any button is disabled or any call is made.
            if (LicenseKey.Length == 0)
            {
                MessageBox.Show(this, "Enter the license key.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Close stays enabled, so the form can still be closed while a call runs, and that
            // also cancels the call.
            btnActivate!.Enabled = btnTransfer!.Enabled = false;
            string answer;
            try
            {
                var (ok, code, detail) = await call(_cts.Token);
                // For example, success with an empty code and detail "x" gives "Done. x", and
                // refusal with code "C" and detail "D" gives "Refused: C - D".
                answer = (ok ? "Done. " : "Refused: ") + (string.IsNullOrEmpty(code) ? detail : $"{code} - {detail}");
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, is shown as its message; if the form has
                // closed, the check below discards it.
                answer = "Failed: " + ex.Message;
            }

            // The form may have been closed (e.g. by an incoming API request) while the call ran.
            if (IsDisposed) return;
            // Buttons come back only after the call has finished, so at most one licence call runs
            // at a time.
            btnActivate.Enabled = btnTransfer.Enabled = true;
            ShowStatus();
            lblResult!.Text = answer;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancelled before the base handler runs, so a call still awaiting sees the
            // cancellation and RunAsync then finds the form disposed.
            _cts.Cancel();
            base.OnFormClosed(e);
        }
    }
}
