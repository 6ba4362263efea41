// Stand-in for CycleGUI, a GUI framework and renderer that no registry serves (see README).
// No window and no web page: panels live in memory and a frame runs when a user (a test) looks.
using System.Drawing;
using System.Text;

namespace CycleGUI
{
    /// <summary>Draws one frame of a panel: each widget adds what it shows to the screen and returns what the user gave it.</summary>
    public class PanelBuilder
    {
        public delegate void CycleGUIHandler(PanelBuilder pb);

        public Panel Panel { get; }
        internal readonly StringBuilder screen = new();

        internal PanelBuilder(Panel panel) => Panel = panel;

        internal object Take(string label) => Panel.inputs.TryRemove(label, out var value) ? value : null;
        void Show(string text) => screen.AppendLine(text);
        static int Index(object value) => value is int i ? i : -1;

        public void Label(string text) => Show(text);
        public void Separator() => Show("---");
        public void SeparatorText(string text) => Show($"--- {text} ---");
        public void SameLine(int spacing) { }
        public void CollapsingHeaderStart(string text) => Show($"[{text}]");
        public void CollapsingHeaderEnd() { }
        public void DisplayFileLink(string path, string text) => Show($"{text} <{path}>");
        public bool Closing() => Panel.closing;

        public bool Button(string text)
        {
            Show($"[{text}]");
            return Take(text) != null;
        }

        public bool ButtonGroup(string prompt, string[] buttons, out int id)
        {
            Show($"{prompt}: [{string.Join("] [", buttons)}]");
            return (id = Index(Take(prompt))) >= 0;
        }

        public int ListBox(string prompt, string[] items, int height)
        {
            Show($"{prompt}: {string.Join(", ", items)}");
            return Index(Take(prompt));
        }

        public bool Toggle(string label, ref bool on) => CheckBox(label, ref on);

        public bool CheckBox(string label, ref bool on)
        {
            bool flip = Take(label) != null;
            if (flip) on = !on;
            Show($"{label}: {on}");
            return flip;
        }

        public (bool, string) ChatBox(string prompt, string[] appending, int height)
        {
            foreach (var line in appending ?? []) Show(line);
            return Take(prompt) is string text ? (true, text) : (false, null);
        }

        public (bool edited, string input) TextInput(string prompt, string defaultText, string hint)
        {
            var given = Take(prompt) as string;
            if (given != null) Panel.texts[prompt] = given;
            var text = Panel.texts.GetValueOrDefault(prompt, defaultText);
            Show($"{prompt}: {text}");
            return (given != null, text);
        }

        public bool DragFloat(string prompt, ref float value, float step, float min, float max, bool edited)
        {
            var given = Take(prompt);
            if (given != null) value = Math.Clamp(Convert.ToSingle(given), min, max);
            Show($"{prompt}: {value}");
            return given != null;
        }

        public bool MiniPlot(string label, float value) => Plot(label, value);
        public bool MiniPlot(string label, string value) => Plot(label, value);

        bool Plot(string label, object value)
        {
            Show($"{label}: {value}");
            return Take(label) != null;
        }

        public void Table(string prompt, string[] header, int rows, Action<Row, int> content, int height, bool search, string title = null)
        {
            Show($"{prompt}: {string.Join(" | ", header)}");
            for (int i = 0; i < rows; i++)
            {
                var row = new Row(this, $"{prompt}/{i}/", header);
                content(row, i);
                Show(string.Join(" | ", row.cells));
            }
        }

        /// <summary>A table row: its cells are named by the table, the row and the column's header.</summary>
        public class Row
        {
            readonly PanelBuilder pb;
            readonly string key;
            readonly string[] header;
            internal readonly List<string> cells = new();
            int column;

            internal Row(PanelBuilder pb, string key, string[] header) => (this.pb, this.key, this.header) = (pb, key, header);

            object Cell(string text)
            {
                var given = pb.Take(key + header[Math.Min(column++, header.Length - 1)]);
                cells.Add(text);
                return given;
            }

            public bool Label(string text, string hint = null) => Cell(text) != null;
            public int ButtonGroup(string[] buttons, string[] hints = null) => Index(Cell($"[{string.Join("] [", buttons)}]"));
            public void SetColor(Color color) => cells.Add($"({color.Name})");

            public void Checkbox(ref bool on)
            {
                if (Cell("") != null) on = !on;
                cells[^1] = on ? "[x]" : "[ ]";
            }
        }
    }
}
