using CycleGUI;
using CycleGUI.Terminals;
using FundamentalLib;
using Medulla.Types;
using static Medulla.Core.MedullaScriptEngine;
using static Medulla.Tests.Host;

namespace Medulla.Tests
{
    public class Gadget : IOObject
    {
        [IOObjectMonitor(desc = "Speed in rpm")] public int speed = 3;
        [IOObjectMonitor, IOObjectWatch(watchVal = 0)] public int alarm = 1;
        [IOObjectMonitor] public List<int> samples = [1, 2, 3, 4, 5, 6];
        public string Mode { get; set; } = "idle";
        public bool closed;
        [IOObjectUtility] public void Reset() => speed = 0;
        [IOObjectUtility] public void Boom() => throw new InvalidOperationException("boom");
        public override void CloseUI() => closed = true;
    }

    public class GuiTests
    {
        /// <summary>Chooses the object in the main panel's list and gives its details panel.</summary>
        static Panel Details(string name)
        {
            Main.Act("IOObjects", Array.IndexOf(Objects.Keys.ToArray(), name));
            Main.Look();
            return Find(name + " - Details");
        }

        /// <summary>Does what blocks until the user answers in the panel of that title.</summary>
        static void Answer(Action blocking, string title, params (string label, object value)[] answer)
        {
            var waiting = Task.Run(blocking);
            var panel = Find(title);
            foreach (var (label, value) in answer) panel.Act(label, value);
            panel.Look();
            Assert.True(waiting.Wait(10000));
        }

        [Fact]
        public void DisplayLocalGUISetsUpTheLocalTerminalAndShowsTheMainPanel()
        {
            File.Delete("medullaconsole.json");
            Run("medulla DisplayLocalGUI");
            Assert.Contains("\"HideConsoleOnStart\": false", File.ReadAllText("medullaconsole.json"));
            Assert.EndsWith("CI=" + MedullaIO.CompileInfo, LocalTerminal.Title);
            Assert.NotEmpty(LocalTerminal.Icon);
            Assert.Equal(["Exit", "Show Console", "Hide Console"], LocalTerminal.Menu.Keys);
            LocalTerminal.Menu["Hide Console"]();
            Assert.StartsWith("Medulla Shim\nIOObjects: medulla", MedullaUI.MainPanel.Look());
            Assert.Contains(MedullaUI.MainPanel, GUI.localTerminal.Panels);
        }

        [Fact]
        public void AnObjectsDetailsRunItsActionsAndShowWatchForceAndSetItsMembers()
        {
            var gadget = new Gadget();
            Objects["gadget"] = gadget;
            var details = Details("gadget");
            var screen = details.Look();
            Assert.Contains("gadget IOObjectMonitor: Field Name | Value | Actions\nspeed | 3 | ", screen);
            Assert.Contains("alarm | 1 | (Red) | ", screen);
            Assert.Contains("samples | 1,2,3,4,5... | [\uf0ce]", screen);
            Assert.Contains("Properties(InitParams): Property Name | Value\nMode | \"idle\"", screen);
            details.Act("Display As Description");
            Assert.Contains("Speed in rpm | 3", details.Look());
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(Details("medulla").Look(), "log_writer"));

            details.Act("Actions", 1);
            details.Look();
            Assert.Contains("ex=System.Reflection.TargetInvocationException", Find("Alert").Look());
            details.Act("Actions", 0);
            details.Look();
            Assert.Equal(0, gadget.speed);

            details.Act("gadget IOObjectMonitor/2/Actions", 0);
            details.Look();
            Assert.Contains("ID | value\n0 | 1\n1 | 2\n2 | 3\n3 | 4\n4 | 5\n5 | 6", Find("Values of gadget.samples").Look());

            details.Act("gadget IOObjectMonitor/0/Actions", 0);
            details.Look();
            Main.Act("Toolbox", 1);
            Main.Look();
            var monitor = Find("Monitor");
            Assert.Contains("Monitoring 1 variables\ngadget.speed \uf070: 0", monitor.Look());
            monitor.Act("Pause All");
            monitor.Look();
            Assert.Contains("[Resume All]", monitor.Look());
            monitor.Act("Resume All");
            monitor.Look();
            Assert.Contains("[Pause All]", monitor.Look());

            details.Act("gadget IOObjectMonitor/0/Actions", 1);
            Answer(() => details.Look(), "Input Required", ("Value", "42"), ("OK", true));
            gadget.speed = 99;
            Assert.True(Until(() => gadget.speed == 42));
            Assert.Contains("42(*42)", details.Look());
            details.Act("gadget IOObjectMonitor/0/Actions", 1);
            Answer(() => details.Look(), "Input Required", ("Value", ""), ("OK", true));
            gadget.speed = 7;
            Thread.Sleep(300);
            Assert.Contains("Speed in rpm | 7 |", details.Look());

            var mode = Array.IndexOf(typeof(Gadget).GetProperties().Select(p => p.Name).ToArray(), "Mode");
            details.Act($"Properties(InitParams)/{mode}/Value");
            Answer(() => details.Look(), "Input Required", ("Value", "busy"), ("OK", true));
            Assert.Equal("busy", gadget.Mode);

            details.Close();
            Assert.True(gadget.closed);
            Assert.DoesNotContain(details, GUI.localTerminal.Panels);
        }
    }
}
