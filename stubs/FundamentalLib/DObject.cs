// Stand-in for FundamentalLib, an outside library that no registry serves (see README).
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace FundamentalLib
{
    /// <summary>
    /// A named data object: a plug-in posts bytes to it and readers wait for and read the latest
    /// post. While Recording, each post is appended to ./dlog/dobject_recording/data.bin and indexed
    /// in ./dlog/dobject/all/indices.log.
    /// </summary>
    public class DObject
    {
        public static readonly ConcurrentDictionary<string, DObject> dobjs = new();
        public readonly string myName;
        public int mySz;
        public bool Recording;
        byte[] data = [];

        public DObject(string name)
        {
            myName = name;
            dobjs[name] = this;
        }

        public void Post(byte[] bytes)
        {
            lock (this)
            {
                data = bytes;
                mySz = bytes.Length;
                Monitor.PulseAll(this);
            }
            if (Recording) Record(myName, DateTime.Now, bytes);
        }

        /// <summary>True when a post arrives within ms.</summary>
        public bool Wait(int ms)
        {
            lock (this) return Monitor.Wait(this, ms);
        }

        public Func<byte[]> Reader(int offset, int len) => () => data.Skip(offset).Take(len).ToArray();

        static readonly object files = new();
        static int nextId;
        const string Bin = "data.bin";

        static void Record(string name, DateTime time, byte[] bytes)
        {
            lock (files)
            {
                var bin = Path.Combine("dlog", "dobject_recording", Bin);
                var index = Path.Combine("dlog", "dobject", "all", "indices.log");
                Directory.CreateDirectory(Path.GetDirectoryName(bin)!);
                Directory.CreateDirectory(Path.GetDirectoryName(index)!);
                var id = $"{nextId++ & 0xFFFF:X4}";
                long offset;
                using (var bw = new BinaryWriter(new FileStream(bin, FileMode.Append)))
                {
                    offset = bw.BaseStream.Position;
                    bw.Write(name); bw.Write(time.ToBinary()); bw.Write(id); bw.Write(bytes.Length); bw.Write(bytes);
                }
                var line = $">DObject `{name}` post len={bytes.Length}B, id:{id}, tic:{time.ToBinary()}, @{Bin}:{offset}";
                File.AppendAllText(index, line + Environment.NewLine);
                DLog.Log(line, "$dobject>text");
            }
        }

        static readonly Regex IndexLine = new(@"^>DObject `(.*)` post len=\d+B, id:[0-9A-F]+, tic:(-?\d+), @data\.bin:(\d+)$");

        /// <summary>The posts indexed under dir (laid out as ./dlog), in time order.</summary>
        public static PostItem[] IndexLog(string dir)
        {
            var index = Path.Combine(dir, "dobject", "all", "indices.log");
            lock (files)
            {
                if (!File.Exists(index)) return [];
                return File.ReadAllLines(index).Select(l => IndexLine.Match(l)).Where(m => m.Success)
                    .Select(m => new PostItem
                    {
                        name = m.Groups[1].Value,
                        time = DateTime.FromBinary(long.Parse(m.Groups[2].Value)),
                        offset = long.Parse(m.Groups[3].Value),
                        bin = Path.Combine(dir, "dobject_recording", Bin)
                    }).OrderBy(p => p.time).ToArray();
            }
        }

        public class PostItem
        {
            public string name;
            public DateTime time;
            internal string bin;
            internal long offset;

            /// <summary>Reads the post's bytes back; with post true, also posts them again to the DObject of its name.</summary>
            public (bool success, byte[] data) Repost(bool post)
            {
                byte[] bytes;
                lock (files)
                {
                    try
                    {
                        using var br = new BinaryReader(File.OpenRead(bin));
                        br.BaseStream.Position = offset;
                        if (br.ReadString() != name) return (false, null);
                        br.ReadInt64();
                        br.ReadString();
                        bytes = br.ReadBytes(br.ReadInt32());
                    }
                    catch (IOException) { return (false, null); }
                }
                if (post) (dobjs.TryGetValue(name, out var o) ? o : new DObject(name)).Post(bytes);
                return (true, bytes);
            }
        }
    }
}
