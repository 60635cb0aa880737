/*
 * Shows the task log kept by ActivityMonitor in a filterable grid that refreshes itself, and lets
 * the user stop a running task, export the rows to CSV or clear the history. Every refresh goes
 * through LoadTaskHistory: the one-second timer, the TaskLogged event, filter edits and the
 * buttons. LoadTaskHistory re-reads the history, applies the status, text and date filters,
 * rebuilds the grid, and then recomputes the summary and the Stop button. The filtered list
 * _currentEntries is kept in grid row order, so a grid row index is also an index into it.
 * Selection lookup, the Stop button and selection restore all rely on that. The controls must
 * exist before the first load, and the event handler and timer are released when the form closes.
 */
using System.Windows.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;
using TaskStatus = Brimevan.Rm.MobileHub.Service.Helpers.TaskStatus;

namespace Brimevan.Rm.MobileHub.Service.Forms
{
    /// <summary>
    /// Task History Form - Shows detailed task logs with filtering and search.
    /// </summary>
    public class TaskHistoryForm : DpiAwareForm
    {
        /// <summary>
        /// Control fields are assigned in InitializeComponents; the null-forgiving initializers
        /// only silence nullable warnings, so nothing may read these fields before that method has
        /// run.
        /// </summary>
        private DataGridView _gridView = null!;
        private ComboBox _filterCombo = null!;
        private TextBox _searchBox = null!;
        private DateTimePicker _fromDatePicker = null!;
        private DateTimePicker _toDatePicker = null!;
        private CheckBox _autoRefreshCheck = null!;
        private Button _refreshButton = null!;
        private Button _clearButton = null!;
        private Button _exportButton = null!;
        private Button _stopButton = null!;
        private Label _summaryLabel = null!;
        /// <summary>
        /// Created and started at the end of InitializeComponents, stopped and disposed in
        /// OnFormClosing, and paused or resumed by the Auto-refresh check box.
        /// </summary>
        private System.Windows.Forms.Timer _refreshTimer = null!;

        /// <summary>
        /// Filtered entries from the latest load, in grid row order; entry i describes grid row i,
        /// which GetSelectedEntry and the selection restore in LoadTaskHistory depend on.
        /// </summary>
        private List<TaskLogEntry> _currentEntries = new();

        public TaskHistoryForm()
        {
            // The controls must exist before the first load, because LoadTaskHistory reads every
            // filter control and writes to the grid.
            InitializeComponents();
            LoadTaskHistory();

            // Subscribe to new task events
            ActivityMonitor.TaskLogged += ActivityMonitor_TaskLogged;
        }

        /// <summary>
        /// Override to handle form closing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Unsubscribe from events
            ActivityMonitor.TaskLogged -= ActivityMonitor_TaskLogged;

            // Stop timer
            _refreshTimer.Stop();
            // Removing the TaskLogged handler above stops ActivityMonitor from holding and calling
            // into this form after it closes; disposing the timer ends the one-second reloads.
            _refreshTimer.Dispose();

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Handles new task events for real-time updates.
        /// </summary>
        private void ActivityMonitor_TaskLogged(object? sender, TaskLogEntry entry)
        {
            // Auto-refresh will handle this, but we can update immediately too
            if (_autoRefreshCheck.Checked && !IsDisposed)
            {
                // When the event is raised off the UI thread, BeginInvoke queues the reload on the
                // UI thread without blocking the caller; a raise on the UI thread reloads
                // directly.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(LoadTaskHistory));
                }
                else
                {
                    LoadTaskHistory();
                }
            }
        }

        /// <summary>
        /// Initializes all UI components.
        /// </summary>
        private void InitializeComponents()
        {
            // Layout is suspended while the control tree is built and resumed once at the end, so
            // the panels are measured together rather than after every Add.
            SuspendLayout();

            // Form settings
            Text = "Task History";
            ClientSize = new Size(950, 550);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(750, 400);

            // Main layout - 3 rows: filters, grid, summary
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(5)
            };
            // The filter rows and the summary size to their content while the middle row takes the
            // remaining 100 percent, so only the grid grows when the form is resized.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Filter panel - 2 rows so nothing overflows
            var filterLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            filterLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            filterLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // First row: status + search
            var topRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 5)
            };

            var filterLabel = new Label { Text = "Status:", AutoSize = true, Margin = new Padding(0, 6, 5, 0) };
            _filterCombo = new ComboBox
            {
                Width = 110,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 3, 15, 3)
            };
            // These strings are matched literally by the status switch in LoadTaskHistory; any
            // other text, including "All", falls to the unfiltered default, so a new item needs a
            // matching case there.
            _filterCombo.Items.AddRange(new object[] { "All", "Active", "Started", "In Progress", "Completed", "Failed", "Cancelled" });
            // The initial index is set before the handler is attached, so no load runs while
            // _gridView is still null; the search box, date pickers and check box below follow the
            // same order.
            _filterCombo.SelectedIndex = 0;
            _filterCombo.SelectedIndexChanged += (s, e) => LoadTaskHistory();

            var searchLabel = new Label { Text = "Search:", AutoSize = true, Margin = new Padding(0, 6, 5, 0) };
            _searchBox = new TextBox
            {
                Width = 150,
                Margin = new Padding(0, 3, 15, 3)
            };
            new ToolTip().SetToolTip(_searchBox, "Task name or ID...");
            // Every keystroke triggers a full reload of the history.
            _searchBox.TextChanged += (s, e) => LoadTaskHistory();

            _autoRefreshCheck = new CheckBox
            {
                Text = "Auto-refresh",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(0, 5, 0, 3)
            };
            // Attached only after Checked is set to true, because the handler uses _refreshTimer,
            // which is created at the end of this method.
            _autoRefreshCheck.CheckedChanged += AutoRefreshCheck_Changed;

            topRow.Controls.AddRange(new Control[] { filterLabel, _filterCombo, searchLabel, _searchBox, _autoRefreshCheck });

            // Second row: dates + action buttons
            var bottomRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 5)
            };

            var fromLabel = new Label { Text = "From:", AutoSize = true, Margin = new Padding(0, 6, 5, 0) };
            _fromDatePicker = new DateTimePicker
            {
                Width = 180,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern,
                Value = DateTime.Today,
                Margin = new Padding(0, 3, 10, 3)
            };
            _fromDatePicker.ValueChanged += (s, e) => LoadTaskHistory();

            var toLabel = new Label { Text = "To:", AutoSize = true, Margin = new Padding(0, 6, 5, 0) };
            // The default range runs from midnight today to the same clock time tomorrow; opened
            // at 14:30, the form covers today 00:00 through tomorrow 14:30. ResetFilters_Click
            // restores the same range.
            _toDatePicker = new DateTimePicker
            {
                Width = 180,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern,
                Value = DateTime.Now.AddDays(1),
                Margin = new Padding(0, 3, 15, 3)
            };
            _toDatePicker.ValueChanged += (s, e) => LoadTaskHistory();

            _refreshButton = new Button
            {
                Text = "⟲ Refresh",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                Margin = new Padding(0, 3, 5, 3)
            };
            _refreshButton.Click += (s, e) => LoadTaskHistory();

            // Starts disabled; UpdateStopButtonState enables it only while the selected row's task
            // is Started or InProgress.
            _stopButton = new Button
            {
                Text = "⏹ Stop",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                Enabled = false,
                ForeColor = Color.DarkRed,
                Margin = new Padding(0, 3, 5, 3)
            };
            _stopButton.Click += StopButton_Click;

            _clearButton = new Button
            {
                Text = "Clear",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                Margin = new Padding(0, 3, 5, 3)
            };
            _clearButton.Click += ClearButton_Click;

            _exportButton = new Button
            {
                Text = "Export",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                Margin = new Padding(0, 3, 5, 3)
            };
            _exportButton.Click += ExportButton_Click;

            var resetButton = new Button
            {
                Text = "Reset Filters",
                AutoSize = true,
                MinimumSize = StandardButtonSize,
                Margin = new Padding(0, 3, 0, 3)
            };
            resetButton.Click += ResetFilters_Click;

            bottomRow.Controls.AddRange(new Control[] { fromLabel, _fromDatePicker, toLabel, _toDatePicker, _refreshButton, _stopButton, _clearButton, _exportButton, resetButton });

            // Assemble filter layout
            filterLayout.Controls.Add(topRow, 0, 0);
            filterLayout.Controls.Add(bottomRow, 0, 1);

            // Grid
            _gridView = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                MultiSelect = false
            };
            _gridView.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
            _gridView.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _gridView.ColumnHeadersHeight = 30;

            // The column order must match the value order passed to Rows.Add in LoadTaskHistory
            // and the CSV header in ExportButton_Click. The fill weights add up to 100
            // (12+12+20+10+10+8+28), so each is the column's percentage of the width; Details gets
            // 28 percent.
            _gridView.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Time",
                HeaderText = "Time",
                FillWeight = 12
            });
            _gridView.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Status",
                HeaderText = "Status",
                FillWeight = 12
            });
            _gridView.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TaskName",
                HeaderText = "Task Name",
                FillWeight = 20
            });
            _gridView.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TaskId",
                HeaderText = "ID",
                FillWeight = 10
            });
            _gridView.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Duration",
                HeaderText = "Duration",
                FillWeight = 10
            });
            _gridView.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Progress",
                HeaderText = "Progress",
                FillWeight = 8
            });
            _gridView.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Details",
                HeaderText = "Details",
                FillWeight = 28
            });

            // CellFormatting colors each row from the status stored in its Tag; SelectionChanged
            // keeps the Stop button in step with the selected task.
            _gridView.CellFormatting += GridView_CellFormatting;
            _gridView.ColumnHeaderMouseClick += GridView_ColumnHeaderMouseClick;
            _gridView.SelectionChanged += GridView_SelectionChanged;

            // Summary label
            _summaryLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(10, 5, 10, 5),
                AutoSize = true
            };

            // Assemble
            mainLayout.Controls.Add(filterLayout, 0, 0);
            mainLayout.Controls.Add(_gridView, 0, 1);
            mainLayout.Controls.Add(_summaryLabel, 0, 2);

            Controls.Add(mainLayout);

            ResumeLayout(false);
            PerformLayout();

            // Auto-refresh timer (1 second)
            _refreshTimer = new System.Windows.Forms.Timer
            {
                Interval = 1000
            };
            // A Windows Forms timer raises Tick on the UI thread, so unlike the TaskLogged path
            // this reload needs no marshalling; the timer starts last because its handler reads
            // every control built above.
            _refreshTimer.Tick += (s, e) => LoadTaskHistory();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Loads and displays task history from ActivityMonitor with filters.
        /// </summary>
        private void LoadTaskHistory()
        {
            // Remember selection
            string? selectedId = null;
            // The selection is remembered by TaskId rather than by row index, because the grid is
            // cleared and rebuilt on each load and the filtered list may have shifted since the
            // previous one.
            if (_gridView.SelectedRows.Count > 0)
            {
                var selectedIndex = _gridView.SelectedRows[0].Index;
                if (selectedIndex >= 0 && selectedIndex < _currentEntries.Count)
                {
                    selectedId = _currentEntries[selectedIndex].TaskId;
                }
            }

            // Get current filter settings
            var filterStatus = _filterCombo.SelectedItem?.ToString() ?? "All";
            // Search ignores case: the term and each compared field are lower-cased with the
            // invariant culture, and spaces around the term are trimmed.
            var searchText = _searchBox.Text.Trim().ToLowerInvariant();
            var fromDate = _fromDatePicker.Value;
            var toDate = _toDatePicker.Value;

            // Get all task history
            var allEntries = ActivityMonitor.GetTaskHistory(100);

            // Apply filters
            IEnumerable<TaskLogEntry> filtered = filterStatus switch
            {
                "Active" => allEntries.Where(t => t.Status == TaskStatus.Started || t.Status == TaskStatus.InProgress),
                "Started" => allEntries.Where(t => t.Status == TaskStatus.Started),
                "In Progress" => allEntries.Where(t => t.Status == TaskStatus.InProgress),
                "Completed" => allEntries.Where(t => t.Status == TaskStatus.Completed),
                "Failed" => allEntries.Where(t => t.Status == TaskStatus.Failed),
                "Cancelled" => allEntries.Where(t => t.Status == TaskStatus.Cancelled),
                _ => allEntries
            };

            // Apply search text
            if (!string.IsNullOrEmpty(searchText))
            {
                // A null Details counts as no match instead of throwing; searching "abc" matches
                // an entry named "Task_ABC1" through its lower-cased name.
                filtered = filtered.Where(t =>
                    t.TaskName.ToLowerInvariant().Contains(searchText) ||
                    t.TaskId.ToLowerInvariant().Contains(searchText) ||
                    (t.Details?.ToLowerInvariant().Contains(searchText) ?? false));
            }

            // Apply date range
            filtered = filtered.Where(t =>
                t.StartTime >= fromDate.ToUniversalTime() &&
                t.StartTime <= toDate.ToUniversalTime());

            // The date filter above converts the local picker values to UTC, since StartTime is
            // handled as UTC here (shown through ToLocalTime and aged against DateTime.UtcNow),
            // and both ends are inclusive. The list is materialized once so the grid, summary and
            // selection all use the same snapshot.
            _currentEntries = filtered.ToList();

            // Populate grid
            _gridView.SuspendLayout();
            _gridView.Rows.Clear();

            // Stays -1 when the remembered task is not in the new list; with duplicate TaskIds the
            // loop keeps the last matching row.
            var newSelectedIndex = -1;

            for (int i = 0; i < _currentEntries.Count; i++)
            {
                var entry = _currentEntries[i];

                // Status values outside the five known ones display as "?".
                var statusText = entry.Status switch
                {
                    TaskStatus.Started => "▶ Started",
                    TaskStatus.InProgress => "⏳ Running",
                    TaskStatus.Completed => "✓ Done",
                    TaskStatus.Failed => "✗ Failed",
                    TaskStatus.Cancelled => "⏹ Cancelled",
                    _ => "?"
                };

                // Entries with a Duration show whole milliseconds, so 1234.6 ms becomes "1235ms".
                // Started or InProgress entries without one show the seconds elapsed since
                // StartTime to one decimal, so 2.34 s becomes "2.3s...". Anything else shows "-".
                var durationText = entry.Duration.HasValue
                    ? $"{entry.Duration.Value.TotalMilliseconds:F0}ms"
                    : (entry.Status == TaskStatus.Started || entry.Status == TaskStatus.InProgress
                        ? $"{(DateTime.UtcNow - entry.StartTime).TotalSeconds:F1}s..."
                        : "-");

                // A progress of zero or below shows "-" rather than "0%".
                var progressText = entry.Progress > 0 ? $"{entry.Progress}%" : "-";

                // Values go in the column order declared in InitializeComponents; the start time
                // is shown in local time with the culture's long time pattern.
                _gridView.Rows.Add(
                    entry.StartTime.ToLocalTime().ToString("T"),
                    statusText,
                    entry.TaskName,
                    entry.TaskId,
                    durationText,
                    progressText,
                    entry.Details ?? ""
                );

                // Color by status
                var row = _gridView.Rows[^1];
                // The status is stored on the row so CellFormatting can color it without looking
                // back into _currentEntries.
                row.Tag = entry.Status;

                // Check if this was the selected row
                if (entry.TaskId == selectedId)
                {
                    newSelectedIndex = i;
                }
            }

            _gridView.ResumeLayout();

            // Restore selection
            if (newSelectedIndex >= 0 && newSelectedIndex < _gridView.Rows.Count)
            {
                _gridView.ClearSelection();
                _gridView.Rows[newSelectedIndex].Selected = true;
            }

            // The summary counts only the filtered entries, not the whole history, and the Stop
            // button is re-evaluated because the selected task may have finished since the
            // previous load.
            UpdateSummary(_currentEntries);
            UpdateStopButtonState();
        }

        /// <summary>
        /// Updates the summary label with stats.
        /// </summary>
        private void UpdateSummary(List<TaskLogEntry> list)
        {
            var completed = list.Count(t => t.Status == TaskStatus.Completed);
            var failed = list.Count(t => t.Status == TaskStatus.Failed);
            var active = list.Count(t => t.Status == TaskStatus.Started || t.Status == TaskStatus.InProgress);
            // Only entries with a Duration enter the average, and DefaultIfEmpty(0) makes an empty
            // set average to 0 instead of Average throwing. Durations of 100 and 300 ms give "Avg:
            // 200ms", and none gives "Avg: 0ms".
            var avgDuration = list.Where(t => t.Duration.HasValue)
                .Select(t => t.Duration!.Value.TotalMilliseconds)
                .DefaultIfEmpty(0)
                .Average();

            _summaryLabel.Text = $"Showing: {list.Count} | Active: {active} | Completed: {completed} | Failed: {failed} | Avg: {avgDuration:F0}ms";
        }

        /// <summary>
        /// Handles selection changes to update Stop button state.
        /// </summary>
        private void GridView_SelectionChanged(object? sender, EventArgs e)
        {
            UpdateStopButtonState();
        }

        /// <summary>
        /// Updates the Stop button enabled state based on selection.
        /// </summary>
        private void UpdateStopButtonState()
        {
            var entry = GetSelectedEntry();
            // A missing selection or any status other than Started or InProgress disables the
            // button; StopButton_Click repeats this check before acting.
            var isActive = entry != null &&
                (entry.Status == TaskStatus.Started || entry.Status == TaskStatus.InProgress);

            _stopButton.Enabled = isActive;
        }

        /// <summary>
        /// Gets the selected TaskLogEntry.
        /// </summary>
        private TaskLogEntry? GetSelectedEntry()
        {
            // Uses the first selected row; MultiSelect is off, so at most one row is selected.
            if (_gridView.SelectedRows.Count == 0) return null;

            var index = _gridView.SelectedRows[0].Index;
            // The bounds check returns null instead of throwing if the grid and _currentEntries
            // ever hold different counts.
            if (index >= 0 && index < _currentEntries.Count)
            {
                return _currentEntries[index];
            }
            return null;
        }

        /// <summary>
        /// Handles Stop button click - cancels the selected task.
        /// </summary>
        private void StopButton_Click(object? sender, EventArgs e)
        {
            var entry = GetSelectedEntry();
            // The status is checked again below rather than relying on the button's enabled state.
            if (entry == null) return;

            // Only allow stopping active tasks
            if (entry.Status != TaskStatus.Started && entry.Status != TaskStatus.InProgress)
            {
                MessageBox.Show("This task is not currently running.", "Cannot Stop", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Confirm
            var result = MessageBox.Show(
                $"Stop task '{entry.TaskName}'?\n\nTask ID: {entry.TaskId}\n\nThis will attempt to cancel the task and release database locks.",
                "Confirm Stop Task",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // TaskCancellationManager is tried only when it reports the task as cancellable.
                // If that is skipped or returns false, the fallback clears all OleDb connection
                // pools and records the task as cancelled in ActivityMonitor directly.
                var cancelled = false;

                // Try to cancel via TaskCancellationManager first (cleaner)
                if (TaskCancellationManager.IsTaskCancellable(entry.TaskId))
                {
                    cancelled = TaskCancellationManager.CancelTask(entry.TaskId, true);
                }

                // If not cancellable via manager, force stop it
                if (!cancelled)
                {
                    // Log the force stop
                    Logger.Log($"Task not cancellable, forcing stop: {entry.TaskName} ({entry.TaskId})");

                    // Clear all database connections immediately to release locks
                    OleDbConnectionManager.ClearAllPools();

                    // Mark as cancelled in ActivityMonitor
                    ActivityMonitor.TaskCancelled(entry.TaskId, "Force stopped by user");

                    // After the fallback the task counts as stopped, so the success branch logs it
                    // and reloads the grid to show the new status.
                    cancelled = true;
                }

                if (cancelled)
                {
                    Logger.Log($"Task stopped by user: {entry.TaskName} ({entry.TaskId})");
                    LoadTaskHistory(); // Refresh to show new status
                }
                else
                {
                    MessageBox.Show("Failed to stop the task.", "Stop Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Colors rows based on status.
        /// </summary>
        private void GridView_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Column header cells arrive with RowIndex -1 and have no row to style.
            if (e.RowIndex < 0) return;

            // The Tag holds a boxed TaskStatus, so the as-cast yields null for a row without one;
            // that null falls to the default arm, which keeps the existing style.
            var status = _gridView.Rows[e.RowIndex].Tag as TaskStatus?;
            var row = _gridView.Rows[e.RowIndex];

            // Started and InProgress share one style, and each formatting event assigns a new
            // style object to the whole row.
            row.DefaultCellStyle = status switch
            {
                TaskStatus.Started or TaskStatus.InProgress => new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(255, 253, 231),
                    ForeColor = Color.FromArgb(133, 100, 4)
                },
                TaskStatus.Completed => new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(220, 252, 231),
                    ForeColor = Color.FromArgb(22, 101, 52)
                },
                TaskStatus.Failed => new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(254, 226, 226),
                    ForeColor = Color.FromArgb(153, 27, 27)
                },
                TaskStatus.Cancelled => new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(229, 231, 235),
                    ForeColor = Color.FromArgb(75, 85, 99)
                },
                _ => row.DefaultCellStyle
            };
        }

        private void GridView_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
        }

        private void ResetFilters_Click(object? sender, EventArgs e)
        {
            // Each assignment fires its control's change handler and reloads when the value
            // actually changes; the final explicit call ensures one reload even when every filter
            // was already at its default.
            _filterCombo.SelectedIndex = 0;
            _searchBox.Clear();
            _fromDatePicker.Value = DateTime.Today;
            _toDatePicker.Value = DateTime.Now.AddDays(1);
            LoadTaskHistory();
        }

        private void ExportButton_Click(object? sender, EventArgs e)
        {
            // The suggested file name embeds the local time as yyyyMMdd_HHmmss, so exports made in
            // different seconds get distinct names.
            using var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"task_history_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                var lines = new List<string> { "Time,Status,TaskName,TaskId,Duration,Progress,Details" };
                // Writes the grid's displayed text, so only the currently filtered rows are
                // exported, formatted as on screen with status symbols and "ms" durations.
                foreach (DataGridViewRow row in _gridView.Rows)
                {
                    // Every cell is wrapped in quotes and inner quotes are doubled, so say "x"
                    // becomes "say ""x""" and commas inside a field stay in one column; a null
                    // cell becomes an empty quoted field.
                    var cells = Enumerable.Range(0, _gridView.Columns.Count)
                        .Select(i => $"\"{row.Cells[i].Value?.ToString()?.Replace("\"", "\"\"")}\"");
                    lines.Add(string.Join(",", cells));
                }
                // WriteAllLines replaces any existing file at the chosen path.
                File.WriteAllLines(dialog.FileName, lines);
                MessageBox.Show($"Exported {_gridView.Rows.Count} rows.", "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void AutoRefreshCheck_Changed(object? sender, EventArgs e)
        {
            // Unchecking stops the timer, and the TaskLogged handler also checks this box, so both
            // refresh paths pause together.
            if (_autoRefreshCheck.Checked)
            {
                _refreshTimer.Start();
            }
            else
            {
                _refreshTimer.Stop();
            }
        }

        private void ClearButton_Click(object? sender, EventArgs e)
        {
            // After ResetStats the grid is reloaded, so it shows whatever history ActivityMonitor
            // returns after the reset.
            if (MessageBox.Show("Clear all task history?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                ActivityMonitor.ResetStats();
                LoadTaskHistory();
            }
        }
    }
}
