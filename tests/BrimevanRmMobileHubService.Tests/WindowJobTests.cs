/*
 * Drives the hub's windows as a user would, on one shared STA thread: private controls are reached
 * by reflection, fields are set and buttons clicked. OnSta queues each test body onto that thread
 * and blocks until it finishes, rethrowing any failure. Dialogs polls with a timer for modal
 * windows the forms open and answers them from per-title queues, recording each title so tests can
 * check which prompts appeared and in what order. Dispose puts back the port, the auto-start flag
 * and the password hash on the shared AppConfig, then saves it.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Controls;
using Brimevan.Rm.MobileHub.Service.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Microsoft.Win32;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // The window jobs as a person does them (under Xvfb): a form is shown, its fields set and its buttons clicked; the
    // message boxes and dialogs it opens are answered by Dialogs. In the licensing collection for Registration.
    [Collection("Licensing")]
    public class WindowJobTests : IDisposable
    {
        // "Pa$$w0rd" hashed with 1000 iterations, so checking it is quick.
        const string Stored = "pbkdf2-sha256$1000$AQIDBAUGBwgJCgsMDQ4PEA==$UabwWtSdiLFDc/abm1zNhlwU768e/+PUZDntAHCAu1k=";
        /// <summary>
        /// This is the process-wide singleton, so changes made here are seen by the forms and by
        /// other tests.
        /// </summary>
        readonly AppConfig _config = AppConfig.Instance;
        /// <summary>
        /// Captured in the constructor, which xUnit runs for each test, so Dispose restores the
        /// values from before that test.
        /// </summary>
        readonly (int, bool) _saved = (AppConfig.Instance.Port, AppConfig.Instance.AutoStartServer);

        /// <summary>
        /// The licensing fixture parameter is accepted but not stored.
        /// </summary>
        public WindowJobTests(RefusingLicensingService licensing) { }

        /// <summary>
        /// Clears the hash as well, because several tests set one directly or through
        /// SetServerPasswordForm.
        /// </summary>
        public void Dispose()
        {
            (_config.Port, _config.AutoStartServer) = _saved;
            _config.ServerPasswordHash = null;
            _config.Save();
        }

        // Mono marshals async continuations to the thread that made the first window, so every test runs on this one.
        static readonly BlockingCollection<Action> UiWork = StartUiThread();

        /// <summary>
        /// One background STA thread runs the queued actions in order for the life of the process.
        /// IsBackground lets the process exit while the thread waits on an empty queue.
        /// </summary>
        static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        static void OnSta(Action body)
        {
            // The body's exception travels back through the TaskCompletionSource, so GetResult
            // rethrows it on the test's thread. Blocking there also keeps tests running one at a
            // time on the UI thread.
            var done = new TaskCompletionSource<bool>();
            UiWork.Add(() => { try { body(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); } });
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reads a private instance field by name, such as a designer-made control; a wrong name
        /// ends in a NullReferenceException.
        /// </summary>
        static T Get<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

        /// <summary>
        /// Walks the control tree depth first, yielding each match before its children, so First
        /// picks the earliest match in Controls order.
        /// </summary>
        static IEnumerable<T> Find<T>(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Find<T>(c)));

        /// <summary>
        /// Clicks the first button whose text matches exactly; First throws if there is none.
        /// </summary>
        static Action<Form> Click(string text) => f => Find<Button>(f).First(b => b.Text == text).PerformClick();

        /// <summary>
        /// For a single-textbox prompt: Single throws if the window holds more than one TextBox.
        /// </summary>
        static Action<Form> Password(string text) => f => { Find<TextBox>(f).Single().Text = text; Click("OK")(f); };

        /// <summary>
        /// Runs the message loop until the condition holds or 30 seconds pass. A timeout does not
        /// fail here; the assertion that follows reports it.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            for (var until = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < until; Thread.Sleep(10))
                Application.DoEvents();
        }

        // Answers the newest modal window with the next answer queued for its title (posted: Mono does not tick a timer
        // inside its own tick), any other with Cancel, No or OK; keeps every title answered in Seen.
        sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// A Windows Forms timer, so Tick runs on the UI thread, including while a modal
            /// dialog's loop is pumping messages.
            /// </summary>
            readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
            /// <summary>
            /// Answers for a title are used in the order On added them; once a title's queue is
            /// empty, its windows get the default button.
            /// </summary>
            readonly Dictionary<string, Queue<Action<Form>>> _answers = new();
            /// <summary>
            /// Holds forms whose answer is posted but not yet run, so the next ticks do not answer
            /// the same window again.
            /// </summary>
            readonly HashSet<Form> _busy = new();
            public readonly List<string> Seen = new();

            public Dialogs() { _timer.Tick += (s, e) => Tick(); _timer.Start(); }

            /// <summary>
            /// Returns itself so calls chain; adding two answers under one title answers the first
            /// and second windows with that title in turn.
            /// </summary>
            public Dialogs On(string title, Action<Form> answer)
            {
                (_answers.TryGetValue(title, out var queue) ? queue : _answers[title] = new()).Enqueue(answer);
                return this;
            }

            void Tick()
            {
                // The last visible modal form in OpenForms is taken, so a nested dialog is
                // answered before the window that opened it.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (form == null || !_busy.Add(form)) return;
                // Past 20 answered windows, a further window is disposed instead of answered, so
                // the test fails instead of hanging.
                if (Seen.Count > 20) { form.Dispose(); return; } // a window that will not close
                Seen.Add(form.Text);
                // The default clicks the first Cancel, No or OK button in control order.
                var answer = _answers.TryGetValue(form.Text, out var queue) && queue.Count > 0 ? queue.Dequeue()
                    : f => Find<Button>(f).First(b => b.Text is "Cancel" or "No" or "OK").PerformClick();
                // The form leaves _busy only after its answer has run, so a window still open
                // afterwards can be answered again.
                form.BeginInvoke(new Action(() => { answer(form); _busy.Remove(form); }));
            }

            public void Dispose() => _timer.Dispose();
        }

        [Fact]
        public void SettingsOkSavesPortAndStartupEntryCancelKeepsThem() => OnSta(() =>
        {
            using var dialogs = new Dialogs();
            try
            {
                using (var form = new SettingsForm())
                {
                    form.Show();
                    Get<NumericUpDown>(form, "numPort").Value = 15999;
                    Get<CheckBox>(form, "chkAutoStartServer").Checked = false;
                    Get<CheckBox>(form, "chkAutoStartWithWindows").Checked = true;
                    // OK is expected to store the port and both flags in the config and the Run
                    // key, and to set DialogResult to OK.
                    Get<Button>(form, "btnOk").PerformClick();
                    Assert.Equal((DialogResult.OK, 15999), (form.DialogResult, form.SelectedPort));
                }
                Assert.Equal((15999, false, true), (_config.Port, _config.AutoStartServer, _config.AutoStartWithWindows));
                Assert.Empty(dialogs.Seen); // no "Startup Setting" warning: the Run key was written

                // A second form must read the start-up box back as checked, and its Cancel must
                // leave the port at 15999, not 16000.
                using (var form = new SettingsForm())
                {
                    form.Show();
                    Assert.True(Get<CheckBox>(form, "chkAutoStartWithWindows").Checked); // read back from the Run key
                    Get<NumericUpDown>(form, "numPort").Value = 16000;
                    Get<Button>(form, "btnCancel").PerformClick();
                }
                Assert.Equal(15999, _config.Port);
            }
            finally
            {
                // Removes the start-up value from both Run keys. DeleteValue with false does not
                // throw when the value is absent, and run is null when a key cannot be opened.
                foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                    using (var run = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                        run?.DeleteValue("BrimevanMobileHubService", false);
            }
        });

        [Theory]
        [InlineData(true, "is in use")]
        [InlineData(false, "is available")]
        public void TestPortTellsATakenPortFromAFreeOne(bool taken, string status) => OnSta(() =>
        {
            // Port 0 lets the system pick a free port. In the taken case the listener holds it
            // through the click and is stopped afterwards.
            var holder = new TcpListener(IPAddress.Any, 0);
            holder.Start();
            var port = ((IPEndPoint)holder.LocalEndpoint).Port;
            if (!taken) holder.Stop();
            using var form = new SettingsForm();
            form.Show();
            Get<NumericUpDown>(form, "numPort").Value = port;
            Get<Button>(form, "btnTestPort").PerformClick();
            holder.Stop();
            Assert.EndsWith($"Port {port} {status}", Get<Label>(form, "lblPortStatus").Text);
        });

        [Fact]
        public void TaskHistoryFiltersStopsExportsAndClearsTasks() => OnSta(() =>
        {
            // One finished task and one running task, both HistoryLookup, let the search and the
            // Active filter be told apart.
            ActivityMonitor.TaskCompleted(ActivityMonitor.TaskStarted("HistoryLookup", "first"), "2 items");
            var running = ActivityMonitor.TaskStarted("HistoryLookup", "second");
            var csv = Path.Combine(Path.GetTempPath(), $"tasks-{Guid.NewGuid():N}.csv");
            using var dialogs = new Dialogs().On("Confirm Stop Task", Click("Yes")).On("Confirm", Click("Yes")).On("Save As", f =>
            {
                // The file name box is found as the combo box whose text ends in .csv, and the
                // temp path is typed into it.
                Find<ComboBox>(f).First(c => c.Text.EndsWith(".csv")).Text = csv;
                Click("Save")(f);
            });
            using var form = new TaskHistoryForm();
            form.Show();
            var grid = Get<DataGridView>(form, "_gridView");

            // Lower-case search text is expected to match both HistoryLookup tasks, so the search
            // ignores case.
            Get<TextBox>(form, "_searchBox").Text = "historylookup";
            Assert.Equal(2, grid.Rows.Count);
            Get<ComboBox>(form, "_filterCombo").SelectedItem = "Active";
            // Only the running task stays under Active, and its TaskId cell must hold the id
            // TaskStarted returned.
            Assert.Equal(running, grid.Rows.Cast<DataGridViewRow>().Single().Cells["TaskId"].Value);
            grid.Rows[0].Selected = true;
            // Stop is confirmed with Yes and the task is cancelled, so the Active view becomes
            // empty.
            Get<Button>(form, "_stopButton").PerformClick();
            Assert.Equal(0, grid.Rows.Count);

            Get<ComboBox>(form, "_filterCombo").SelectedItem = "All";
            Get<Button>(form, "_exportButton").PerformClick();
            var lines = File.ReadAllLines(csv);
            File.Delete(csv);
            // The second CSV column is expected to hold the header, then each task's quoted
            // status, cancelled first.
            Assert.Equal(new[] { "Status", "\"⏹ Cancelled\"", "\"✓ Done\"" }, lines.Select(l => l.Split(',')[1]));

            Get<Button>(form, "_clearButton").PerformClick();
            Assert.Empty(ActivityMonitor.GetTaskHistory(100));
            // Export Complete is an information box answered by the default OK; the Confirm window
            // belongs to the clear.
            Assert.Equal(new[] { "Confirm Stop Task", "Save As", "Export Complete", "Confirm" }, dialogs.Seen);
        });

        [Fact]
        public void ServerPasswordIsSetThenRemoved() => OnSta(() =>
        {
            using var dialogs = new Dialogs().On("Remove Password", Click("Yes"));
            _config.ServerPasswordHash = null;
            using (var form = new SetServerPasswordForm())
            {
                form.Show();
                // No current password is entered, because the stored hash was cleared first.
                Get<TextBox>(form, "txtNewPassword").Text = Get<TextBox>(form, "txtConfirmPassword").Text = "s3cret";
                Get<Button>(form, "btnOk").PerformClick();
            }
            // A newly set hash is expected to use 600000 iterations, unlike the 1000 in Stored.
            Assert.StartsWith("pbkdf2-sha256$600000$", _config.ServerPasswordHash);

            _config.ServerPasswordHash = Stored;
            using (var form = new SetServerPasswordForm())
            {
                form.Show();
                Get<TextBox>(form, "txtCurrentPassword").Text = "Pa$$w0rd";
                // Removal with the right current password asks Remove Password, answered Yes, and
                // clears the hash.
                Get<Button>(form, "btnRemovePassword").PerformClick();
            }
            Assert.False(_config.HasServerPassword);
            Assert.Equal(new[] { "Password Set", "Remove Password", "Password Removed" }, dialogs.Seen);
        });

        // Each failed check leaves the dialog open, the password unchanged and the focus on the field at fault.
        [Theory]
        [InlineData("wrong", "n3wpass", "n3wpass", "Invalid Password", "txtCurrentPassword")]
        [InlineData("Pa$$w0rd", "", "", "Validation", "txtNewPassword")]
        [InlineData("Pa$$w0rd", "abc", "abc", "Validation", "txtNewPassword")]
        [InlineData("Pa$$w0rd", "n3wpass", "n3wPass", "Validation", "txtConfirmPassword")]
        public void PasswordRulesRefuseAChange(string current, string password, string confirm, string title, string field) => OnSta(() =>
        {
            using var dialogs = new Dialogs();
            _config.ServerPasswordHash = Stored;
            using var form = new SetServerPasswordForm();
            form.Show();
            Get<TextBox>(form, "txtCurrentPassword").Text = current;
            Get<TextBox>(form, "txtNewPassword").Text = password;
            Get<TextBox>(form, "txtConfirmPassword").Text = confirm;
            // Each case raises one box, answered OK. The cases are a wrong current password, an
            // empty new one, a three-character one, and a confirmation that differs only in case.
            Get<Button>(form, "btnOk").PerformClick();

            Assert.Equal(new[] { title }, dialogs.Seen);
            // DialogResult None means the form did not close.
            Assert.Equal((DialogResult.None, Stored), (form.DialogResult, _config.ServerPasswordHash));
            Assert.Same(Get<TextBox>(form, field), form.ActiveControl);
        });

        [Fact]
        public void ManageShopfrontsAddsAfterAFailedTestTogglesAndRemoves() => OnSta(() =>
        {
            // The fixture keeps pw1 in a DatabasePassword table; the test expects "bad" to fail
            // the add dialog's check and "pw1" to pass it.
            var folder = Path.GetDirectoryName(TestDb.Create("CREATE TABLE DatabasePassword(password VARCHAR(20)); INSERT INTO DatabasePassword VALUES('pw1');"))!;
            Action<Form> fill(string password) => f =>
            {
                var boxes = Find<TextBox>(f).ToList(); // name, folder, database password
                (boxes[0].Text, boxes[1].Text, boxes[2].Text) = ("Branch", folder, password);
                Click("OK")(f);
            };
            // The wrong password fails the test and "Save anyway?" is answered No; the right one saves.
            using var dialogs = new Dialogs().On("Add Shopfront", fill("bad")).On("Add Shopfront", fill("pw1")).On("Remove Shopfront", Click("Yes"));
            using var form = new ManageShopfrontsForm();
            form.Show();

            Click("Add...")(form);
            // The new shopfront is expected last in the list and enabled, with the password that
            // passed.
            var added = AppConfig.Instance.Shopfronts.Last();
            Assert.Equal(("Branch", folder, "pw1", true), (added.Name, added.FolderPath, added.DatabasePassword, added.IsEnabled));
            Click("Enable/Disable")(form);
            Assert.False(added.IsEnabled);
            Click("Remove")(form);
            Assert.DoesNotContain(added, AppConfig.Instance.Shopfronts);
            // After the first Add Shopfront comes the failure prompt, titled Shopfront and
            // answered No, then the second add and the removal confirmation.
            Assert.Equal(new[] { "Add Shopfront", "Shopfront", "Add Shopfront", "Remove Shopfront" }, dialogs.Seen);
        });

        [Fact]
        public void ManageDevicesMakesAPairingCodeTogglesAndRemovesTheDevice() => OnSta(() =>
        {
            string? shown = null;
            // Captures the code announced through UiNotifier; the handler is detached right after
            // the click so it does not outlive the test.
            EventHandler<string> onCode = (s, code) => shown = code;
            UiNotifier.PairingCodeGenerated += onCode;
            using var dialogs = new Dialogs().On("Remove Device", Click("Yes"));
            using var form = new ManagePairedDevicesForm();
            form.Show();
            Click("New Pairing Code")(form);
            UiNotifier.PairingCodeGenerated -= onCode;
            var device = AppConfig.Instance.PairedDevices.Last();
            // A freshly made device is expected to be disabled, with a six-character pairing code
            // equal to the one announced.
            Assert.Equal((false, 6, device.PairingCode), (device.IsEnabled, device.PairingCode.Length, shown));
            Click("Enable/Disable")(form);
            Assert.True(device.IsEnabled);
            Click("Remove")(form);
            Assert.DoesNotContain(device, AppConfig.Instance.PairedDevices);
        });

        [Fact]
        public void DevicesPanelListsADeviceWithAShortOrMissingKey() => OnSta(() =>
        {
            var device = TestHost.Device("Hand-made");
            // The key is emptied after adding, to check that the panel still lists a device whose
            // key is too short.
            device.ApiKey = "";
            try
            {
                using var panel = new PairedDevicesPanel();
                // Rows carry their device in Tag, which is how this device's row is matched.
                Assert.Contains(Get<DataGridView>(panel, "_grid").Rows.Cast<DataGridViewRow>(), r => r.Tag == device);
            }
            finally
            {
                // Removed in finally so the empty key does not reach later tests that use
                // PairedDevices.
                AppConfig.Instance.PairedDevices.Remove(device);
            }
        });

        [Fact]
        public void RegistrationShowsTheLicensingRefusalAndTheStatus() => OnSta(() =>
        {
            using var form = new RegistrationForm();
            form.Show();
            Get<TextBox>(form, "txtLicenseKey").Text = "NOT-A-KEY";
            Get<Button>(form, "btnActivate").PerformClick();
            var result = Get<Label>(form, "lblResult");
            // The result label is filled later, so Pump runs the message loop until it has text.
            Pump(() => result.Text.Length > 0);
            Assert.Equal("Refused: NOT_FOUND - does not exist", result.Text);
            Assert.StartsWith("Status: Invalid (read-only)", Get<Label>(form, "lblStatus").Text);
        });

        // Start/stop from the menu, the indicator following the tasks, the password gate on Settings, and the window's
        // size saved on exit. (Minimizing needs a window manager, which Xvfb alone does not have.)
        [Fact]
        public void MainWindowRunsTheServerFollowsTasksGatesSettingsAndSavesOnExit() => OnSta(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            (_config.Port, _config.AutoStartServer, _config.ServerPasswordHash) = (((IPEndPoint)probe.LocalEndpoint).Port, true, Stored);
            probe.Stop();
            // The wrong password is followed by Access Denied, answered OK; Cancel ends the first
            // attempt; the right password opens Settings, closed by the default Cancel.
            using var dialogs = new Dialogs().On("Server Password Required", Password("wrong"))
                .On("Server Password Required", Click("Cancel")).On("Server Password Required", Password("Pa$$w0rd"));
            var devices = _config.PairedDevices;
            _config.PairedDevices = new(); // the devices panel wants real keys (8+ characters), not other tests' made-up ones
            using var form = new MainForm();
            try
            {
                form.Show();
                // The Server menu's first item starts or stops the server and changes its own
                // text; the second opens Settings.
                var server = form.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().Single(i => i.Text == "&Server").DropDownItems;
                Assert.True(WebHostRunner.IsRunning);
                server[0].PerformClick();
                Assert.Equal((false, "&Start Server"), (WebHostRunner.IsRunning, server[0].Text));
                server[0].PerformClick();
                Assert.True(WebHostRunner.IsRunning);

                var indicator = Get<ActivityIndicator>(form, "_indicator");
                ActivityMonitor.Reset(); // tasks other tests left open
                var task = ActivityMonitor.TaskStarted("IndicatorTest");
                // The indicator follows tasks through the message loop, so Pump waits before the
                // exact count is checked.
                Pump(() => indicator.IsActive);
                Assert.Equal((true, 1), (indicator.IsActive, indicator.TaskCount));
                ActivityMonitor.TaskCompleted(task);
                Pump(() => !indicator.IsActive);
                Assert.False(indicator.IsActive);

                server[1].PerformClick(); // wrong password, then Cancel: Settings stays shut
                server[1].PerformClick(); // the right one: Settings opens (and is cancelled)
                Assert.Equal(new[] { "Server Password Required", "Access Denied", "Server Password Required", "Server Password Required", "Settings" },
                    dialogs.Seen);

                form.Size = new System.Drawing.Size(900, 640);
                form.Close();
                // Closing is expected to save the window size and stop the server.
                Assert.Equal((900, 640, false), (_config.FormWidth, _config.FormHeight, WebHostRunner.IsRunning));
            }
            finally { WebHostRunner.Stop(); _config.PairedDevices = devices; }
        });
    }
}
