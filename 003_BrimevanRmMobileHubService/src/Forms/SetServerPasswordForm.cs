/*
 * Sets, changes or removes the server password, and holds the hashing and checking routines the
 * password prompt also calls. The form reads once, at construction, whether a password exists.
 * That choice adds a current-password row and a Remove button, and makes both actions check the
 * current password first. Setting validates the new entry, stores a salted PBKDF2-SHA256 string in
 * AppConfig and saves it. Removing asks for confirmation, then stores null. VerifyPassword accepts
 * the salted format and, for any other string, compares a Base64 SHA-256 digest.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service.Forms
{
    /// <summary>
    /// Dialog to set or change server password
    /// </summary>
    public class SetServerPasswordForm : DpiAwareForm
    {
        private Label? lblDescription;
        private Label? lblCurrentPassword;
        private TextBox? txtCurrentPassword;
        private Label? lblNewPassword;
        private TextBox? txtNewPassword;
        private Label? lblConfirmPassword;
        private TextBox? txtConfirmPassword;
        private Button? btnOk;
        private Button? btnCancel;
        private Button? btnRemovePassword;
        private CheckBox? chkShowPasswords;

        /// <summary>
        /// A snapshot taken in the constructor; layout and the set path use it even if the
        /// configuration changes while the form is open.
        /// </summary>
        private readonly bool _hasExistingPassword;

        /// <summary>
        /// The first field of the stored string; VerifyPassword uses it to pick the salted path.
        /// </summary>
        private const string HashPrefix = "pbkdf2-sha256";
        private const int SaltSize = 16;
        private const int HashSize = 32;
        /// <summary>
        /// The count is written into every stored string, and VerifyPassword reads it back from
        /// there. Changing this value affects only new hashes; existing strings still verify with
        /// their own count.
        /// </summary>
        private const int HashIterations = 600000;

        public SetServerPasswordForm()
        {
            _hasExistingPassword = AppConfig.Instance.HasServerPassword;
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            SuspendLayout();

            Text = "Set Server Password";
            // 60 extra pixels of height make room for the current-password row.
            ClientSize = new Size(450, _hasExistingPassword ? 340 : 280);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = _hasExistingPassword ? 8 : 7,
                Padding = new Padding(15),
                AutoSize = false
            };
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Each block places its controls at row and then increments it, adding one RowStyle
            // per row in the same order. Style indexes therefore match rows whether or not the
            // current-password row is present.
            int row = 0;

            // Description
            lblDescription = new Label
            {
                Text = "Set a password that will only allow authorised users to manage shopfront connections and pairing of devices.",
                AutoSize = true,
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(80, 80, 80),
                Margin = new Padding(0, 0, 0, 15),
                MaximumSize = new Size(400, 0)
            };
            mainPanel.Controls.Add(lblDescription, 0, row);
            // The description spans both columns, so the label column's auto width is set by the
            // field labels alone.
            mainPanel.SetColumnSpan(lblDescription, 2);
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            row++;

            // Current Password (only if password already exists)
            if (_hasExistingPassword)
            {
                lblCurrentPassword = new Label
                {
                    Text = "Current Password:",
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 6, 10, 3)
                };
                txtCurrentPassword = new TextBox
                {
                    UseSystemPasswordChar = true,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 3, 0, 3)
                };
                mainPanel.Controls.Add(lblCurrentPassword, 0, row);
                mainPanel.Controls.Add(txtCurrentPassword, 1, row);
                mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                row++;
            }

            // New Password
            lblNewPassword = new Label
            {
                Text = "New Password:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 10, 3)
            };
            txtNewPassword = new TextBox
            {
                UseSystemPasswordChar = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 3)
            };
            mainPanel.Controls.Add(lblNewPassword, 0, row);
            mainPanel.Controls.Add(txtNewPassword, 1, row);
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            row++;

            // Confirm Password
            lblConfirmPassword = new Label
            {
                Text = "Confirm Password:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 10, 3)
            };
            txtConfirmPassword = new TextBox
            {
                UseSystemPasswordChar = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 3)
            };
            mainPanel.Controls.Add(lblConfirmPassword, 0, row);
            mainPanel.Controls.Add(txtConfirmPassword, 1, row);
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            row++;

            // Show passwords checkbox
            chkShowPasswords = new CheckBox
            {
                Text = "Show passwords",
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 10)
            };
            chkShowPasswords.CheckedChanged += (s, e) =>
            {
                bool useChar = !chkShowPasswords.Checked;
                // The current-password box only exists when a password was configured at
                // construction, hence the extra guard.
                if (_hasExistingPassword && txtCurrentPassword != null)
                    txtCurrentPassword.UseSystemPasswordChar = useChar;
                txtNewPassword!.UseSystemPasswordChar = useChar;
                txtConfirmPassword!.UseSystemPasswordChar = useChar;
            };
            // Placed in column 1 so the checkbox lines up with the text boxes rather than the
            // labels.
            mainPanel.Controls.Add(chkShowPasswords, 1, row);
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            row++;

            // Spacer
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // This row has no control; its 100 percent style absorbs spare height and pushes the
            // buttons to the bottom.
            row++;

            // Button panel
            var buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };

            btnCancel = new Button
            {
                Text = "Cancel",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                DialogResult = DialogResult.Cancel,
                Margin = new Padding(0)
            };

            btnOk = new Button
            {
                Text = "Set Password",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                Margin = new Padding(0, 0, 6, 0)
            };
            btnOk.Click += BtnOk_Click;

            buttonPanel.Controls.Add(btnCancel);
            buttonPanel.Controls.Add(btnOk);

            // Remove button (only if password exists)
            if (_hasExistingPassword)
            {
                // Added after OK in a right-to-left flow, so it sits leftmost of the three
                // buttons.
                btnRemovePassword = new Button
                {
                    Text = "Remove Password",
                    AutoSize = true,
                    MinimumSize = StandardButtonSize,
                    Margin = new Padding(0, 0, 6, 0),
                    ForeColor = Color.DarkRed
                };
                btnRemovePassword.Click += BtnRemovePassword_Click;
                buttonPanel.Controls.Add(btnRemovePassword);
            }

            mainPanel.Controls.Add(buttonPanel, 0, row);
            mainPanel.SetColumnSpan(buttonPanel, 2);
            mainPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Controls.Add(mainPanel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            ResumeLayout(false);
            PerformLayout();

            // Focus appropriate field
            if (_hasExistingPassword)
                txtCurrentPassword?.Focus();
            else
                txtNewPassword?.Focus();
        }

        /// <summary>
        /// Checks run in a fixed order: current password (only if one existed), then empty, then
        /// minimum length, then confirmation match. The first failure shows a message, focuses the
        /// relevant box and returns with the dialog still open. For example, "abc" fails on length,
        /// and "abcd" with confirmation "abce" fails on the match check.
        /// </summary>
        private void BtnOk_Click(object? sender, EventArgs e)
        {
            // Verify current password if one exists
            if (_hasExistingPassword)
            {
                // The hash is read from configuration at click time, not from the constructor
                // snapshot.
                if (!VerifyPassword(txtCurrentPassword?.Text ?? "", AppConfig.Instance.ServerPasswordHash))
                {
                    MessageBox.Show(
                        "Current password is incorrect.",
                        "Invalid Password",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    txtCurrentPassword?.Focus();
                    txtCurrentPassword?.SelectAll();
                    return;
                }
            }

            // Validate new password
            var newPassword = txtNewPassword?.Text ?? "";
            var confirmPassword = txtConfirmPassword?.Text ?? "";

            if (string.IsNullOrEmpty(newPassword))
            {
                MessageBox.Show(
                    "Please enter a new password.",
                    "Validation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtNewPassword?.Focus();
                return;
            }

            // Length counts UTF-16 code units, so four characters such as "1234" pass.
            if (newPassword.Length < 4)
            {
                MessageBox.Show(
                    "Password must be at least 4 characters.",
                    "Validation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtNewPassword?.Focus();
                txtNewPassword?.SelectAll();
                return;
            }

            if (newPassword != confirmPassword)
            {
                MessageBox.Show(
                    "Passwords do not match.",
                    "Validation",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtConfirmPassword?.Focus();
                txtConfirmPassword?.SelectAll();
                return;
            }

            // Save new password hash
            AppConfig.Instance.ServerPasswordHash = HashPassword(newPassword);
            AppConfig.Instance.Save();

            Helpers.Logger.Log("Server password has been set");

            MessageBox.Show(
                "Server password has been set successfully.",
                "Password Set",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Wired only when a password existed at construction, so the current-password box is
        /// present. Removal needs the correct current password and then a Yes answer; No leaves the
        /// configuration unchanged and the form open.
        /// </summary>
        private void BtnRemovePassword_Click(object? sender, EventArgs e)
        {
            // Verify current password first
            if (!VerifyPassword(txtCurrentPassword?.Text ?? "", AppConfig.Instance.ServerPasswordHash))
            {
                MessageBox.Show(
                    "Current password is incorrect.",
                    "Invalid Password",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtCurrentPassword?.Focus();
                txtCurrentPassword?.SelectAll();
                return;
            }

            var result = MessageBox.Show(
                "Are you sure you want to remove the server password?\n\n" +
                "This will allow anyone to access Settings, Registration, and manage Shopfronts and Devices.",
                "Remove Password",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                // A null hash makes VerifyPassword accept any input from then on.
                AppConfig.Instance.ServerPasswordHash = null;
                AppConfig.Instance.Save();

                Helpers.Logger.Log("Server password has been removed");

                MessageBox.Show(
                    "Server password has been removed.",
                    "Password Removed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Both setting and removing end with OK, so a caller cannot tell the two apart
                // from the result alone.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Derives 32 bytes with PBKDF2-SHA256 over the UTF-8 password and a random 16-byte salt.
        /// It joins four fields with '$': prefix, iteration count, salt and hash in Base64. The
        /// result looks like "pbkdf2-sha256$600000$" followed by 24 Base64 characters, '$', and 44
        /// Base64 characters.
        /// </summary>
        public static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var hash = new Rfc2898DeriveBytes(
                Encoding.UTF8.GetBytes(password),
                salt,
                HashIterations,
                HashAlgorithmName.SHA256).GetBytes(HashSize);
            return string.Join("$",
                HashPrefix,
                HashIterations.ToString(CultureInfo.InvariantCulture),
                Convert.ToBase64String(salt),
                Convert.ToBase64String(hash));
        }

        /// <summary>
        /// Returns true when the stored value is null or empty. Returns false for malformed salted
        /// strings. A string lacking the prefix or the four-field shape is compared as a Base64
        /// SHA-256 digest.
        /// </summary>
        public static bool VerifyPassword(string password, string? storedHash)
        {
            if (string.IsNullOrEmpty(storedHash))
                return true;

            var parts = storedHash.Split('$');
            // Splitting on '$' must give exactly four fields with the expected prefix. An extra or
            // missing '$' sends the string to the digest comparison below instead.
            if (parts.Length == 4 && parts[0] == HashPrefix)
            {
                // NumberStyles.None accepts digits only, with no sign or whitespace; a count of 0
                // parses but is rejected here.
                if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations <= 0)
                    return false;

                byte[] salt;
                byte[] expected;
                try
                {
                    salt = Convert.FromBase64String(parts[2]);
                    expected = Convert.FromBase64String(parts[3]);
                }
                catch (FormatException)
                {
                    return false;
                }

                // Without this check, an empty hash field would derive zero bytes, and two empty
                // arrays compare equal, so any password would pass.
                if (expected.Length == 0)
                    return false;

                // Deriving expected.Length bytes, rather than HashSize, lets stored hashes of
                // other lengths verify.
                var actual = new Rfc2898DeriveBytes(
                    Encoding.UTF8.GetBytes(password),
                    salt,
                    iterations,
                    HashAlgorithmName.SHA256).GetBytes(expected.Length);
                // The comparison takes the same time however many leading bytes match.
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }

            // Hashes written by earlier versions: plain SHA-256 in Base64
            byte[] storedBytes;
            try
            {
                // A stored value that is not valid Base64 verifies nothing and returns false.
                storedBytes = Convert.FromBase64String(storedHash);
            }
            catch (FormatException)
            {
                return false;
            }

            var legacyHash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            // FixedTimeEquals returns false when lengths differ, so a decoded value other than 32
            // bytes never matches a SHA-256 digest.
            return CryptographicOperations.FixedTimeEquals(legacyHash, storedBytes);
        }
    }
}
