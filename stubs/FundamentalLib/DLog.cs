// Stand-in for FundamentalLib, an outside library that no registry serves (see README).
using System.Diagnostics;

namespace FundamentalLib
{
    /// <summary>
    /// The program's log: items are kept in memory and raised to listeners, and written to the
    /// console while LogToConsole is true and to a file under ./dlog after StartLocalWriter.
    /// </summary>
    public static class DLog
    {
        public class LogItem
        {
            public DateTime time;
            public string type, process, content;
        }

        public static bool LogToConsole = false;
        public static event Action<LogItem> MessagePosted;
        static readonly List<LogItem> items = new();
        static readonly string process = Process.GetCurrentProcess().ProcessName;
        static StreamWriter writer;

        public static void Log(string text) => Log(text, "text");

        internal static void Log(string content, string type)
        {
            var item = new LogItem { time = DateTime.Now, type = type, process = process, content = content };
            lock (items)
            {
                items.Add(item);
                if (LogToConsole) Console.WriteLine($"{item.time:HH:mm:ss.fff} {content}");
                writer?.WriteLine($"{item.time:yyyy-MM-dd HH:mm:ss.fff} [{type}] {content}");
            }
            MessagePosted?.Invoke(item);
        }

        public static void StartLocalWriter()
        {
            lock (items)
            {
                if (writer != null) return;
                Directory.CreateDirectory("dlog");
                writer = new StreamWriter(Path.Combine("dlog", $"dlog_{DateTime.Now:yyyyMMdd_HHmmss}.log"), true) { AutoFlush = true };
            }
        }

        /// <summary>
        /// Up to max items from index start, or the newest max items when start is negative or
        /// latest is true; also gives the index to read on from.
        /// </summary>
        public static (List<LogItem>, int) ExtractItems(int start, bool latest, int max)
        {
            lock (items)
            {
                if (start < 0 || latest) start = Math.Max(0, items.Count - max);
                return (items.Skip(start).Take(max).ToList(), Math.Min(items.Count, start + max));
            }
        }
    }
}
