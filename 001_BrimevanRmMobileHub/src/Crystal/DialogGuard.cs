/*
 * Watches this process's top-level windows on a background thread and closes any visible one that
 * stays open past a time limit. Start launches the thread. Each pass of Watch records when every
 * qualifying window was first seen, then posts a close message once that window has been up for
 * Seconds and adds its title and static texts to Closed. Stop signals the thread and waits
 * briefly, so callers read Closed after Stop.
 */
using System.Runtime.InteropServices;
using System.Text;
using Brimevan.Rm.MobileHub.Service.Crystal;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Crystal;

/// <summary>
///     Closes this process's own visible windows once they have been open for a while, so that
///     a dialog Crystal shows cannot hold up the job. Each window is logged when it appears and,
///     when it is closed, kept with its title and its static texts.
/// </summary>
internal sealed class DialogGuard
{
    private const uint WmClose = 0x0010;
    /// <summary>
    /// Class name of standard Windows dialog boxes; an untitled window is still watched when it has
    /// this class.
    /// </summary>
    private const string DialogClass = "#32770";
    /// <summary>
    /// First-seen time per window handle; only the watch thread touches it, so it takes no lock.
    /// </summary>
    private readonly Dictionary<nint, DateTime> _open = new();
    private readonly object _gate = new();
    private Thread? _thread;
    private readonly ManualResetEventSlim _stop = new();

    public DialogGuard(int seconds)
    {
        // A limit of zero or less becomes one second, so a job whose CloseDialogsAfterSeconds is
        // left at 0 still closes dialogs after 1 second.
        Seconds = Math.Max(1, seconds);
        Closed = new List<CrystalDialog>();
    }

    public int Seconds { get; }
    public List<CrystalDialog> Closed { get; }

    public void Start()
    {
        _thread = new Thread(Watch) { IsBackground = true, Name = "Dialog guard" };
        _thread.Start();
    }

    public void Stop()
    {
        _stop.Set();
        // Waits at most 2 seconds; the thread is a background thread, so one that has not finished
        // does not keep the process alive.
        _thread?.Join(2000);
    }

    private void Watch()
    {
        var me = (uint)Environment.ProcessId;

        while (!_stop.IsSet)
        {
            var now = DateTime.UtcNow;

            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out var pid);

                if (pid != me || !IsWindowVisible(hwnd))
                {
                    return true;
                }

                var title = Text(hwnd);

                if (title.Length == 0 && Class(hwnd) != DialogClass)
                {
                    return true;
                }

                // Worked case with Seconds = 5: a dialog first seen at t=0 is logged, and since
                // passes run about every 200 ms, the first pass at or after t=5 closes it.
                if (!_open.TryGetValue(hwnd, out var since))
                {
                    _open[hwnd] = now;
                    Logger.Log($"Crystal opened a window: '{title}' {Children(hwnd)}");
                }
                else if ((now - since).TotalSeconds >= Seconds)
                {
                    lock (_gate)
                    {
                        Closed.Add(new CrystalDialog { Title = title, Text = Children(hwnd) });
                    }

                    Logger.Log($"Closing '{title}', open {Seconds} seconds.");
                    PostMessage(hwnd, WmClose, 0, 0);
                    // A time far in the future makes the elapsed time negative, so a window that
                    // lingers after the close request is not added to Closed again.
                    _open[hwnd] = DateTime.MaxValue.AddDays(-1);
                }

                return true;
            }, 0);

            // Handles that are gone or hidden are forgotten, so a window that reappears is timed
            // from its new sighting.
            foreach (var h in _open.Keys.Where(h => !IsWindow(h) || !IsWindowVisible(h)).ToList())
            {
                _open.Remove(h);
            }

            // Returns early when Stop sets the event, ending the loop without waiting out the
            // interval.
            _stop.Wait(200);
        }
    }

    private static string Text(nint hwnd)
    {
        var buffer = new StringBuilder(512);
        _ = InternalGetWindowText(hwnd, buffer, buffer.Capacity);
        return buffer.ToString().Trim();
    }

    private static string Class(nint hwnd)
    {
        var buffer = new StringBuilder(256);
        _ = GetClassName(hwnd, buffer, buffer.Capacity);
        return buffer.ToString();
    }

    private static string Children(nint hwnd)
    {
        var texts = new List<string>();

        _ = EnumChildWindows(hwnd, (child, _) =>
        {
            if (Class(child) == "Static" && IsWindowVisible(child))
            {
                var text = Program.Flat(Text(child));

                if (text.Length > 0)
                {
                    texts.Add(text);
                }
            }

            // Returning false stops the enumeration, so at most six texts are gathered.
            return texts.Count < 6;
        }, 0);

        var all = string.Join(" ", texts);
        // Caps the joined text at 300 characters, adding an ellipsis when it is cut.
        return all.Length <= 300 ? all : all[..300] + "...";
    }

    private delegate bool EnumProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc proc, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "InternalGetWindowText", CharSet = CharSet.Unicode)]
    private static extern int InternalGetWindowText(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}
