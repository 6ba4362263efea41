// Stand-in for CycleGUI, a GUI framework and renderer that no registry serves (see README).
namespace CycleGUI.PlatformSpecific.Windows
{
    /// <summary>A notification-area icon with a menu; a user (a test) clicks it.</summary>
    public class WindowsTray
    {
        static readonly List<WindowsTray> shown = new();
        readonly ManualResetEventSlim discarded = new();
        public byte[] Icon;
        public string Tip;
        public readonly Dictionary<string, Action> Menu = new();
        public event Action OnDblClick;

        /// <summary>The trays whose message loop runs.</summary>
        public static WindowsTray[] Shown { get { lock (shown) return shown.ToArray(); } }

        public void SetIcon(byte[] icon, string tip) => (Icon, Tip) = (icon, tip);
        public void AddMenuItem(string name, Action action) => Menu[name] = action;

        /// <summary>Blocks until Discard.</summary>
        public void MessageLoop()
        {
            lock (shown) shown.Add(this);
            discarded.Wait();
        }

        public void Discard()
        {
            lock (shown) shown.Remove(this);
            discarded.Set();
        }

        public void Click(string item) => Menu[item]();
        public void DoubleClick() => OnDblClick?.Invoke();
    }
}
