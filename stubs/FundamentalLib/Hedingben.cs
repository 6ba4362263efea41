// Stand-in for FundamentalLib, an outside library that no registry serves (see README).
using System.Collections.Concurrent;

namespace FundamentalLib
{
    /// <summary>Tagged texts: each tag keeps how many texts it was given, the latest and its time.</summary>
    public static class Hedingben
    {
        static readonly ConcurrentDictionary<string, (int count, string text, DateTime time)> texts = new();

        public static void Put(string tag, string text) =>
            texts.AddOrUpdate(tag, _ => (1, text, DateTime.Now), (_, old) => (old.count + 1, text, DateTime.Now));

        public static KeyValuePair<string, (int count, string text, DateTime time)>[] Dump() => texts.ToArray();
    }
}
