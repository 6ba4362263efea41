/*
 * Ping increments count, posts the new count's four bytes from BitConverter to the DObject named
 * example, and puts "ping N" under the example tag; Page returns count and Rate as a UTF-8 HTML
 * page.
 */
using System.Text;
using FundamentalLib;
using Medulla.Types;

namespace ExamplePlugin
{
    // A plug-in's entry: `lib = medulla load ExamplePlugin.dll` registers it as lib.
    public class MainIOObject : IOObject
    {
        [IOObjectMonitor(desc = "Times Ping ran")]
        public int count = 0;

        public int Rate { get; set; } = 10;

        readonly DObject data = new("example");

        [IOObjectUtility]
        public void Ping()
        {
            count++;
            data.Post(BitConverter.GetBytes(count));
            Hedingben.Put("example", $"ping {count}");
        }

        [IOObjectWebUtility]
        public byte[] Page() => Encoding.UTF8.GetBytes($"<html><body>count={count}, rate={Rate}</body></html>");
    }
}
