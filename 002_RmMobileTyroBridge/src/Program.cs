/*
 * Runs one card-terminal action (purchase, refund, recover or check) through a COM-registered
 * terminal adapter and reports it to the caller as JSON lines on standard output. Main opens the
 * output, parses the arguments into a Request and hands it to a Session, which runs as the
 * application context on an STA message loop. Session starts on its first timer tick, loads the
 * adapter class through the registry and subscribes to its events by reflection. It then calls the
 * requested action and turns the receipt, completion and error callbacks into events. Finish
 * stores the exit code once, writes the last event and ends the loop shortly after, so Main
 * returns that code. Every line written to standard output is also appended to a size-capped log
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO; using System.Text;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RmMobile.TyroBridge
{
    // Parses the request, runs the Session on an STA message loop, and exits with the code
    // Session decided on.
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Output must be open before parsing, because a parse failure is reported through it
            // as a failed event with exit code 2.
            Output.Open();
            Request request;
            try { request = Request.Parse(args); }
            catch (Exception error) { Output.Failed("bad_request", error.Message); return 2; }
            // OR-ing keeps whatever protocols were already enabled and adds TLS 1.1 and 1.2 for
            // HTTPS made in this process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var session = new Session(request);
            // Run blocks until Session calls ExitThread, so ExitCode is read only after Finish has
            // stored its value.
            Application.Run(session);
            return session.ExitCode;
        }
    }

    /// <summary>
    /// Holds the parsed command line; the vendor, product, version and site defaults reach the
    /// adapter through SetPosInformation unless options override them.
    /// </summary>
    internal sealed class Request
    {
        public string Action;
        public int AmountCents;
        public int CashOutCents;
        public bool TopMost;
        public string Vendor = "BRIMEVAN";
        public string Product = "RM Mobile";
        public string Version = "1.0";
        public string Site = "";

        /// <summary>
        /// The first argument is the action, lowercased. "--topmost" is a bare flag, any other "--"
        /// option consumes the next argument, and everything else is collected as an amount and
        /// checked against the action. For example, "purchase 1500 0 --site 7" gives AmountCents
        /// 1500, CashOutCents 0 and Site "7".
        /// </summary>
        public static Request Parse(string[] args)
        {
            if (args.Length == 0) throw new ArgumentException("No action given. Use purchase, refund, recover or check.");
            var request = new Request();
            request.Action = args[0].ToLowerInvariant();
            var numbers = new List<string>();
            for (int at = 1; at < args.Length; at++) {
                string arg = args[at];
                if (arg == "--topmost") { request.TopMost = true; continue; }
                if (arg.StartsWith("--", StringComparison.Ordinal)) {
                    if (at + 1 >= args.Length) throw new ArgumentException("Missing value for " + arg);
                    string value = args[++at];
                    switch (arg) {
                        case "--vendor": request.Vendor = value; break;
                        case "--product": request.Product = value; break;
                        case "--version": request.Version = value; break;
                        case "--site": request.Site = value; break;
                        // This sets Log's static directly, so even a parse failure raised later in
                        // this method is logged to the chosen file.
                        case "--log": Log.PathOverride = value; break;
                        default: throw new ArgumentException("Unknown option " + arg);
                    }
                } else numbers.Add(arg);
            }
            switch (request.Action) {
                case "purchase":
                    if (numbers.Count != 2) throw new ArgumentException("purchase needs <amountCents> <cashOutCents>.");
                    request.AmountCents = Cents(numbers[0]); request.CashOutCents = Cents(numbers[1]);
                    // Cash-out may be zero; only the purchase amount has to be positive.
                    if (request.AmountCents <= 0) throw new ArgumentException("The purchase amount must be more than zero.");
                    break;
                case "refund":
                    if (numbers.Count != 1) throw new ArgumentException("refund needs <amountCents>.");
                    request.AmountCents = Cents(numbers[0]);
                    if (request.AmountCents <= 0) throw new ArgumentException("The refund amount must be more than zero.");
                    break;
                case "recover":
                case "check":
                    if (numbers.Count != 0) throw new ArgumentException(request.Action + " takes no amounts.");
                    break;
                default: throw new ArgumentException("Unknown action " + request.Action);
            }
            return request;
        }

        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace and a sign, so " +5 " gives 5.
        /// "12.50", negative values and anything beyond int range are all rejected.
        /// </summary>
        static int Cents(string text)
        {
            int cents;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out cents) || cents < 0)
                throw new ArgumentException("Not an amount in cents: " + text);
            return cents;
        }
    }

    // The one-way JSON line stream back to RM Mobile. Anything else the program has to say goes
    // to the log, because a stray line would be mistaken for an event.
    internal static class Output
    {
        static StreamWriter _out;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static void Open()
        {
            // Without a BOM the first line starts with '{'. AutoFlush sends each event the moment
            // it is written, and "\n" fixes the line ending on Windows.
            _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            _out.AutoFlush = true;
            _out.NewLine = "\n";
        }

        /// <summary>
        /// Pairs alternate key and value; an odd trailing element is skipped by the index + 1
        /// check, and a repeated key keeps its last value. Event("ready", "ttaVersion", "2.1.0")
        /// gives {"event":"ready","ttaVersion":"2.1.0"}.
        /// </summary>
        public static Dictionary<string, object> Event(string name, params object[] pairs)
        {
            var item = new Dictionary<string, object>();
            item["event"] = name;
            for (int index = 0; index + 1 < pairs.Length; index += 2)
                item[(string)pairs[index]] = pairs[index + 1];
            return item;
        }

        public static Dictionary<string, object> Failed(string code, string message)
        {
            // Returning null lets the result be passed straight to Session.Finish as lastEvent:
            // the line is already written, so Finish writes nothing more.
            Write(Event("failed", "code", code, "message", message));
            return null;
        }

        public static void Write(Dictionary<string, object> item)
        {
            string line = Json.Serialize(item);
            // The line is logged first, so a dead standard output still leaves a record.
            Log.Write(line);
            try { _out.WriteLine(line); } catch (IOException) { /* the stream died; the log has it */ }
        }
    }

    internal static class Log
    {
        const long MaxBytes = 1048576;
        public static string PathOverride;

        // Writes to %LOCALAPPDATA%\BRIMEVAN\RM Mobile\tyro-bridge.log unless --log names another file.
        public static void Write(string line)
        {
            try {
                string path;
                if (!string.IsNullOrEmpty(PathOverride)) {
                    path = PathOverride;
                    string folder = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                } else {
                    string folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"BRIMEVAN\RM Mobile");
                    Directory.CreateDirectory(folder);
                    path = Path.Combine(folder, "tyro-bridge.log");
                }
                var info = new FileInfo(path);
                // Over 1 MiB the file is copied to ".old", replacing any earlier one, and then
                // deleted, so only one older generation is kept. The check runs before the append,
                // so a file may end one line past the limit.
                if (info.Exists && info.Length > MaxBytes) {
                    File.Copy(path, path + ".old", true);
                    File.Delete(path);
                }
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            } catch (Exception) { /* logging must never break a transaction */ }
        }
    }

    // The Tyro Terminal Adapter is a managed assembly registered under COM interop, so it is
    // reached through System.Reflection.
    internal sealed class Session : ApplicationContext
    {
        const string AdapterProgId = "Tyro.Integ.TerminalAdapter";
        const string PosInformationProgId = "Tyro.Integ.Domain.POSInformation";
        readonly Request _request;
        object _adapter;
        /// <summary>
        /// These are WinForms timers, so their ticks, Begin and everything it calls run on the STA
        /// message-loop thread.
        /// </summary>
        readonly Timer _start = new Timer();
        readonly Timer _front = new Timer();
        readonly Timer _finish = new Timer();
        /// <summary>
        /// Remembers handles already raised, so each window is brought forward only once.
        /// </summary>
        readonly HashSet<IntPtr> _broughtToFront = new HashSet<IntPtr>();
        bool _finished;
        int _frontTicks;
        /// <summary>
        /// 0 means a completed transaction or check, 1 an error event from the adapter, and 2 any
        /// failure before the adapter accepted the work.
        /// </summary>
        public int ExitCode = 2;

        public Session(Request request)
        {
            _request = request;
            // A 1 ms one-shot tick delays Begin until Application.Run is pumping messages, so
            // adapter calls and callbacks happen inside a running loop.
            _start.Interval = 1;
            _start.Tick += delegate { _start.Stop(); Begin(); };
            _start.Start();
            _finish.Interval = 300;
            _finish.Tick += delegate { _finish.Stop(); ExitThread(); };
            _front.Interval = 250;
            _front.Tick += delegate { BringTyroToFront(); };
        }

        /// <summary>
        /// Events are hooked and the POS details set before the action is called, so no callback is
        /// missed. The default branch serves "recover", because "check" has already returned and
        /// Parse admits no other action.
        /// </summary>
        void Begin()
        {
            try {
                Type adapter = ManagedType(AdapterProgId);
                if (adapter == null) {
                    Finish(2, Output.Failed("not_installed", "The Tyro Terminal Adapter is not installed on this PC."));
                    return;
                }
                _adapter = Activator.CreateInstance(adapter);
                Output.Write(Output.Event("ready", "ttaVersion", TtaVersion()));

                // Check only proves the adapter loads; it reports "ready" and exits 0 without
                // hooking events or starting a transaction.
                if (_request.Action == "check") { Finish(0, null); return; }

                Hook("ReceiptReturned", "OnReceiptReturned");
                Hook("TransactionCompleted", "OnTransactionCompleted");
                Hook("ErrorOccured", "OnErrorOccured");
                SetPosInformation();

                object accepted;
                switch (_request.Action) {
                    case "purchase":
                        accepted = Call(_adapter, "Purchase", _request.AmountCents, _request.CashOutCents);
                        break;
                    case "refund":
                        accepted = Call(_adapter, "Refund", _request.AmountCents);
                        break;
                    default:
                        accepted = Call(_adapter, "ContinueLastTransaction");
                        break;
                }
                // Whatever the call returned is only logged; the outcome comes from the callbacks.
                Log.Write("started " + _request.Action + " " + _request.AmountCents + "/" + _request.CashOutCents + " -> " + accepted);
                _front.Start();
            } catch (Exception error) {
                // Reflection wraps exceptions thrown inside the invoked method in
                // TargetInvocationException, so the inner one carries the adapter's own message.
                Exception inner = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                Finish(2, Output.Failed("tyro_exception", inner.Message));
            }
        }

        void OnReceiptReturned(object receipt)
        {
            Output.Write(Output.Event("receipt",
                "text", Text(receipt, "GetText"),
                "signatureRequired", Flag(receipt, "IsSignatureRequired")));
        }

        /// <summary>
        /// Fields the transaction object lacks come back as "" or 0. Exit code 0 is used whatever
        /// the result text says, and receipts are copied only when GetReceipts returns a string
        /// array, otherwise the list is empty.
        /// </summary>
        void OnTransactionCompleted(object transaction)
        {
            var done = Output.Event("completed",
                "result", Text(transaction, "GetResult"),
                "status", Text(transaction, "GetStatus"),
                "cardType", Text(transaction, "GetCardType"),
                "transactionReference", Text(transaction, "GetTransactionReference"),
                "authorisationCode", Text(transaction, "GetAuthorisationCode"),
                "transactionId", Text(transaction, "GetID"),
                "tipCents", Number(transaction, "GetTipAmount"));
            object receipts = Invoke(transaction, "GetReceipts");
            var items = new List<string>();
            string[] text = receipts as string[];
            if (text != null) items.AddRange(text);
            done["receipts"] = items;
            Finish(0, done);
        }

        /// <summary>
        /// Exit code 1; transactionStarted tells the caller whether the terminal had already begun
        /// the transaction.
        /// </summary>
        void OnErrorOccured(object error)
        {
            Finish(1, Output.Event("error",
                "message", Text(error, "GetErrorMessage"),
                "transactionStarted", Flag(error, "IsTransactionStarted")));
        }

        // Prints the last event at once and leaves the message loop a moment later, so the
        // adapter's handler can return before the program exits.
        void Finish(int exitCode, Dictionary<string, object> lastEvent)
        {
            // Only the first call counts, so a later callback can neither print a second final
            // event nor change the exit code.
            if (_finished) return;
            _finished = true;
            ExitCode = exitCode;
            if (lastEvent != null) Output.Write(lastEvent);
            _front.Stop();
            _finish.Start();
        }

        // COM registrations are found by ProgID, then the class is loaded from the assembly its
        // InprocServer32 names.
        static Type ManagedType(string progId)
        {
            Type type = Type.GetTypeFromProgID(progId, false);
            if (type == null) return null;
            using (Microsoft.Win32.RegistryKey inproc = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + type.GUID.ToString() + @"}\InprocServer32")) {
                string assembly = inproc == null ? null : inproc.GetValue("Assembly") as string;
                string className = inproc == null ? null : inproc.GetValue("Class") as string;
                if (string.IsNullOrEmpty(assembly) || string.IsNullOrEmpty(className)) return null;
                return Assembly.Load(assembly).GetType(className, true);
            }
        }

        /// <summary>
        /// If the POS information class is not registered, the adapter simply gets no POS details.
        /// </summary>
        void SetPosInformation()
        {
            Type type = ManagedType(PosInformationProgId);
            if (type == null) return;
            object info = Activator.CreateInstance(type);
            Call(info, "SetProductVendor", _request.Vendor);
            Call(info, "SetProductName", _request.Product);
            Call(info, "SetProductVersion", _request.Version);
            Call(info, "SetSiteReference", _request.Site);
            Call(_adapter, "SetPOSInformation", info);
        }

        string TtaVersion()
        {
            // Any exception yields "", so "ready" is still written; methods the adapter lacks give
            // empty parts, for example "..".
            try { return Text(_adapter, "VersionNumberMajor") + "." + Text(_adapter, "VersionNumberMinor") + "." + Text(_adapter, "VersionNumberPatch"); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// The handler is a private instance method of Session bound to this object with the
        /// event's own delegate type. A missing event, or a handler whose signature does not fit,
        /// throws into Begin's catch.
        /// </summary>
        void Hook(string eventName, string handlerName)
        {
            EventInfo eventInfo = _adapter.GetType().GetEvent(eventName);
            if (eventInfo == null) throw new MissingMemberException("Tyro TerminalAdapter has no " + eventName + " event.");
            MethodInfo method = typeof(Session).GetMethod(handlerName, BindingFlags.Instance | BindingFlags.NonPublic);
            eventInfo.AddEventHandler(_adapter, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method));
        }

        // Looks the method up by the argument types, falling back to the first method with the
        // same name and number of parameters.
        static object Call(object target, string method, params object[] args)
        {
            Type[] types = new Type[args.Length];
            for (int index = 0; index < args.Length; index++) types[index] = args[index].GetType();
            MethodInfo found = target.GetType().GetMethod(method, types);
            if (found == null) {
                foreach (MethodInfo candidate in target.GetType().GetMethods())
                    if (candidate.Name == method && candidate.GetParameters().Length == args.Length) { found = candidate; break; }
            }
            if (found == null) throw new MissingMethodException(target.GetType().Name, method);
            return found.Invoke(target, args);
        }

        /// <summary>
        /// A null target or a missing public parameterless method gives null rather than an
        /// exception, which Text, Flag and Number turn into defaults.
        /// </summary>
        static object Invoke(object target, string method)
        {
            if (target == null) return null;
            MethodInfo found = target.GetType().GetMethod(method, Type.EmptyTypes);
            return found == null ? null : found.Invoke(target, null);
        }

        static string Text(object target, string method)
        {
            object value = Invoke(target, method);
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static bool Flag(object target, string method)
        {
            object value = Invoke(target, method);
            // Anything other than a boxed bool counts as false.
            return value is bool && (bool)value;
        }

        static int Number(object target, string method)
        {
            object value = Invoke(target, method);
            // Only a boxed int is read; any other numeric type gives 0.
            return value is int ? (int)value : 0;
        }

        // Tyro's windows belong to this process, so each new visible one is brought forward.
        // --topmost also pins it on top and keeps watching; without it the watch stops after
        // ten seconds.
        void BringTyroToFront()
        {
            if (!_request.TopMost && ++_frontTicks > 40) { _front.Stop(); return; }
            uint pid = (uint)Process.GetCurrentProcess().Id;
            // The callback runs synchronously inside EnumWindows, and returning true keeps the
            // enumeration going over every top-level window.
            NativeMethods.EnumWindows(delegate(IntPtr hwnd, IntPtr lParam) {
                uint owner;
                NativeMethods.GetWindowThreadProcessId(hwnd, out owner);
                if (owner == pid && NativeMethods.IsWindowVisible(hwnd) && !_broughtToFront.Contains(hwnd)) {
                    _broughtToFront.Add(hwnd);
                    if (_request.TopMost)
                        NativeMethods.SetWindowPos(hwnd, NativeMethods.HwndTopMost, 0, 0, 0, 0, NativeMethods.SwpNoSize | NativeMethods.SwpNoMove | NativeMethods.SwpShowWindow);
                    NativeMethods.SetForegroundWindow(hwnd);
                }
                return true;
            }, IntPtr.Zero);
        }
    }

    internal static class NativeMethods
    {
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
        /// <summary>
        /// -1 is the HWND_TOPMOST insert-after value for SetWindowPos.
        /// </summary>
        public static readonly IntPtr HwndTopMost = new IntPtr(-1);
        /// <summary>
        /// Bit flags for SetWindowPos, combined with OR.
        /// </summary>
        public const uint SwpNoSize = 1, SwpNoMove = 2, SwpShowWindow = 0x40;
    }
}
