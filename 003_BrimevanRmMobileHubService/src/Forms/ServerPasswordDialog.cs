/*
 * Shows a modal prompt for the server password before protected actions and reports whether access
 * is allowed. RequestPasswordIfRequired skips the prompt when no password is configured. Otherwise
 * it shows the dialog and treats only an OK result as success. The OK button and the Enter key
 * both run ValidateAndClose, which checks the typed text with
 * SetServerPasswordForm.VerifyPassword. It sets OK and closes only on a match. A wrong password
 * leaves the dialog open for another try, and Cancel or Esc closes it with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service.Forms
{
    /// <summary>
    /// Dialog to prompt for server password when required for protected actions
    /// </summary>
    public class ServerPasswordDialog : DpiAwareForm
    {
        private Label? lblPrompt;
        private TextBox? txtPassword;
        private Button? btnOk;
        private Button? btnCancel;
        private CheckBox? chkShowPassword;

        public ServerPasswordDialog()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Layout is suspended while controls are built and resumed at the end, so the panel is
            // laid out once with all rows in place.
            SuspendLayout();

            Text = "Server Password Required";
            ClientSize = new Size(380, 200);
            MinimumSize = new Size(350, 180);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;

            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(15),
                AutoSize = false
            };

            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // lblPrompt
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // txtPassword
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // chkShowPassword
            // The button row takes all leftover height, which keeps the buttons below the
            // fixed-height rows as the form grows.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // buttons

            lblPrompt = new Label
            {
                Text = "Enter the server password to continue:",
                AutoSize = true,
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 0, 10)
            };
            mainPanel.Controls.Add(lblPrompt, 0, 0);

            txtPassword = new TextBox
            {
                UseSystemPasswordChar = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 0, 5)
            };
            // Enter in the text box goes through the same validation as clicking OK.
            txtPassword.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    ValidateAndClose();
                }
            };
            mainPanel.Controls.Add(txtPassword, 0, 1);

            chkShowPassword = new CheckBox
            {
                Text = "Show password",
                AutoSize = true,
                Margin = new Padding(0, 5, 0, 10)
            };
            chkShowPassword.CheckedChanged += (s, e) =>
            {
                // Unchecked masks the text; checked shows it in plain characters.
                txtPassword.UseSystemPasswordChar = !chkShowPassword.Checked;
            };
            mainPanel.Controls.Add(chkShowPassword, 0, 2);

            // In right-to-left flow the first control added sits rightmost, so Cancel ends up at
            // the far right with OK to its left, spaced by OK's 6-pixel right margin.
            var buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                WrapContents = false,
                Margin = new Padding(0, 5, 0, 0)
            };

            btnCancel = new Button
            {
                Text = "Cancel",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                DialogResult = DialogResult.Cancel,
                Margin = new Padding(0)
            };

            // OK has no DialogResult of its own, so clicking it never closes the form directly;
            // only a successful ValidateAndClose does.
            btnOk = new Button
            {
                Text = "OK",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                Margin = new Padding(0, 0, 6, 0)
            };
            btnOk.Click += (s, e) => ValidateAndClose();

            buttonPanel.Controls.Add(btnCancel);
            buttonPanel.Controls.Add(btnOk);
            mainPanel.Controls.Add(buttonPanel, 0, 3);
            Controls.Add(mainPanel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            ResumeLayout(false);
            PerformLayout();

            txtPassword.Focus();
        }

        /// <summary>
        /// When the stored hash is null or empty, VerifyPassword accepts any input, so the dialog
        /// closes with OK whatever was typed.
        /// </summary>
        private void ValidateAndClose()
        {
            var enteredPassword = txtPassword?.Text ?? "";
            var storedHash = AppConfig.Instance.ServerPasswordHash;

            if (SetServerPasswordForm.VerifyPassword(enteredPassword, storedHash))
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(
                    "Incorrect password.",
                    "Access Denied",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // Focus returns to the box with its text selected, so the next keystrokes replace
                // the wrong entry.
                txtPassword?.Focus();
                txtPassword?.SelectAll();
            }
        }

        /// <summary>
        /// Checks if password is required and shows dialog if needed.
        /// Returns true if access is allowed.
        /// </summary>
        public static bool RequestPasswordIfRequired(IWin32Window? owner = null)
        {
            // With no password configured, access is granted without showing any window.
            if (!AppConfig.Instance.HasServerPassword)
                return true;

            // A form shown with ShowDialog is not disposed when it closes, so the using
            // declaration disposes it once the result has been read.
            using var dialog = new ServerPasswordDialog();
            return dialog.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
