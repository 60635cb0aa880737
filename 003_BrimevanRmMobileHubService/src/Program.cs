/*
 * Starts a single-instance Windows Forms app: a named mutex decides whether this process runs or
 * only brings the existing copy's window forward and exits. The first instance shows or hides its
 * console according to the arguments, logs start details to a file beside the executable, and
 * installs a handler for UI-thread errors. It then prepares the license file synchronously and
 * only after that opens the main form.
 */
using Brimevan.Rm.MobileHub.Service.Forms;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Licensing;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Brimevan.Rm.MobileHub.Service;

public static class Program
{
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private const int SW_RESTORE = 9;

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();

    [STAThread]
    static void Main(string[] args)
    {
        // The using declaration holds the mutex until Main returns, so any later launch sees
        // createdNew false for this instance's whole life; the Global prefix makes the name
        // visible across sessions.
        using var mutex = new Mutex(true, "Global\\Brimevan.Rm.MobileHub.Service", out bool createdNew);
        if (!createdNew)
        {
            BringExistingInstanceToFront();
            return;
        }

        // Either "--console" or "-c" turns the console on; without them it stays hidden.
        bool showConsole = args.Contains("--console") || args.Contains("-c");

        // A zero handle means no console is attached, so one is created only when asked for; an
        // attached one is shown or hidden to match the flag.
        nint consoleWindow = GetConsoleWindow();
        if (consoleWindow != IntPtr.Zero)
        {
            ShowWindow(consoleWindow, showConsole ? SW_SHOW : SW_HIDE);
        }
        else if (showConsole)
        {
            AllocConsole();
        }

        WriteStartupLog($"Args=[{string.Join(", ", args)}], ShowConsole={showConsole}, ConsoleHandle={consoleWindow}");

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // CatchException sends UI-thread exceptions to the handler below instead of ending the
        // app.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) =>
        {
            // Exceptions whose stack trace mentions FastColoredTextBox are dropped silently; any
            // other shows its message and the app keeps running.
            if (e.Exception.StackTrace?.Contains("FastColoredTextBox") == true)
                return;

            MessageBox.Show($"Error: {e.Exception.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // Blocking here makes the license step finish before the main form is created.
        InitializeLicenseOnStartupAsync().GetAwaiter().GetResult();

        Application.Run(new MainForm());
    }

    private static void BringExistingInstanceToFront()
    {
        try
        {
            // The running instance is found by its process name rather than by FindWindow.
            var current = System.Diagnostics.Process.GetCurrentProcess();
            // Only processes with the same name are checked, and the loop stops at the first other
            // one that has a window handle.
            var processes = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);

            foreach (var proc in processes)
            {
                if (proc.Id == current.Id)
                    continue;

                // The process may still be loading its window.
                if (proc.MainWindowHandle == IntPtr.Zero)
                {
                    // Wait a little for it to be ready.
                    proc.WaitForInputIdle(2000);
                }

                nint hWnd = proc.MainWindowHandle;
                if (hWnd != IntPtr.Zero)
                {
                    if (IsIconic(hWnd))
                        ShowWindow(hWnd, SW_RESTORE);

                    SetForegroundWindow(hWnd);
                    return;
                }
            }
        }
        catch { }
    }
    
    /// <summary>
    /// Any failure is written to both the startup log and the logger and then swallowed, so
    /// start-up still goes on to the main form.
    /// </summary>
    private static async Task InitializeLicenseOnStartupAsync()
    {
        try
        {
            var rootPath = LicenseManager.GetDefaultRootPath();
            var licensePath = Path.Combine(rootPath, "license.json");

            var config = AppConfig.Instance;

            WriteStartupLog(
                $"[LICENSE] BaseDirectory='{rootPath}', LicensePath='{licensePath}', ExistsBefore={File.Exists(licensePath)}");

            var manager = new LicenseManager(
                rootPath,
                config.KeygenAccount,
                config.KeygenProductToken);

            manager.EnsureTrialInitialized();

            WriteStartupLog($"[LICENSE] ExistsAfterEnsure={File.Exists(licensePath)}");

            // If EnsureTrialInitialized left no file, a default config with no trial start and no
            // activation is saved so the file exists afterwards.
            if (!File.Exists(licensePath))
            {
                var store = new LicenseStore(rootPath);
                var configNow = new LicenseConfig
                {
                    TrialStartedUtc = null,
                    HasBeenActivated = false
                };
                store.Save(configNow);

                WriteStartupLog($"[LICENSE] Forced create. ExistsAfterSave={File.Exists(licensePath)}");
            }
        }
        catch (Exception ex)
        {
            WriteStartupLog($"[LICENSE] Startup init error: {ex}");
            Logger.LogError("[LICENSE] Startup init error: " + ex.Message);
        }
    }

    private static void WriteStartupLog(string message)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
        // Appends one line per call with a round-trip local timestamp; a folder that cannot be
        // written to leaves the line out rather than stopping the start.
        try { File.AppendAllText(path, $"{DateTime.Now:O} {message}\n"); } catch { }
    }

}
