using System.Diagnostics;
using CycleGUI;
using FundamentalLib;
using Medulla.Core;

// The tests share the script engine's registry and the UI, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Medulla.Tests
{
    /// <summary>One program for all the tests, started as Main starts it, in a folder of its own.</summary>
    static class Host
    {
        public static readonly string Plugin = Path.Combine(AppContext.BaseDirectory, "ExamplePlugin.dll");
        public static readonly HttpClient Http = new();

        static Host()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("medulla-tests").FullName);
            MedullaScriptEngine.Objects["medulla"] = new MedullaIO { Name = "medulla" };
            Run("medulla SetWebApiPort 8307");
            PicoHttpServer.Start(MedullaIO.InternalApiPort);
        }

        public static object Run(string command) => MedullaScriptEngine.ExecuteCommand(command);

        public static string Output(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public static bool Until(Func<bool> done)
        {
            for (var end = DateTime.Now.AddSeconds(10); !done(); Thread.Sleep(20))
                if (DateTime.Now > end) return false;
            return true;
        }

        /// <summary>The front panel of that title.</summary>
        public static Panel Find(string title, Terminal terminal = null)
        {
            Panel panel = null;
            Assert.True(Until(() => (panel = (terminal ?? GUI.localTerminal).Panels.LastOrDefault(p => p.Title == title)) != null), title);
            return panel;
        }

        static readonly Lazy<Panel> localGUI = new(() =>
        {
            Run("medulla DisplayLocalGUI");
            return MedullaUI.MainPanel;
        });

        /// <summary>The main panel, with the local GUI shown once.</summary>
        public static Panel Main => localGUI.Value;

        /// <summary>Runs the program as a user does, in a new folder holding startup.iocmd.</summary>
        public static Process Start(string startup)
        {
            var dir = Directory.CreateTempSubdirectory("medulla-start").FullName;
            File.WriteAllText(Path.Combine(dir, "startup.iocmd"), startup);
            return Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Medulla.dll")])
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        }
    }
}
