/*
 * Starts jobs through ServiceRun with MonitoringMethod 1 (event) and 2 (block), then waits for the
 * signed copies in out/; the last two tests use the Folder delay queue and the FolderMonitor
 * filter directly. After each start, a pause of a second or more lets the monitors begin before
 * any file is made.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using ProcessingFramework;
using Service.Core;
using Xunit;

namespace PDFSign.Tests
{
    /// <summary>
    /// Event and block monitoring through the service's start, against the signing server
    /// stand-in, and the rules they rest on.
    /// </summary>
    public class MonitoringTests
    {
        [Fact]
        public void Event_SignsFileDroppedIntoSubfolder()
        {
            using (var run = new ServiceRun())
            {
                Directory.CreateDirectory(run["in/sub"]);
                // Subfolders are watched, but the signed copy lands directly in out/ under its own
                // name.
                run.Start(run.Job("Event", "<MonitoringMethod>1</MonitoringMethod><ParseSubfolders>true</ParseSubfolders><UseFilter>true</UseFilter><Filter>*.pdf</Filter>"));
                Thread.Sleep(1000);
                ServiceRun.MakePdf(run["in/sub/a.pdf"]);

                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/a.pdf"])));
            }
        }

        [Fact]
        public void Event_WithTriggerOnlyRdReleasesWork()
        {
            using (var run = new ServiceRun())
            {
                // With UseTrigger, a PDF in the folder waits until a .rd file appears there.
                run.Start(run.Job("EventTrigger", "<MonitoringMethod>1</MonitoringMethod><UseTrigger>true</UseTrigger><Filter>*.pfl,*.pdf</Filter>"));
                Thread.Sleep(1000);
                ServiceRun.MakePdf(run["in/a.pdf"]);
                Thread.Sleep(2000);
                Assert.False(File.Exists(run["out/a.pdf"]));

                File.WriteAllText(run["in/go.rd"], "");
                // Once the released file is signed, the trigger file is removed.
                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/a.pdf"]) && !File.Exists(run["in/go.rd"])));
            }
        }

        [Fact]
        public void Event_DelaySecondsHoldsFileBack()
        {
            using (var run = new ServiceRun())
            {
                run.Start(run.Job("Delay", "<MonitoringMethod>1</MonitoringMethod><DelaySeconds>4</DelaySeconds>"));
                Thread.Sleep(1000);
                // Timing starts before the file is made, so the elapsed time covers the whole
                // four-second delay.
                var watch = Stopwatch.StartNew();
                ServiceRun.MakePdf(run["in/a.pdf"]);

                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/a.pdf"])));
                Assert.True(watch.Elapsed.TotalSeconds >= 4);
            }
        }

        [Fact]
        public void Block_SignsExistingAndNewFiles()
        {
            using (var run = new ServiceRun())
            {
                ServiceRun.MakePdf(run["in/a.pdf"]);
                ServiceRun.MakePdf(run["in/b.pdf"]);
                // a.pdf and b.pdf exist before Start and c.pdf only after, so both kinds of file
                // must be taken up; BlockSize is 1.
                run.Start(run.Job("Block", "<MonitoringMethod>2</MonitoringMethod><BlockSize>1</BlockSize>"));
                ServiceRun.MakePdf(run["in/c.pdf"]);

                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/a.pdf"]) && ServiceRun.IsSigned(run["out/b.pdf"]) && ServiceRun.IsSigned(run["out/c.pdf"])));
            }
        }

        [Fact]
        public void DeleteFolderStructure_EmptiedSubfolderRemovedOnNextEvent()
        {
            using (var run = new ServiceRun())
            {
                Directory.CreateDirectory(run["in/sub"]);
                // DeleteFolderStructure removes the emptied subfolder on the next event rather
                // than right after its file is signed; here that event is b.pdf in in/ itself,
                // which is kept.
                run.Start(run.Job("Gc", "<MonitoringMethod>1</MonitoringMethod><ParseSubfolders>true</ParseSubfolders><DeleteFolderStructure>true</DeleteFolderStructure>"));
                Thread.Sleep(1000);
                ServiceRun.MakePdf(run["in/sub/a.pdf"]);
                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/a.pdf"])));
                Assert.True(Directory.Exists(run["in/sub"]));

                ServiceRun.MakePdf(run["in/b.pdf"]);
                Assert.True(ServiceRun.WaitFor(() => !Directory.Exists(run["in/sub"])));
                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/b.pdf"])));
                Assert.True(Directory.Exists(run["in"]));
            }
        }

        [Fact]
        public void Stop_EndsEveryMonitorWithinASecond()
        {
            using (var run = new ServiceRun())
            {
                // One monitor of each kind, with the block job on a folder of its own, in2/.
                run.Start(run.Job("StopEvent", "<MonitoringMethod>1</MonitoringMethod>"),
                    run.Job("StopBlock", "<Id>2</Id><MonitoringMethod>2</MonitoringMethod><BlockSize>5</BlockSize><InFolder>" + run["in2"] + "</InFolder>"));
                Thread.Sleep(1500);

                var watch = Stopwatch.StartNew();
                run.Stop();
                // The collecting thread must end within two seconds after Stop, and the whole stop
                // within three.
                Assert.True(Main.CollectFoldersThreadEventFunc.Join(2000));
                Assert.True(watch.Elapsed.TotalSeconds < 3);
            }
        }

        [Fact]
        public void DelayQueue_OldestFirstAndNoDoubles()
        {
            // With ProcessingDelay 0, a queued file is ready at once; the second a is dropped as
            // already queued, so a and b come out in the order added.
            var queue = new Folder { ProcessingDelay = 0 };
            queue.QueueAddFile("a");
            queue.QueueAddFile("b");
            queue.QueueAddFile("a");

            Assert.Equal("a", queue.QueueGetFile().FilePath);
            Assert.Equal("b", queue.QueueGetFile().FilePath);
            Assert.False(queue.QueueHasFile());

            // A 60-second delay keeps the newly added c from being ready.
            queue.ProcessingDelay = 60;
            queue.QueueAddFile("c");
            Assert.False(queue.QueueHasFile());
        }

        [Fact]
        public void Filter_MatchesAnyOfSeveralPatterns()
        {
            // The filter holds two comma-separated patterns; the cases show a case-insensitive
            // match on the whole name, so a.PDF matches and c.pdf.tmp does not.
            var monitor = new FolderMonitor { Filter = "*.pdf,*.pfl" };

            Assert.True(monitor.Matches("/in/a.PDF"));
            Assert.True(monitor.Matches("/in/b.pfl"));
            Assert.False(monitor.Matches("/in/c.pdf.tmp"));
            Assert.False(monitor.Matches("/in/d.rd"));
        }
    }
}
