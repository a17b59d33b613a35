/*
 * Gives each test its own folders under the temp folder and a settings file at the path the
 * service reads, then drives Main through Init, StartProcessing and StopProcessing. WaitFor polls
 * for results, MakePdf makes the inputs and IsSigned checks the outputs. Because that settings
 * file and Main's state are shared, the assembly attribute runs the tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Service.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFSign.Tests
{
    /// <summary>
    /// Writes a settings file for the service (in its real place, kept aside and put back on
    /// Dispose) over folders of its own, and starts and stops Main as the service host does.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sample Vendor", "PDFSign-CS-FM", "PDFSign-CS-FM.xml");

        /// <summary>
        /// If a saved copy is already there, the constructor leaves both it and the current file
        /// alone, and Dispose puts that saved copy back.
        /// </summary>
        private readonly string _saved = SettingsFile + ".test-saved";
        private bool _started;

        public readonly string Root = Path.Combine(Path.GetTempPath(), "pdfsign-test-" + Guid.NewGuid().ToString("N"));

        public ServiceRun()
        {
            Directory.CreateDirectory(Path.Combine(Root, "profiles"));
            // The Default profile that Job names, with a Reason and a Location.
            File.WriteAllText(Path.Combine(Root, "profiles", "Default.xml"), "<Profile><Reason>Test</Reason><Location>Here</Location></Profile>");
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            if (File.Exists(SettingsFile) && !File.Exists(_saved))
            {
                File.Move(SettingsFile, _saved);
            }
            // Drops any client left from an earlier test so that Init builds one from this run's
            // settings.
            Main.Client = null;
        }

        public string this[string folder] => Path.Combine(Root, folder);

        public string LogText => File.Exists(this["log/log.txt"]) ? File.ReadAllText(this["log/log.txt"]) : "";

        /// <summary>
        /// A job over in/, out/ and the Default profile; the extra elements come first and so win.
        /// </summary>
        public string Job(string name, string extra = "")
        {
            // Every job gets Id 1, so a second job must give its own Id in extra.
            return "<Job>" + extra + "<Id>1</Id><Name>" + name + "</Name><Checked>true</Checked><InFolder>" + this["in"] + "</InFolder><OutFolder>"
                + this["out"] + "</OutFolder><Profile>Default</Profile><Filter>*.pdf</Filter><ScanInterval>true</ScanInterval><TimeInterval>1</TimeInterval></Job>";
        }

        /// <summary>
        /// The settings log to log/log.txt with one worker thread; the extra settings come last and so win.
        /// </summary>
        public void Write(string settings, params string[] jobs)
        {
            // LogFolder and LogName give the log/log.txt file that LogText reads.
            File.WriteAllText(SettingsFile, "<PDFSign><Settings><IsUsingLog>true</IsUsingLog><LogFolder>" + this["log"] + "</LogFolder><LogName>log</LogName>"
                + "<LogType>0</LogType><MaxThreads>1</MaxThreads><profiles-folder>" + this["profiles"] + "</profiles-folder>" + settings
                + "</Settings><Jobs>" + string.Concat(jobs) + "</Jobs></PDFSign>");
        }

        public void Start(params string[] jobs)
        {
            Write("", jobs);
            Main.Init();
            Assert.False(Main.IsError, Main.Error);
            Main.StartProcessing();
            _started = true;
        }

        public void Stop()
        {
            // Lets Dispose call Stop after a test already has, without stopping twice.
            if (_started)
            {
                _started = false;
                Main.StopProcessing();
            }
        }

        public void Dispose()
        {
            Stop();
            // A failed delete, for example of a file still held open, is ignored so that the
            // settings file is still put back.
            try { Directory.Delete(Root, true); } catch { }
            File.Delete(SettingsFile);
            if (File.Exists(_saved))
            {
                File.Move(_saved, SettingsFile);
            }
            Main.Client = null;
        }

        /// <summary>
        /// Checks the condition every 200 ms and returns false once more than the given seconds, 20
        /// by default, have passed; the condition is checked at least once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public static bool IsSigned(string path)
        {
            // Signed PDFs carry a /ByteRange entry in their signature dictionary; the unsigned
            // files from MakePdf don't.
            return File.Exists(path) && File.ReadAllText(path, Encoding.ASCII).Contains("/ByteRange");
        }

        /// <summary>
        /// Writes a small valid one-page PDF (through a temporary name, so that a watcher sees it whole).
        /// </summary>
        public static void MakePdf(string path)
        {
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            // Each object's offset is the builder's length before the object is appended; with
            // ASCII text this equals the byte offset that the xref table needs.
            var offsets = objects.Select((body, i) => { int at = pdf.Length; pdf.Append(i + 1).Append(" 0 obj\n").Append(body).Append("\nendobj\n"); return at; }).ToList();
            int xref = pdf.Length;
            // Four entries: the free entry 0 and the three objects, each offset padded to ten
            // digits.
            pdf.Append("xref\n0 4\n0000000000 65535 f \n");
            offsets.ForEach(at => pdf.Append(at.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append("trailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file is made outside the test folders and then moved in under its
            // final name.
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllText(temp, pdf.ToString(), Encoding.ASCII);
            File.Move(temp, path);
        }
    }
}
