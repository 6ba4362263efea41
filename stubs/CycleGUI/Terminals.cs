// Stand-in for CycleGUI, a GUI framework and renderer that no registry serves (see README).
using System.Collections.Concurrent;
using System.Net;

namespace CycleGUI.Terminals
{
    /// <summary>The local window: it keeps its icon, title and menu; there is no window to draw.</summary>
    public static class LocalTerminal
    {
        public static bool Headless => false;
        public static byte[] Icon;
        public static string Title;
        public static readonly Dictionary<string, Action> Menu = new();

        public static void SetIcon(byte[] icon, string tip) => Icon = icon;
        public static void AddMenuItem(string name, Action action) => Menu[name] = action;
        public static void SetTitle(string title) => Title = title;
        public static void Start(bool minimizeToTray) { }
        public static void Terminate() => Environment.Exit(0);
    }

    public class WebTerminal : Terminal
    {
        /// <summary>Serves the web UI on port.</summary>
        public static void Use(int port, string title = null, string page = null, byte[] icon = null) => LeastServer.Start(port);

        /// <summary>A browser connects (a test's call): the registered remote panel is prompted on it.</summary>
        public static WebTerminal Connect()
        {
            var terminal = new WebTerminal();
            if (remotePanel != null) GUI.PromptPanel(remotePanel(terminal), terminal);
            return terminal;
        }
    }

    /// <summary>The web port's server: files under a prefix, and every other request passed to the fallback port on this machine.</summary>
    public static class LeastServer
    {
        static int fallbackPort;
        static readonly ConcurrentDictionary<string, string> served = new();
        static readonly HttpClient client = new();

        public static void SetFallbackProxy(int port) => fallbackPort = port;
        public static void AddServingFiles(string prefix, string dir) => served[prefix.TrimEnd('/') + "/"] = dir;

        internal static void Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            new Thread(() => { while (true) { var c = listener.GetContext(); Task.Run(() => Serve(c)); } })
            { IsBackground = true, Name = "LeastServer" }.Start();
        }

        static async Task Serve(HttpListenerContext context)
        {
            var url = context.Request.Url!;
            var response = context.Response;
            var files = served.FirstOrDefault(s => url.AbsolutePath.StartsWith(s.Key));
            try
            {
                if (files.Key == null)
                {
                    using var answer = await client.GetAsync($"http://127.0.0.1:{fallbackPort}{url.PathAndQuery}");
                    response.StatusCode = (int)answer.StatusCode;
                    response.ContentType = answer.Content.Headers.ContentType?.ToString();
                    await answer.Content.CopyToAsync(response.OutputStream);
                }
                else
                {
                    var file = Path.Combine(files.Value, Uri.UnescapeDataString(url.AbsolutePath[files.Key.Length..]));
                    if (File.Exists(file)) await response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                    else response.StatusCode = 404;
                }
            }
            catch (HttpRequestException) { response.StatusCode = 502; }
            response.Close();
        }
    }
}
