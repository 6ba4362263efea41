using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using FundamentalLib;
using static FundamentalLib.DObject;
using FundamentalLib.Utilities;

namespace MedullaCore
{
    // Defines simple utility functions for Medulla applications.
    public class MedullaUtilities
    {
        // Clear recordings (DObjects) created by Medulla.
        public static void ClearRecordings()
        {
            // Each delete is wrapped on its own so a missing or locked folder neither throws nor
            // stops the second folder from being removed.
            try { Directory.Delete(Path.Combine(Directory.GetCurrentDirectory(), "dlog", "dobject"), true); } catch { }
            try { Directory.Delete(Path.Combine(Directory.GetCurrentDirectory(), "dlog", "dobject_recording"), true); } catch { }
        }
        // Zip all recordings given the list of PostItems.
        public static string ZipRecordings(PostItem[] pi, string archivePath)
        {
            // Null or empty input returns a message string instead of creating an empty archive.
            if (pi == null || pi.Length == 0) return "Nothing to zip";
            var totalTime = pi.Last().time;
            int b = 0, c = 0;
            // Creates the target folder first so the FileStream below never fails on a missing
            // parent directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath)) !);
            using var bmem = new MemoryStream();
            using var cfile = new MemoryStream();
            using (BinaryWriter bw = new BinaryWriter(bmem))
            using (StreamWriter wr = new StreamWriter(cfile))
            {
                long csum = 0;
                for (int i = 0; i < pi.Length; i++)
                {
                    var e = pi[i];
                    var app = e.Repost(false);
                    // Posts that fail to repost or carry no data are counted as bad and get no
                    // entry in data.bin or the log.
                    if (!app.success || app.data == null) { c++; continue; }
                    // The offset is taken before writing, so the log records where this record
                    // starts in data.bin; the first good record is at 0.
                    var fpos = csum;
                    // Record layout is name, ticks, a four-digit hex id, length, then the bytes;
                    // the id is the index in pi, so skipped posts leave gaps in the ids.
                    bw.Write(e.name); bw.Write(e.time.ToBinary()); bw.Write($"{i:X4}"); bw.Write(app.data.Length); bw.Write(app.data);
                    // Reads the position after the write so the next record's start offset matches
                    // what the BinaryWriter has emitted.
                    csum = bmem.Position;
                    // append to log
                    wr.WriteLine($">DObject `{e.name}` post len={app.data.Length}B, id:{i:X4}, tic:{e.time.ToBinary()}, @data.bin:{fpos}");
                    b++;
                }
                // Both writers buffer, so they must be flushed before the streams are rewound and
                // copied, or the tail of the data would be lost.
                bw.Flush();
                wr.Flush();
                // write into archive.
                using var fs = new FileStream(archivePath, FileMode.Create);
                using var ar = new ZipArchive(fs, ZipArchiveMode.Create);
                using (var estr = ar.CreateEntry("dobject_recording/data.bin", CompressionLevel.NoCompression).Open())
                {
                    // The stream sits at its end after writing; rewinding is needed or CopyTo
                    // would copy nothing.
                    bmem.Position = 0;
                    bmem.CopyTo(estr);
                }
                using (var estr = ar.CreateEntry("dobject/all/indices.log", CompressionLevel.NoCompression).Open())
                {
                    cfile.Position = 0;
                    cfile.CopyTo(estr);
                }
                return $"Archive created @ {archivePath}. Stat: {b} good, {c} bad.";
            }
        }
    }
}
