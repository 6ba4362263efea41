/*
 * Holds process-wide Medulla settings and the entry points a host calls: ports, logging switches,
 * UI start-up, console visibility and plugin loading. Constructing it stores the object in the
 * static Instance, so the most recently built MedullaIO is the one reachable from elsewhere.
 * Outbound HTTP goes through one lazily built HttpClient, whose proxy depends on proxy_str when
 * the client is created. load turns a DLL path into a new instance of a type named MainIOObject,
 * or logs the failure and returns null.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net;
using CycleGUI.PlatformSpecific.Windows;
using FundamentalLib;
using FundamentalLib.Utilities;
using LessokajiWeaver.MagicAttributes;
using Medulla.Types;
using Newtonsoft.Json.Linq;

namespace Medulla
{
    // Medulla main control panel.
    public class MedullaIO : IOObject
    {
        // Monitors
        [IOObjectMonitor]
        public int connections = 0;
        // internal:
        [IOObjectMonitor]
        public static bool log_writer = false;
        // webAPI/CycleGUI port
        #region staticProperties
        [ReplaceWithCompileInfo]
        [Category("Medulla Info"), Description("Version")]
        public static string CompileInfo => Properties.AssemblyInfo.cinfo;
        [Category("Medulla Info"), Description("CycleGUI Port (deprecated: CycleGUI now shares WPort)")]
        public static int CPort { get; set; } = 8081;
        [Category("Medulla Info"), Description("WebAPI Port")]
        public static int WPort { get; set; } = 8007;
        /// <summary>
        /// Derived from WPort on every read, so the default 8007 gives 18007, and SetWebApiPort
        /// moves this port as well.
        /// </summary>
        public static int InternalApiPort => WPort + 10000;
        [Category("Medulla Info"), Description("Whether to log all IOObjectMonitor values")]
        public bool VerboseLog { get; set; }
        [Category("Medulla Info"), Description("Whether to log all sensor raw data")]
        public bool SensorLog { get; set; }
        [Category("Medulla Replay"), Description("Replay from")]
        public int ReplayStart { get; set; }
        #endregion
        /// <summary>
        /// Static, so calling SetAllowMultiple on any instance changes it for the whole process.
        /// </summary>
        public static bool AllowMultiple = false;
        public void SetAllowMultiple(bool b) { AllowMultiple = b; }
        public void SetWebApiPort(int port) => WPort = port;
        public void SetCycleGuiPort(int port) => CPort = port;
        static HttpClient? hc;
        static string proxy_str = "";
        /// <summary>
        /// Replaces hc outright. A non-empty proxy_str routes every request through that proxy; the
        /// false argument means local addresses are not bypassed.
        /// </summary>
        static void RegenHC()
        {
            if (proxy_str != "")
            {
                hc = new HttpClient(new HttpClientHandler { Proxy = new WebProxy(proxy_str, false), UseProxy = true });
            }
            else
            {
                hc = new HttpClient();
            }
        }
        /// <summary>
        /// Builds the client on first use and hands back the same object afterwards; it is rebuilt
        /// only through RegenHC.
        /// </summary>
        public static HttpClient GetHC()
        {
            if (hc != null) return hc;
            RegenHC();
            return hc!;
        }
        // constructor
        public MedullaIO()
        {
            // Each new MedullaIO overwrites Instance, so only the last one constructed is
            // reachable through it.
            Instance = this;
        }
        public static MedullaIO? Instance;
        // properties and vars
        [IOObjectMonitor]
        public int listenPort = -1;
        public int currentPriority = 0;
        public DateTime pTime = DateTime.MinValue;
        [IOObjectMonitor]
        public int cachedLen = 0;
        [IOObjectMonitor]
        public int logCnt = 0;
        #region ExportedFunc
        public void StartRemoteGUI()
        { // Start CycleGUI (web) interface.
            MedullaUI.StartRemote();
        }
        public void DisplayLocalGUI()
        { // Start CycleGUI locally. Requires App() Object.
            MedullaUI.StartLocal();
        }
        public void LogToConsole(bool log)
        { // Redirect console log to Console.
            DLog.LogToConsole = log;
        }
        public void DLogDumpDisk()
        { // Save all new logs to disk.
            // The flag is static, so it is shared by every instance and reads true once any
            // instance has started the writer.
            log_writer = true;
            DLog.StartLocalWriter();
        }

        #region Hide_and_Seek
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        static WindowsTray ?wtray = null;
        /// <summary>
        /// Starts the web UI and then adds a tray icon whose double-click opens that UI and whose
        /// menu exits the process or shows and hides the console.
        /// </summary>
        public void UseMinimalUI()
        {
            MedullaUI.StartRemote();
            // The tray is built and its message loop run on a separate thread named Minimal-UI, so
            // this method returns right after starting it.
            new Thread(() =>
            {
                wtray = new WindowsTray();
                wtray.SetIcon(MedullaUI.icoBytes, "Medulla Minimal UI");
                wtray.OnDblClick += () =>
                {
                    // WPort is read at click time, so the link follows a port set after start-up.
                    // UseShellExecute lets the OS open the URL with its default handler, and
                    // failures are only printed.
                    var url = $"http://127.0.0.1:{WPort}/";
                    try
                    {
                        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("An error occurred while trying to open the URL: " + e.Message);
                    }
                };
                wtray.AddMenuItem("Exit", () =>
                {
                    // The tray is discarded first; Kill then ends the process at once, with no
                    // further shutdown steps in this code.
                    wtray.Discard();
                    Process.GetCurrentProcess().Kill();
                });
                wtray.AddMenuItem("Show Console", () =>
                {
                    // GetConsoleWindow returns the console's window handle, and ShowWindow takes
                    // the Win32 command codes SW_SHOW (5) and SW_HIDE (0).
                    ShowWindow(GetConsoleWindow(), SW_SHOW);
                });
                wtray.AddMenuItem("Hide Console", () =>
                {
                    ShowWindow(GetConsoleWindow(), SW_HIDE);
                });
                wtray.MessageLoop();
            })
            { Name = "Minimal-UI" }.Start();
        }
        public void HideConsole()
        { // Hide Console Window
            ShowWindow(GetConsoleWindow(), SW_HIDE);
        }
        public void ShowConsole()
        {
            ShowWindow(GetConsoleWindow(), SW_SHOW);
        }
        #endregion

        Thread? replayer;
        [IOObjectUtility]
        public void StopPost()
        {
            // Sets the counter equal to the total so progress reads as finished; nothing changes
            // while replayer is null.
            if (replayer != null) postCnt = postTotal;
        }
        [IOObjectMonitor]
        public int postCnt = 0;
        [IOObjectMonitor]
        public int postTotal = 0;

        public void SetRecording(string objName, bool flag)
        {
            // An unknown object name is ignored without error.
            if (DObject.dobjs.TryGetValue(objName, out var o)) o.Recording = flag;
        }
        #endregion
        #region LoadLibraries
        public object? load(string dll)
        { // Load the MainIOObject from a DLL file
            Console.WriteLine("[IO] Loading Library " + dll + "...");
            Assembly library;
            // The path is made absolute first, so a relative name resolves against the current
            // directory.
            try { library = Assembly.LoadFrom(Path.GetFullPath(dll)); }
            catch (Exception e)
            {
                Console.WriteLine($"[IO] Load {dll} failed:" + e.FormatEx()); return null;
            }
            Type[]? allTypes = null;
            ReflectionTypeLoadException? loadException = null;
            Type? tgtType = null;
            try
            {
                // The lookup passes false, so a missing Costura loader yields null rather than an
                // exception. A public static Attach, if present, runs before GetTypes so embedded
                // dependencies can resolve while types are enumerated.
                var costuraLoader = library.GetType("Costura.AssemblyLoader", false);
                var attach = costuraLoader?.GetMethod("Attach", BindingFlags.Static | BindingFlags.Public);
                if (attach != null)
                {
                    Console.WriteLine(" Costura attach required assemblies for " + dll + "...");
                    attach.Invoke(null, Array.Empty<object>());
                }
                allTypes = library.GetTypes();
            }
            catch (ReflectionTypeLoadException r)
            {
                // A partial load still exposes the types that did load in r.Types, with null
                // entries for the failures, so the search below goes on.
                loadException = r;
                Console.WriteLine($"[IO] Load {dll} with exception:" + r.FormatEx());
                for (int i = 0; i < r.LoaderExceptions.Length; i++)
                {
                    Exception e = r.LoaderExceptions[i];
                    string? t = (e as TypeLoadException)?.TypeName;
                    Console.WriteLine($"[IO] Load {dll}.{t} failed:" + e.FormatEx());
                }
                allTypes = r.Types;
            }
            try
            {
                // Matching is on the simple type name only, so a MainIOObject in any namespace
                // qualifies. If several match, the first in array order is used, and null entries
                // are skipped.
                Type[] types = allTypes!.Where(t => t != null && t.Name.Equals("MainIOObject")).ToArray();
                if (types.Length == 0)
                {
                    Console.WriteLine(dll + " didn't load MainIOObject");
                    // The loader errors are printed again here because they may explain why
                    // MainIOObject is absent.
                    if (loadException != null)
                    {
                        Console.WriteLine($"[IO] Load {dll} with exception:" + loadException.FormatEx());
                        for (int i = 0; i < loadException.LoaderExceptions.Length; i++)
                        {
                            Exception e = loadException.LoaderExceptions[i];
                            string? t = (e as TypeLoadException)?.TypeName;
                            Console.WriteLine($"[IO] Load {dll}.{t} failed:" + e.FormatEx());
                        }
                    }
                    return null;
                }
                tgtType = types[0];
            }
            catch (Exception e)
            {
                Console.WriteLine("[IO] Load " + dll + ": MainIOObject failed:" + e.FormatEx());
                return null;
            }
            ConstructorInfo constructorInfo;
            // GetConstructor returns null, not an exception, when no public parameterless
            // constructor exists, so that case throws here and is reported below.
            try { constructorInfo = tgtType.GetConstructor(Type.EmptyTypes) ?? throw new MissingMethodException(tgtType.FullName + " has no public parameterless constructor"); }
            catch (Exception e)
            {
                Console.WriteLine($"[IO] {dll} MainIOObject initialization failed:" + e.Message);
                return null;
            }
            // Exceptions thrown by the constructor are not caught here and reach the caller
            // wrapped in TargetInvocationException.
            return constructorInfo.Invoke(new object[0]);
        }
        #endregion
    }

    internal class ConsoleConfig
    {
        public bool HideConsoleOnStart, MinimizeToTray;
    }
}
