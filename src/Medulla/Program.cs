using FundamentalLib;
using Medulla.Core;

namespace Medulla
{
    public static class Program
    {
        // Registers MedullaIO as `medulla`, runs ./startup.iocmd, starts the internal web API and
        // then runs each line of standard input as a command, printing what the Terminal panel shows.
        public static void Main()
        {
            MedullaScriptEngine.Objects["medulla"] = new MedullaIO { Name = "medulla" };
            if (File.Exists("startup.iocmd"))
            {
                foreach (var line in File.ReadAllLines("startup.iocmd"))
                    Console.WriteLine(MedullaUI.RunCommand(line));
            }
            PicoHttpServer.Start(MedullaIO.InternalApiPort);
            string? cmd;
            while ((cmd = Console.ReadLine()) != null)
                Console.WriteLine(MedullaUI.RunCommand(cmd));
        }
    }
}
