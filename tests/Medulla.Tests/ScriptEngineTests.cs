/*
 * Tests for the script engine's command parsing. They cover comments and blank lines, plugin
 * loading, assignments that register results and serve their web methods, reading and setting
 * members, converting call arguments, and a child process that runs startup.iocmd before its
 * standard input. Maker and Args are small IOObjects whose methods record what the engine passed
 * them.
 */
using System.Text;
using Medulla.Types;
using static Medulla.Core.MedullaScriptEngine;
using static Medulla.Tests.Host;

namespace Medulla.Tests
{
    public class Maker : IOObject
    {
        public int made;
        /// <summary>
        /// Returns a new object, so an assignment such as "x = maker Make 3" registers the result
        /// under x.
        /// </summary>
        public Maker Make(int n) => new() { made = n };
        /// <summary>
        /// Served over HTTP with content type text/html, as the assignment test checks.
        /// </summary>
        [IOObjectWebUtility] public byte[] Page() => Encoding.UTF8.GetBytes($"<p>{made}</p>");
        /// <summary>
        /// The API form is served as JSON; State of a Maker made with 3 yields {"made":3}.
        /// </summary>
        [IOObjectWebUtility(type = IOObjectWebUtility.WebType.API)] public object State() => new { made };
    }

    public class Args : IOObject
    {
        public object[] got;
        /// <summary>
        /// Each parameter type is filled from one token; hex tokens such as 0x10 and 0xFF become 16
        /// and 255.
        /// </summary>
        public void Ints(short a, ushort b, int c, uint d, long e, ulong f) => got = [a, b, c, d, e, f];
        public void Mixed(bool a, float b, double c, string d, byte[] e, string f, object[] rest) => got = [a, b, c, d, e, f];
        /// <summary>
        /// The first token resolves to a registered object. The same name later in the line stays a
        /// plain string in rest.
        /// </summary>
        public void Rest(IOObject o, object[] rest) => got = [o, rest];
        public void Pair(byte[] a, int b, object[] rest) => got = [a, b];
    }

    public class ScriptEngineTests
    {
        [Fact]
        public void CommentsAndBlankLinesGiveNullAndACommandNeedsASeparator()
        {
            Assert.Null(Run("  // a note"));
            Assert.Null(Run("   "));
            // A command made of a single word has no separator and is rejected.
            Assert.Equal("Invalid first token", Assert.Throws<Exception>(() => Run("medulla")).Message);
        }

        [Fact]
        public void LoadRegistersThePluginsMainIOObject()
        {
            var lib = Run($"lib = medulla load {Plugin}");
            Assert.Equal("ExamplePlugin.MainIOObject", lib.GetType().FullName);
            Assert.Same(lib, Objects["lib"]);
            Assert.Equal("lib", ((IOObject)lib).Name);
        }

        [Fact]
        public void LoadSaysWhyNothingLoadedAndTheAssignmentWarns()
        {
            Objects.Remove("none");
            // A missing file is reported on the console, and an assembly without a MainIOObject is
            // reported too. In both cases the result is null, the name stays unregistered and DLog
            // gets a "none is null" warning.
            Assert.Contains("Load missing.dll failed", Output(() => Assert.Null(Run("none = medulla load missing.dll"))));
            var library = typeof(FundamentalLib.DLog).Assembly.Location;
            Assert.Contains(library + " didn't load MainIOObject", Output(() => Assert.Null(Run($"none = medulla load {library}"))));
            Assert.False(Objects.ContainsKey("none"));
            Assert.Contains(FundamentalLib.DLog.ExtractItems(-1, true, 3).Item1, i => i.content == "[Medulla] warning: none is null");
        }

        [Fact]
        public async Task AnAssignmentRegistersTheResultAndServesItsWebMethods()
        {
            Objects["maker"] = new Maker();
            var x = (Maker)Run("x = maker Make 3");
            Assert.Same(x, Objects["x"]);
            Assert.Equal("x", x.Name);
            // The assigned object's web utilities are reachable on the internal API port by its
            // registry name.
            var page = await Http.GetAsync($"http://127.0.0.1:{MedullaIO.InternalApiPort}/x/Page");
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            Assert.Equal("<p>3</p>", await page.Content.ReadAsStringAsync());
            Assert.Equal("{\"made\":3}", await Http.GetStringAsync($"http://127.0.0.1:{MedullaIO.InternalApiPort}/x/State"));
        }

        [Fact]
        public void MembersAreReadAndSetThroughTheirTypesConverter()
        {
            Run($"lib = medulla load {Plugin}");
            Assert.Equal(0, Run("lib.count"));
            Assert.Equal(10, Run("lib.Rate"));
            // Setting a member returns the new value; the object and member lookups fail with the
            // messages checked below.
            Assert.Equal(5, Run("lib.count=5"));
            Run("lib.Rate = 7");
            Assert.Equal((5, 7), ((int)Run("lib.count"), (int)Run("lib.Rate")));
            Assert.Equal("Object nobody not found", Assert.Throws<Exception>(() => Run("nobody.count")).Message);
            Assert.Equal("Field/Property lib.nothing not found", Assert.Throws<Exception>(() => Run("lib.nothing")).Message);
        }

        [Fact]
        public void CallsConvertTheirArguments()
        {
            var args = new Args();
            Objects["args"] = args;
            Objects["maker"] = new Maker();
            Run("args Ints 1 0x10 -3 0xFF 40 0x1F");
            Assert.Equal([(short)1, (ushort)16, -3, 255u, 40L, 31UL], args.got);
            // The hex tokens 0x01 and 0x1FF end up as the byte array {1, 255} in e, and the quoted
            // "a  b" keeps its two spaces in f.
            Run("args Mixed true 1.5 2.25 \"ab\" 0x01 0x1FF \"a  b\"");
            Assert.Equal([true, 1.5f, 2.25, "ab", new byte[] { 1, 255 }, "a  b"], args.got);
            Run("args Rest maker 1 two");
            Assert.Equal([Objects["maker"], new[] { "1", "two" }], args.got);
            Run("args Rest maker maker two");
            Assert.Equal([Objects["maker"], new[] { "maker", "two" }], args.got);
            Assert.Equal("Method args.Nope not found", Assert.Throws<Exception>(() => Run("args Nope 1")).Message);
            // Two hex tokens given to Pair fail with an error whose message contains this text.
            Assert.Contains("参数不足", Assert.Throws<Exception>(() => Run("args Pair 0x01 0x02")).Message);
        }

        [Fact]
        public async Task TheStartRunsTheStartupScriptThenStandardInput()
        {
            // The child loads the plugin from its startup script, then reads "lib Ping" from
            // standard input; the test polls the child's Page until it answers.
            using var medulla = Start($"lib = medulla load {Plugin}\nmedulla SetWebApiPort 8407\n");
            var output = medulla.StandardOutput.ReadToEndAsync();
            medulla.StandardInput.WriteLine("lib Ping");
            string page = null;
            Assert.True(Until(() => (page = Http.GetStringAsync("http://127.0.0.1:18407/lib/Page").ContinueWith(t => t.IsFaulted ? null : t.Result).Result) != null));
            Assert.StartsWith("<html>", page);
            medulla.StandardInput.Write("lib.Methods\nbad\nlib.count\n");
            medulla.StandardInput.Close();
            // Closing standard input ends the child. Its output lists the two methods, prints the
            // error for "bad", and shows count as 1 after the single ping.
            Assert.EndsWith("Array [2]:\n[0]: Ping\n[1]: Page\n\n > error:Invalid first token\n1\n", await output);
            Assert.True(medulla.WaitForExit(10000));
        }
    }
}
