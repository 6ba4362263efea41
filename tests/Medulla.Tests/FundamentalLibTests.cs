/*
 * Tests the FundamentalLib parts that Medulla drives through commands: DLog console and disk
 * output, waiting for and reading a DObject post, and recording posts to disk. Recorded posts are
 * also read back, reposted, zipped and cleared. Most tests load the example plug-in and run its
 * Ping, which posts the count as four bytes.
 */
using System.IO.Compression;
using FundamentalLib;
using MedullaCore;
using static Medulla.Tests.Host;

namespace Medulla.Tests
{
    public class FundamentalLibTests
    {
        [Fact]
        public void LogToConsoleShowsDLogLinesUntilTurnedOff()
        {
            // Assigning StopPost's result to n yields a null warning, so each run of this line
            // logs one DLog line that appears on the console only while LogToConsole is true.
            var on = Output(() => { Run("medulla LogToConsole true"); Run("n = medulla StopPost"); });
            var off = Output(() => { Run("medulla LogToConsole false"); Run("n = medulla StopPost"); });
            Assert.Contains("[Medulla] warning: n is null", on);
            Assert.Equal("", off);
        }

        [Fact]
        public void DLogDumpDiskWritesLaterItemsUnderDlog()
        {
            Run("medulla DLogDumpDisk");
            Assert.True(MedullaIO.log_writer);
            DLog.Log("to the disk");
            // Single requires exactly one log file under dlog.
            Assert.Contains("to the disk", File.ReadAllText(Directory.GetFiles("dlog", "*.log").Single()));
        }

        [Fact]
        public void ADObjectWaitsForAPostAndReadsIt()
        {
            Run($"lib = medulla load {Plugin}");
            var example = DObject.dobjs["example"];
            Assert.False(example.Wait(50));
            Task.Delay(200).ContinueWith(_ => Run("lib Ping"));
            Assert.True(example.Wait(5000));
            // The freshly loaded plug-in posts count 1. Reader(1, 10) skips the first byte and
            // takes at most 10 of the 4, so it yields the last three bytes of 1.
            Assert.Equal(BitConverter.GetBytes(1)[1..], example.Reader(1, 10)());
        }

        [Fact]
        public void RecordedPostsAreIndexedRepostedZippedAndCleared()
        {
            // Starting with no recordings, the index holds only this test's posts.
            MedullaUtilities.ClearRecordings();
            Run($"lib = medulla load {Plugin}");
            Run("medulla SetRecording nobody true");
            Run("medulla SetRecording example true");
            Run("lib Ping");
            Run("lib Ping");
            Run("medulla SetRecording example false");
            // Recording is off by now, so only the first two pings, with counts 1 and 2, are
            // recorded.
            Run("lib Ping");
            Assert.Contains(DLog.ExtractItems(-1, true, 10).Item1, i => i.type == "$dobject>text" && i.content.StartsWith(">DObject `example` post len=4B"));

            var posts = DObject.IndexLog("dlog");
            Assert.Equal([1, 2], posts.Select(p => BitConverter.ToInt32(p.Repost(false).data)));
            Assert.True(posts[0].time <= posts[1].time);
            // Posts the recorded count 1 again, so the example DObject reads 1 even though its
            // last live post was 3.
            posts[0].Repost(true);
            Assert.Equal(BitConverter.GetBytes(1), DObject.dobjs["example"].Reader(0, 4)());

            Assert.Equal("Archive created @ posts.zip. Stat: 2 good, 0 bad.", MedullaUtilities.ZipRecordings(posts, "posts.zip"));
            ZipFile.ExtractToDirectory("posts.zip", "unzipped");
            // The archive is laid out like ./dlog, so IndexLog reads it and must give the same
            // names, times and bytes.
            var unzipped = DObject.IndexLog("unzipped");
            Assert.Equal(posts.Select(p => (p.name, p.time, Convert.ToHexString(p.Repost(false).data))),
                unzipped.Select(p => (p.name, p.time, Convert.ToHexString(p.Repost(false).data))));
            Assert.Equal("Nothing to zip", MedullaUtilities.ZipRecordings([], "none.zip"));

            MedullaUtilities.ClearRecordings();
            Assert.Empty(DObject.IndexLog("dlog"));
            // Clearing again, with nothing recorded, must not throw.
            MedullaUtilities.ClearRecordings();
        }

        [Fact]
        public void TheNewestLogItemsAndTheLatestTextOfEachTag()
        {
            DLog.Log("first");
            DLog.Log("second");
            // With start -1 and max 2, ExtractItems returns the newest two items, oldest first.
            Assert.Equal(["first", "second"], DLog.ExtractItems(-1, true, 2).Item1.Select(i => i.content));
            Run($"lib = medulla load {Plugin}");
            var before = DateTime.Now;
            Run("lib Ping");
            Run("lib Ping");
            var example = Hedingben.Dump().Single(kvp => kvp.Key == "example").Value;
            // Item2 is the tag's latest text and Item3 its time, so two pings leave "ping 2"
            // stamped after before.
            Assert.Equal("ping 2", example.Item2);
            Assert.True(example.Item3 >= before);
        }
    }
}
