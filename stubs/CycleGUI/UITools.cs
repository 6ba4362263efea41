// Stand-in for CycleGUI, a GUI framework and renderer that no registry serves (see README).
// No window and no web page: panels live in memory and a frame runs when a user (a test) looks.
namespace CycleGUI
{
    public static class UITools
    {
        public static void Alert(string content, string title = "Alert") => Show(title, content);
        public static void RichText(string title, string content) => Show(title, content);

        static void Show(string title, string content) => GUI.PromptPanel(pb =>
        {
            pb.Panel.ShowTitle(title);
            pb.Label(content);
            if (pb.Button("OK") || pb.Closing()) pb.Panel.Exit();
        });

        /// <summary>Waits for the user's answer: true with the text on OK, false on Cancel.</summary>
        public static bool Input(string prompt, string defaultText, out string value, string hint, string title) =>
            Ask(title, prompt, defaultText, out value);

        public static bool FileBrowser(string title, out string path, string initial, bool selectDir) =>
            Ask(title, title, initial, out path);

        static bool Ask(string title, string prompt, string defaultText, out string value)
        {
            string answer = null;
            GUI.PromptAndWaitPanel(pb =>
            {
                pb.Panel.ShowTitle(title);
                pb.Label(prompt);
                var text = pb.TextInput("Value", defaultText, "").input;
                bool ok = pb.Button("OK"), cancel = pb.Button("Cancel");
                if (ok) answer = text;
                if (ok || cancel || pb.Closing()) pb.Panel.Exit();
            });
            value = answer;
            return answer != null;
        }
    }
}
