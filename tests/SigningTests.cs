/*
 * Runs scheduled jobs over files made before Start and checks the signed copies, the names from
 * the template and counter, the archive and error folders, the log lines and the handling of .rd
 * trigger files. The last test runs a Job by hand to compare AutoNumber on and off.
 */
using System;
using System.IO;
using Service.Core;
using Xunit;

namespace PDFSign.Tests
{
    /// <summary>
    /// Through the service's start, against the signing server stand-in.
    /// </summary>
    public class SigningTests
    {
        [Fact]
        public void Scheduled_SignsByTemplateArchivesAndLogs()
        {
            using (var run = new ServiceRun())
            {
                ServiceRun.MakePdf(run["in/a.pdf"]);
                ServiceRun.MakePdf(run["in/b.pdf"]);
                // Counter 7 with Ascending true: a.pdf is taken first and becomes a_7, then b.pdf
                // becomes b_8, so waiting for b_8 waits for both.
                run.Start(run.Job("Sched", "<UseTemplate>true</UseTemplate><Template>%ORIGNAME%_%COUNTER%</Template><Counter>7</Counter>"
                    + "<UseArchiveFolder>true</UseArchiveFolder><ArchiveFolder>" + run["archive"] + "</ArchiveFolder><KindOfSort>1</KindOfSort><Ascending>true</Ascending>"));

                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/b_8.pdf"])));
                Assert.True(ServiceRun.IsSigned(run["out/a_7.pdf"]));
                Assert.True(File.Exists(run["archive/a.pdf"]));
                Assert.False(File.Exists(run["in/a.pdf"]));
                // The log line names the source file, not the signed copy.
                Assert.True(ServiceRun.WaitFor(() => run.LogText.Contains("INFO | File signed | " + run["in/b.pdf"])));
            }
        }

        [Fact]
        public void Failure_RetriedThenMovedToErrorsOrLogged()
        {
            using (var run = new ServiceRun())
            {
                File.WriteAllText(run["bad.pdf"], "not a pdf");
                Directory.CreateDirectory(run["in"]);
                Directory.CreateDirectory(run["in2"]);
                File.Copy(run["bad.pdf"], run["in/bad.pdf"]);
                File.Copy(run["bad.pdf"], run["in2/bad.pdf"]);
                // The first job tries twice, a second apart, then moves the file to errors/; the
                // second job has no errors folder, so its file stays where it is and only the log
                // names it.
                run.Start(
                    run.Job("Retry", "<MaxAttempts>2</MaxAttempts><WaitingTime>1</WaitingTime><ErrorsFolder>" + run["errors"] + "</ErrorsFolder>"),
                    run.Job("NoErrorsFolder", "<Id>2</Id><InFolder>" + run["in2"] + "</InFolder>"));

                Assert.True(ServiceRun.WaitFor(() => File.Exists(run["errors/bad.pdf"])));
                Assert.False(File.Exists(run["in/bad.pdf"]));
                Assert.True(ServiceRun.WaitFor(() => run.LogText.Contains(run["in2/bad.pdf"])));
                Assert.Contains("ERROR | File not signed | " + run["in/bad.pdf"], run.LogText);
                Assert.True(File.Exists(run["in2/bad.pdf"]));
            }
        }

        [Fact]
        public void Trigger_ReleasesFolderAndIsDeletedAfterLastFile()
        {
            using (var run = new ServiceRun())
            {
                ServiceRun.MakePdf(run["in/a.pdf"]);
                ServiceRun.MakePdf(run["in/b.pdf"]);
                // The job doesn't parse subfolders, so c.pdf in hold/ is not one of the files that
                // the trigger releases.
                ServiceRun.MakePdf(run["in/hold/c.pdf"]);
                File.WriteAllText(run["in/go.rd"], "");
                run.Start(run.Job("Trigger", "<UseTrigger>true</UseTrigger>"));

                // The trigger file is removed only after its last file is done, so by then both
                // copies are signed.
                Assert.True(ServiceRun.WaitFor(() => !File.Exists(run["in/go.rd"])));
                Assert.True(ServiceRun.IsSigned(run["out/a.pdf"]));
                Assert.True(ServiceRun.IsSigned(run["out/b.pdf"]));
                Assert.True(File.Exists(run["in/hold/c.pdf"]));
            }
        }

        [Fact]
        public void Trigger_KeptWhileAFileOfItRemains()
        {
            using (var run = new ServiceRun())
            {
                ServiceRun.MakePdf(run["in/a.pdf"]);
                // bad.pdf fails to sign, so a file of the trigger remains and the trigger file is
                // kept.
                File.WriteAllText(run["in/bad.pdf"], "not a pdf");
                File.WriteAllText(run["in/go.rd"], "");
                run.Start(run.Job("TriggerKept", "<UseTrigger>true</UseTrigger>"));

                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/a.pdf"]) && run.LogText.Contains("ERROR")));
                Assert.True(File.Exists(run["in/go.rd"]));
            }
        }

        [Fact]
        public void Scheduled_SubfoldersDateFilterAndSortOrder()
        {
            using (var run = new ServiceRun())
            {
                ServiceRun.MakePdf(run["in/sub/a.pdf"]);
                ServiceRun.MakePdf(run["in/b.pdf"]);
                ServiceRun.MakePdf(run["in/old.pdf"]);
                // Written long before ModifiedFrom, so the date filter leaves old.pdf in in/.
                File.SetLastWriteTime(run["in/old.pdf"], new DateTime(2020, 1, 1));
                // With Ascending false, b.pdf is taken first and gets counter 1, and sub/a.pdf
                // gets 2; the sub folder is kept under both out/ and archive/.
                run.Start(run.Job("Sorted", "<ParseSubfolders>true</ParseSubfolders><KeepSubfolderStructureForOutFolder>true</KeepSubfolderStructureForOutFolder>"
                    + "<UseArchiveFolder>true</UseArchiveFolder><ArchiveFolder>" + run["archive"] + "</ArchiveFolder><KeepSubfolderStructureForArchive>true</KeepSubfolderStructureForArchive>"
                    + "<SelectModifiedFrom>true</SelectModifiedFrom><ModifiedFrom>2024-01-01</ModifiedFrom>"
                    + "<UseTemplate>true</UseTemplate><Template>%COUNTER%_%ORIGNAME%</Template><Counter>1</Counter><KindOfSort>1</KindOfSort><Ascending>false</Ascending>"));

                Assert.True(ServiceRun.WaitFor(() => ServiceRun.IsSigned(run["out/sub/2_a.pdf"])));
                Assert.True(ServiceRun.IsSigned(run["out/1_b.pdf"]));
                Assert.True(File.Exists(run["archive/sub/a.pdf"]));
                Assert.True(File.Exists(run["in/old.pdf"]));
            }
        }

        [Fact]
        public void AutoNumber_OnNumbersOffOverwrites()
        {
            using (var run = new ServiceRun())
            {
                // Init sets JDispatcher's settings, such as the profiles folder, without starting
                // processing, so only the Job below signs.
                run.Write("", run.Job("AutoNumber"));
                Main.Init();
                Directory.CreateDirectory(run["out"]);
                File.WriteAllText(run["out/a.pdf"], "existing");

                // With AutoNumber on, the name a.pdf is already taken, so the signed copy becomes
                // a_1.pdf and the existing file is kept.
                JDispatcher.AutoNumber = true;
                Sign(run);
                Assert.True(ServiceRun.IsSigned(run["out/a_1.pdf"]));
                Assert.Equal("existing", File.ReadAllText(run["out/a.pdf"]));

                // With AutoNumber off, the signed copy overwrites a.pdf and no numbered name is
                // made.
                JDispatcher.AutoNumber = false;
                Sign(run);
                Assert.True(ServiceRun.IsSigned(run["out/a.pdf"]));
                Assert.False(File.Exists(run["out/a_2.pdf"]));
            }
        }

        /// <summary>
        /// Makes a fresh in/a.pdf and runs one step of a Job built directly; that step must finish
        /// the job.
        /// </summary>
        private static void Sign(ServiceRun run)
        {
            ServiceRun.MakePdf(run["in/a.pdf"]);
            var job = new Job("AutoNumber", run["in"], false, run["in/a.pdf"], run["out"], "", false, "", false, "", 1, 0, "Default", "");
            job.ProcessOneStep();
            Assert.Equal(Job.JobStatus.Finished, job.Status);
        }
    }
}
