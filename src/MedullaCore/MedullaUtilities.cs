/*
 * Clears Medulla's on-disk recording folders and packs a set of posted items into a zip archive.
 * ZipRecordings reposts each item and appends each successful payload as a binary record to an
 * in-memory data stream, writing a matching text line to an in-memory index stream. Both streams
 * are then copied uncompressed into a new archive at fixed entry paths, and a status string with
 * good and bad counts is returned.
 */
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
            // Both deletes are recursive, and any error, such as a folder that does not exist, is
            // swallowed, so calling this twice is harmless.
            try { Directory.Delete(Path.Combine(Directory.GetCurrentDirectory(), "dlog", "dobject"), true); } catch { }
            try { Directory.Delete(Path.Combine(Directory.GetCurrentDirectory(), "dlog", "dobject_recording"), true); } catch { }
        }
        // Zip all recordings given the list of PostItems.
        public static string ZipRecordings(PostItem[] items, string archivePath)
        {
            // Null or empty input returns a message without creating any directory or file.
            if (items == null || items.Length == 0) return "Nothing to zip";
            int good = 0, bad = 0;
            // The parent directory is created first so that the FileStream below can create the
            // archive file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivePath)) !);
            using var dataStream = new MemoryStream();
            using var logStream = new MemoryStream();
            using (BinaryWriter bw = new BinaryWriter(dataStream))
            using (StreamWriter wr = new StreamWriter(logStream))
            {
                long offset = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    var e = items[i];
                    var post = e.Repost(false);
                    // Items whose repost fails or returns no data count as bad and produce neither
                    // a record nor an index line.
                    if (!post.success || post.data == null) { bad++; continue; }
                    var start = offset;
                    // Record layout is name, ticks, a four-digit hex id, length, then the bytes;
                    // the id is the index in items, so skipped posts leave gaps in the ids.
                    bw.Write(e.name); bw.Write(e.time.ToBinary()); bw.Write($"{i:X4}"); bw.Write(post.data.Length); bw.Write(post.data);
                    // offset tracks where the next record will start, so a first record of 40
                    // bytes makes the second record's index line show @data.bin:40.
                    offset = dataStream.Position;
                    // append to log
                    wr.WriteLine($">DObject `{e.name}` post len={post.data.Length}B, id:{i:X4}, tic:{e.time.ToBinary()}, @data.bin:{start}");
                    good++;
                }
                // Both writers buffer, so they are flushed before the streams are rewound and
                // copied; otherwise trailing records or index lines could be missing from the
                // archive.
                bw.Flush();
                wr.Flush();
                // write into archive.
                using var fs = new FileStream(archivePath, FileMode.Create);
                using var ar = new ZipArchive(fs, ZipArchiveMode.Create);
                using (var entry = ar.CreateEntry("dobject_recording/data.bin", CompressionLevel.NoCompression).Open())
                {
                    dataStream.Position = 0;
                    dataStream.CopyTo(entry);
                }
                using (var entry = ar.CreateEntry("dobject/all/indices.log", CompressionLevel.NoCompression).Open())
                {
                    logStream.Position = 0;
                    logStream.CopyTo(entry);
                }
                // The using declarations dispose the archive and file before control returns, so
                // the zip is complete on disk when the caller receives this string.
                return $"Archive created @ {archivePath}. Stat: {good} good, {bad} bad.";
            }
        }
    }
}
