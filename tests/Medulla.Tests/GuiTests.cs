/*
 * Tests that drive the Medulla GUI through its panels. Each test performs actions with Act, then
 * reads the rendered screen with Look, and waits for newly opened panels with Find. Gadget gives
 * the details panel monitored fields, a watched field, a list, a property and two utility actions.
 * The tests cover the main panel, object details, the monitor, remote web terminals, the toolbox
 * panels and the DObject recorder. They share one program and its Objects registry, so indexes
 * into lists are worked out at run time rather than fixed.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using CycleGUI;
using CycleGUI.Terminals;
using FundamentalLib;
using Medulla.Types;
using static Medulla.Core.MedullaScriptEngine;
using static Medulla.Tests.Host;

namespace Medulla.Tests
{
    /// <summary>
    /// Test object whose members fill each section of the details panel; the tests check what each
    /// member shows and what each action does.
    /// </summary>
    public class Gadget : IOObject
    {
        [IOObjectMonitor(desc = "Speed in rpm")] public int speed = 3;
        /// <summary>
        /// With alarm at 1 and a watch value of 0, the details screen is expected to show "(Red)"
        /// beside alarm.
        /// </summary>
        [IOObjectMonitor, IOObjectWatch(watchVal = 0)] public int alarm = 1;
        /// <summary>
        /// Six items are used so the list is cut short on screen as "1,2,3,4,5...", while the list
        /// panel still shows all six.
        /// </summary>
        [IOObjectMonitor] public List<int> samples = [1, 2, 3, 4, 5, 6];
        public string Mode { get; set; } = "idle";
        public bool closed;
        [IOObjectUtility] public void Reset() => speed = 0;
        /// <summary>
        /// Always throws, so the test can check that a failing utility action raises an Alert
        /// naming the exception.
        /// </summary>
        [IOObjectUtility] public void Boom() => throw new InvalidOperationException("boom");
        /// <summary>
        /// Records the close so the test can tell whether closing the details panel reached the
        /// object.
        /// </summary>
        public override void CloseUI() => closed = true;
    }

    public class GuiTests
    {
        /// <summary>Chooses the object in the main panel's list and gives its details panel.</summary>
        static Panel Details(string name)
        {
            // The list index is the name's position in Objects.Keys, so this relies on the main
            // panel listing objects in the registry's key order.
            Main.Act("IOObjects", Array.IndexOf(Objects.Keys.ToArray(), name));
            Main.Look();
            return Find(name + " - Details");
        }

        /// <summary>Does what blocks until the user answers in the panel of that title.</summary>
        static void Answer(Action blocking, string title, Action<Panel> answer)
        {
            // Runs the blocking call on the thread pool, so this thread stays free to find and
            // answer the prompt panel; the call must finish within 10 seconds after the answer.
            var waiting = Task.Run(blocking);
            answer(Find(title));
            Assert.True(waiting.Wait(10000));
        }

        /// <summary>
        /// Builds an answer that fills the prompt's Value field and presses OK; the trailing Look
        /// lets the prompt handle the press.
        /// </summary>
        static Action<Panel> Typed(string text) => panel =>
        {
            panel.Act("Value", text);
            panel.Act("OK");
            panel.Look();
        };

        [Fact]
        public void DisplayLocalGUISetsUpTheLocalTerminalAndShowsTheMainPanel()
        {
            // Deleting the settings file first makes DisplayLocalGUI write a fresh one, whose
            // default HideConsoleOnStart is false.
            File.Delete("medullaconsole.json");
            Run("medulla DisplayLocalGUI");
            Assert.Contains("\"HideConsoleOnStart\": false", File.ReadAllText("medullaconsole.json"));
            Assert.EndsWith("CI=" + MedullaIO.CompileInfo, LocalTerminal.Title);
            Assert.NotEmpty(LocalTerminal.Icon);
            Assert.Equal(["Exit", "Show Console", "Hide Console"], LocalTerminal.Menu.Keys);
            // Invokes the tray menu action directly, since no real menu is clicked in the test.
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
            // The medulla object's details must list log_writer exactly once.
            Assert.Single(Regex.Matches(Details("medulla").Look(), "log_writer"));

            // The Actions list follows the declaration order of the utility methods: 1 is Boom, 0
            // is Reset.
            details.Act("Actions", 1);
            details.Look();
            Assert.Contains("InvalidOperationException: boom", Find("Alert").Close());
            details.Act("Actions", 0);
            details.Look();
            Assert.Equal(0, gadget.speed);

            // Row 2 of the monitor table is samples; its first action opens a panel that lists
            // every value with its index.
            details.Act("gadget IOObjectMonitor/2/Actions", 0);
            details.Look();
            Assert.Contains("ID | value\n0 | 1\n1 | 2\n2 | 3\n3 | 4\n4 | 5\n5 | 6", Find("Values of gadget.samples").Look());

            // Row 0 is speed, and its first action adds it to the Monitor panel, which then shows
            // 0 because Reset ran earlier.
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

            // Action 1 on speed asks for a value. Typing 42 forces it, so when the test writes 99
            // the field is driven back to 42 and shown as "42(*42)".
            details.Act("gadget IOObjectMonitor/0/Actions", 1);
            Answer(() => details.Look(), "Input Required", Typed("42"));
            gadget.speed = 99;
            Assert.True(Until(() => gadget.speed == 42));
            Assert.Contains("42(*42)", details.Look());
            details.Act("gadget IOObjectMonitor/0/Actions", 1);
            // An empty answer releases the force, so 7 written by the test still stands after 300
            // ms. The row shows "Speed in rpm" because description mode is still on.
            Answer(() => details.Look(), "Input Required", Typed(""));
            gadget.speed = 7;
            Thread.Sleep(300);
            Assert.Contains("Speed in rpm | 7 |", details.Look());

            // Finds the Mode row's index from reflection order over all public properties,
            // including inherited ones, which the properties table is assumed to follow.
            var mode = Array.IndexOf(typeof(Gadget).GetProperties().Select(p => p.Name).ToArray(), "Mode");
            details.Act($"Properties(InitParams)/{mode}/Value");
            Answer(() => details.Look(), "Input Required", Typed("busy"));
            Assert.Equal("busy", gadget.Mode);

            details.Close();
            Assert.True(gadget.closed);
            Assert.DoesNotContain(details, GUI.localTerminal.Panels);
        }

        [Fact]
        public async Task TheRemoteGUIServesFilesAndTheAPIAndTakesThePanelsWhileConnected()
        {
            // Files under htdocs are served at /files/, and an object made by an assignment serves
            // its web utility Page at /web/Page on WPort.
            Run("medulla StartRemoteGUI");
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "htdocs"));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "htdocs", "hello.txt"), "hello");
            Assert.Equal("hello", await Http.GetStringAsync($"http://127.0.0.1:{MedullaIO.WPort}/files/hello.txt"));
            Objects["maker"] = new Maker();
            Run("web = maker Make 5");
            Assert.Equal("<p>5</p>", await Http.GetStringAsync($"http://127.0.0.1:{MedullaIO.WPort}/web/Page"));

            var details = Details("web");
            Main.Act("Toolbox", 2);
            Main.Look();
            var terminal = Find("Terminal");
            // A remote web terminal connects, and pressing START on its welcome panel moves the
            // main, details and terminal panels to it. Quitting empties it and brings those panels
            // back to the local terminal.
            var remote = WebTerminal.Connect();
            var welcome = Find("Medulla WebUI", remote);
            Assert.Contains("Welcome to Medulla WebUI", welcome.Look());
            welcome.Act("START");
            welcome.Look();
            Assert.Superset(new HashSet<Panel> { Main, details, terminal }, remote.Panels.ToHashSet());
            remote.Quit();
            Assert.Empty(remote.Panels);
            Assert.Superset(new HashSet<Panel> { Main, details, terminal }, GUI.localTerminal.Panels.ToHashSet());
        }

        [Fact]
        public void TheToolboxShowsSettingsTerminalHedingbenAndTheLog()
        {
            Main.Act("Toolbox", 0);
            // The settings panel blocks until closed, so it is answered from this thread while
            // Main.Look waits on the pool.
            Answer(() => Main.Look(), "Medulla Settings", settings =>
            {
                settings.Act("Run on startup");
                settings.Look();
                Assert.Contains("Edit Startup Script <startup.iocmd>\nRun on startup: True", settings.Look());
                settings.Close();
            });

            Main.Act("Toolbox", 2);
            Main.Look();
            var terminal = Find("Terminal");
            // The terminal's console evaluates member expressions; an unknown object prints the
            // engine's "Object ... not found" error after a " > error:" prefix.
            terminal.Act("Console", "medulla.Methods");
            terminal.Look();
            Assert.Contains("medulla.Methods\nArray [", terminal.Look());
            terminal.Act("Console", "nobody.x");
            terminal.Look();
            Assert.Contains("nobody.x\n > error:Object nobody not found", terminal.Look());

            // One Ping on the loaded plugin appears in the Hedingben panel as a row tagged example
            // with content "ping 1".
            Run($"lib = medulla load {Plugin}");
            Run("lib Ping");
            Main.Act("Toolbox", 3);
            Main.Look();
            Assert.Matches(@"Text: Time \| Tag \| Content\n[0-9:.]+ \| example \| ping 1", Find("Hedingben").Look());

            // Toolbox entry 5 opens a viewer on DLog, where the line just logged must appear.
            DLog.Log("seen in the viewer");
            Main.Act("Toolbox", 5);
            Main.Look();
            Assert.Contains("| seen in the viewer", Find("DLog").Look());
        }

        /// <summary>The label of the button on the screen that starts so.</summary>
        static string Button(string screen, string start) => Regex.Match(screen, @"\[(" + Regex.Escape(start) + @"[^\]]*)\]").Groups[1].Value;

        /// <summary>
        /// Counts the non-empty lines of the archive's dobject/all/indices.log, one per recorded
        /// post; it throws if that entry is missing.
        /// </summary>
        static int Posts(string zip)
        {
            using var archive = ZipFile.OpenRead(zip);
            using var index = new StreamReader(archive.GetEntry("dobject/all/indices.log")!.Open());
            return index.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        }

        [Fact]
        public void TheDObjectPanelPeeksRecordsDumpsAndPlaysBack()
        {
            Run($"lib = medulla load {Plugin}");
            var example = DObject.dobjs["example"];
            // Row prefix for the example DObject, taken from its position among dobjs.Values so
            // the panel path stays valid whatever else is registered.
            var row = $"Medulla DObject List/{Array.IndexOf(DObject.dobjs.Values.ToArray(), example)}/";
            Main.Act("Toolbox", 4);
            Main.Look();
            var panel = Find("DObjects");
            // Dropping all recordings first makes the frame and item counts below start from zero.
            panel.Act("Drop all");
            Assert.Contains("example | [\uf06e] | [ ]", panel.Look());

            // With nothing posted, a peek times out after 1000 ms and raises an Alert.
            panel.Act(row + "Peek", 0);
            panel.Look();
            Assert.Contains("`example` didn't get anything in 1000ms", Find("Alert").Close());
            panel.Act(row + "Peek", 0);
            // The second peek waits on the pool while Ping is sent repeatedly until the peek
            // returns. The alert shows four bytes: any first byte, then three zero bytes.
            var peeking = Task.Run(panel.Look);
            Assert.True(Until(() => { Run("lib Ping"); return peeking.Wait(50); }));
            Assert.Matches("Get from example:\r\n\\[[0-9A-F]{2} 00 00 00\\]", Find("Alert").Close());

            // Three pings are sent, with Action switched to 1 and then back to 0 between them, and
            // exactly 2 items are recorded, so the ping sent while Action was 1 is not counted.
            panel.Act(row + "Record");
            panel.Look();
            Run("lib Ping");
            panel.Act("Action", 1);
            panel.Look();
            Run("lib Ping");
            panel.Act("Action", 0);
            panel.Look();
            Run("lib Ping");
            Assert.Contains("Recorded 2 items", panel.Look());
            // Dumping stops recording, clears the local dlog index and leaves one dump_*.zip. That
            // zip is extracted and loaded back as 2 frames at position -1.
            panel.Act("Dump and stop");
            Answer(() => panel.Look(), "Archive completed", done =>
            {
                Assert.Contains("Stat: 2 good, 0 bad.", done.Look());
                done.Act("OK");
                done.Look();
            });
            Assert.False(example.Recording);
            Assert.Empty(DObject.IndexLog("dlog"));
            ZipFile.ExtractToDirectory(Directory.GetFiles(".", "dump_*.zip").Single(), "dumped");
            panel.Act("Load From other dir");
            Answer(() => panel.Look(), "Select dlog folder", Typed("dumped"));
            Assert.Contains("--- Frames:-1/2 ---", panel.Look());

            // Records three pings directly through the Recording flag; posts then holds them in
            // order, and Data(i) is the payload of post i.
            example.Recording = true;
            for (int i = 0; i < 3; i++) Run("lib Ping");
            example.Recording = false;
            var posts = DObject.IndexLog("dlog");
            byte[] Data(int i) => posts[i].Repost(false).data;
            // An invalid pattern raises an Alert and keeps the 2 frames already loaded. "exam"
            // shows no frames, while "exam.*" loads all 3.
            panel.Act("Filter(RegEx)", "exam(");
            panel.Act("Load Local Recordings");
            panel.Look();
            Assert.Contains("Invalid filter", Find("Alert").Close());
            Assert.Contains("--- Frames:-1/2 ---", panel.Look());
            panel.Act("Filter(RegEx)", "exam");
            panel.Act("Load Local Recordings");
            Assert.DoesNotContain("Frames:", panel.Look());
            panel.Act("Filter(RegEx)", "exam.*");
            panel.Act("Load Local Recordings");
            panel.Look();
            var screen = panel.Look();
            Assert.Contains("--- Frames:-1/3 ---", screen);
            Assert.Contains("[\uf01e THIS \uf071]\n[\uf048 PREV \uf071]", screen);
            // At position -1 there is no current frame, so zipping is refused.
            panel.Act("Zip >= THIS");
            panel.Look();
            Assert.Contains("No valid recording position selected.", Find("Alert").Close());

            // The NEXT, PREV and THIS button labels carry more text after "example@", so Button
            // reads the full label off the screen. Stepping re-posts the chosen frame's data,
            // which Reader(0, 4) then reads back.
            panel.Act(Button(screen, "\uf051 NEXT:example@"));
            panel.Look();
            Assert.Equal(Data(0), example.Reader(0, 4)());
            panel.Act(Button(panel.Look(), "\uf051 NEXT:example@"));
            panel.Look();
            Assert.Equal(Data(1), example.Reader(0, 4)());
            panel.Act(Button(panel.Look(), "\uf048 PREV:example@"));
            panel.Look();
            Assert.Equal(Data(0), example.Reader(0, 4)());
            // An empty post overwrites the data, so the THIS button must restore frame 0.
            example.Post([]);
            panel.Act(Button(panel.Look(), "\uf01e THIS:example@"));
            panel.Look();
            Assert.Equal(Data(0), example.Reader(0, 4)());

            // At position 1 of 3 frames, ">= THIS" archives frames 1 and 2 under post 1's time,
            // and "<= THIS" archives frames 0 and 1 under post 0's time. A range of 1 archives
            // frames 0 to 2, which is 3 posts.
            panel.Act("Progress", 1);
            panel.Look();
            Assert.Contains("--- Frames:1/3 ---", panel.Look());
            string ArchiveOf(int i) => Path.Combine("dlog", $"archive_st{posts[i].time:yyyyMMdd_HHmmss}.zip");
            panel.Act("Zip >= THIS");
            panel.Look();
            Assert.Equal(2, Posts(ArchiveOf(1)));
            panel.Act("Zip <= THIS");
            panel.Look();
            Assert.Equal(2, Posts(ArchiveOf(0)));
            panel.Act("Frames range", 1);
            panel.Act("Zip [THIS-Rng, THIS+Rng]");
            panel.Look();
            Assert.Equal(3, Posts(ArchiveOf(0)));

            // Toggling manual playback shows Repeat as True. With only 3 frames, the 4 posts
            // waited for here need playback to repeat.
            panel.Act("Manual playback");
            panel.Look();
            Assert.Contains("Repeat: True", panel.Look());
            panel.Act("\uf04b Play");
            panel.Look();
            for (int i = 0; i < 4; i++) Assert.True(example.Wait(5000));
            // After pausing and toggling manual playback back, nothing is posted once a 200 ms
            // settle has passed.
            panel.Act("\uf04c Pause");
            panel.Act("Manual playback");
            panel.Look();
            Thread.Sleep(200);
            Assert.False(example.Wait(300));

            panel.Act("Drop all");
            panel.Look();
            Assert.Empty(DObject.IndexLog("dlog"));
            Assert.Contains("Recorded 0 items", panel.Look());
        }
    }
}
