// Stand-in for CycleGUI, a GUI framework and renderer that no registry serves (see README).
// No window and no web page: panels live in memory and a frame runs when a user (a test) looks.
using System.Collections.Concurrent;

namespace CycleGUI
{
    public static class GUI
    {
        public static Terminal localTerminal = new();
        public static Terminal defaultTerminal = localTerminal;
        static readonly Dictionary<object, Panel> keyed = new();

        public static Panel DeclarePanel(Terminal terminal = null) => new(terminal ?? defaultTerminal);

        /// <summary>Shows a panel: its first frame runs at once.</summary>
        public static Panel PromptPanel(PanelBuilder.CycleGUIHandler handler, Terminal terminal = null)
        {
            var panel = DeclarePanel(terminal);
            panel.Define(handler);
            return panel;
        }

        /// <summary>Returns when the panel exits.</summary>
        public static void PromptAndWaitPanel(PanelBuilder.CycleGUIHandler handler, Terminal terminal = null) =>
            PromptPanel(handler, terminal).exited.Wait();

        /// <summary>One panel per key: prompts it, or brings it to the front while it is shown.</summary>
        public static void PromptOrBringToFront(PanelBuilder.CycleGUIHandler handler, Terminal terminal, object key)
        {
            lock (keyed)
            {
                if (keyed.TryGetValue(key, out var panel) && !panel.exited.IsSet) panel.BringToFront();
                else keyed[key] = PromptPanel(handler, terminal);
            }
        }
    }

    public class Panel
    {
        public enum Docking { DockNone, DockRight }

        public Terminal Terminal { get; private set; }
        public string Title = "";
        internal readonly ManualResetEventSlim exited = new();
        internal readonly ConcurrentDictionary<string, object> inputs = new();
        internal readonly Dictionary<string, string> texts = new();
        internal bool closing;
        readonly List<Action> quitActions = new();
        PanelBuilder.CycleGUIHandler handler;

        internal Panel(Terminal terminal) => (Terminal = terminal).Add(this);

        public Panel ShowTitle(string title)
        {
            Title = title;
            return this;
        }

        // Layout settings: kept for the caller's chain, with no layout.
        public Panel SetDefaultDocking(Docking docking, bool split = false) => this;
        public Panel TopMost() => this;
        public Panel InitSize(int width, int height = 0) => this;
        public Panel InitPos(bool relative, int x, int y, float pivotX, float pivotY, float anchorX, float anchorY) => this;
        public Panel InitPosRelative(Panel other, int x, int y, float pivotX, float pivotY, float anchorX, float anchorY) => this;
        public Panel AutoSize() => this;
        public Panel Modal() => this;

        public void Define(PanelBuilder.CycleGUIHandler handler)
        {
            this.handler = handler;
            Look();
        }

        /// <summary>Asks for another frame; the frame runs when the panel is looked at.</summary>
        public void Repaint(bool now = false) { }
        public void BringToFront() => SwitchTerminal(Terminal);
        public void IfTerminalQuit(Action action) => quitActions.Add(action);
        internal void TerminalQuit() => quitActions.ForEach(a => a());

        public void SwitchTerminal(Terminal terminal)
        {
            Terminal.Remove(this);
            (Terminal = terminal).Add(this);
        }

        public void Exit()
        {
            Terminal.Remove(this);
            exited.Set();
        }

        // What a user does; only tests call these.

        /// <summary>
        /// Gives the widget of that label (a table cell: "table/row/column") a value that the next
        /// frame drawing it returns: true for a click, an index, a text or a number.
        /// </summary>
        public void Act(string label, object value = null) => inputs[label] = value ?? true;

        /// <summary>Runs a frame and returns what it shows: the title, then a line a widget.</summary>
        public string Look()
        {
            lock (this)
            {
                var pb = new PanelBuilder(this);
                handler?.Invoke(pb);
                closing = false;
                return Title + "\n" + pb.screen;
            }
        }

        public string Close()
        {
            closing = true;
            return Look();
        }
    }

    public class Terminal
    {
        internal static Func<Terminal, PanelBuilder.CycleGUIHandler> remotePanel;
        readonly List<Panel> panels = new();

        /// <summary>The panel that each remote terminal shows when it connects.</summary>
        public static void RegisterRemotePanel(Func<Terminal, PanelBuilder.CycleGUIHandler> factory) => remotePanel = factory;

        internal void Add(Panel panel) { lock (panels) panels.Add(panel); }
        internal void Remove(Panel panel) { lock (panels) panels.Remove(panel); }

        /// <summary>The panels shown on this terminal, the front one last.</summary>
        public Panel[] Panels { get { lock (panels) return panels.ToArray(); } }

        /// <summary>The terminal quits: its panels' IfTerminalQuit actions run.</summary>
        public void Quit()
        {
            if (GUI.defaultTerminal == this) GUI.defaultTerminal = GUI.localTerminal;
            foreach (var panel in Panels) panel.TerminalQuit();
        }
    }
}
