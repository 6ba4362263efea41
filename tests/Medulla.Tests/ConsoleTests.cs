/*
 * Tests that the console show and hide commands reach the console window. One test runs them
 * through a started medulla process and reads its standard error. The other goes through the tray
 * that UseMinimalUI shows, clicking its menu items. For the tray's double click, a fake xdg-open
 * is put first on PATH; it writes the URL it is given to a file.
 */
using CycleGUI.PlatformSpecific.Windows;
using static Medulla.Tests.Host;

namespace Medulla.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public async Task HideConsoleAndShowConsoleReachTheConsoleWindow()
        {
            using var medulla = Start("medulla SetWebApiPort 8507\n");
            var error = medulla.StandardError.ReadToEndAsync();
            medulla.StandardInput.Write("medulla HideConsole\nmedulla ShowConsole\n");
            // Closing standard input ends the command loop, so the read of standard error can
            // finish once the process exits, holding both lines.
            medulla.StandardInput.Close();
            Assert.Equal("[console] ShowWindow: hide\n[console] ShowWindow: show\n", await error);
        }

        [Fact]
        public void MinimalUIShowsATrayThatReachesTheConsoleAndOpensTheWebUI()
        {
            Run("medulla UseMinimalUI");
            WindowsTray tray = null;
            Assert.True(Until(() => (tray = WindowsTray.Shown.SingleOrDefault()) != null));
            Assert.NotEmpty(tray.Icon);
            Assert.Equal(["Exit", "Show Console", "Hide Console"], tray.Menu.Keys);
            tray.Click("Show Console");
            tray.Click("Hide Console");

            var browser = Directory.CreateTempSubdirectory().FullName;
            // The script saves its first argument, the URL to open, in the file opened; echo adds
            // the trailing newline that the assertion below expects.
            File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {browser}/opened\n");
            File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // Prepended so this script is found before any other xdg-open on PATH.
            Environment.SetEnvironmentVariable("PATH", browser + ":" + Environment.GetEnvironmentVariable("PATH"));
            tray.DoubleClick();
            var opened = Path.Combine(browser, "opened");
            Assert.True(Until(() => File.Exists(opened) && File.ReadAllText(opened) == $"http://127.0.0.1:{MedullaIO.WPort}/\n"));
            tray.Discard();
        }
    }
}
