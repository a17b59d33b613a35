/*
 * Exercises the static Main of Service.Core: Init reading the settings file that ServiceRun writes
 * and its error messages, the status file, the name and backup helpers, the client password and
 * proxy, and the job settings defaults. Main.Settings, Main.Client and the JDispatcher settings
 * are static and shared between tests, so tests set Main.Client to null before a new client is
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Win32;
using Service.Core;
using Xunit;

namespace PDFSign.Tests
{
    public class MainTests
    {
        [Fact]
        public void Init_ReadsSettingsAndTurnsOffJobWithUnusableFolder()
        {
            using (var run = new ServiceRun())
            {
                // A file named blocker makes blocker/in impossible to create as a folder, so the
                // second job's InFolder can't be used.
                File.WriteAllText(run["blocker"], "");
                string unusable = Path.Combine(run["blocker"], "in");
                // MaxThreads 3 comes after the 1 that Write puts in, so it wins; the second job
                // gives Id 2 because every job otherwise has Id 1.
                run.Write("<MaxThreads>3</MaxThreads><ActionFileExists>0</ActionFileExists><ProcessingTimeout>30</ProcessingTimeout>",
                    run.Job("InitGood"), run.Job("InitBad", "<Id>2</Id><InFolder>" + unusable + "</InFolder>"));

                Main.Init();

                Assert.False(Main.IsError, Main.Error);
                Assert.Equal(2, Main.ListJobs.Count);
                // A job whose folder can't be used is unchecked instead of failing Init as a
                // whole, and its folder is named in the log.
                Assert.True(Main.ListJobs[0].Checked);
                Assert.False(Main.ListJobs[1].Checked);
                Assert.Contains(unusable, run.LogText);
                Assert.Equal(3, Main.Jobs.NumThreads);
                // ActionFileExists 0 turns AutoNumber on; the last test shows that 1, or no value,
                // leaves it off.
                Assert.True(JDispatcher.AutoNumber);
                Assert.Equal(30, JDispatcher.ProcessingTimeout);
                Assert.Equal(run["profiles"], JDispatcher.ProfilesFolder);
            }
        }

        [Fact]
        public void Init_Errors_NoFileNoJobsNotXml()
        {
            using (var run = new ServiceRun())
            {
                Main.Init();
                Assert.True(Main.IsError);
                Assert.Contains("does not exist", Main.Error);

                run.Write("");
                Main.Init();
                Assert.True(Main.IsError);
                Assert.Contains("no jobs", Main.Error);

                File.WriteAllText(ServiceRun.SettingsFile, "not xml");
                Main.Init();
                Assert.True(Main.IsError);
                Assert.Contains("can't be read", Main.Error);

                // A ServiceUrl that isn't a URL fails when the client is built, and the error
                // carries the Initclient: prefix.
                run.Write("<ServiceUrl>not a url</ServiceUrl>", run.Job("BadUrl"));
                Main.Init();
                Assert.True(Main.IsError);
                Assert.StartsWith("Initclient:", Main.Error);
            }
        }

        [Fact]
        public void StatusFile_WrittenWhileRunningAndAtStop()
        {
            using (var run = new ServiceRun())
            {
                ServiceRun.MakePdf(run["once/a.pdf"]);
                // The second job has ScanInterval false and a ScanDate far ahead, so it waits for
                // that one date instead of scanning at an interval.
                run.Start(run.Job("Status"), run.Job("OnceLater", "<Id>2</Id><ScanInterval>false</ScanInterval><ScanDate>1/1/2099 10:00:00 AM</ScanDate><InFolder>" + run["once"] + "</InFolder>"));
                // Written again every 5 seconds: the first scan's NextScan shows up in it.
                Assert.True(ServiceRun.WaitFor(() => File.Exists(Main.XmlInfo) && File.ReadAllText(Main.XmlInfo).Contains("<NextScan>" + Main.ListJobs[0].NextScan + "<") && Main.ListJobs[0].NextScan != ""));
                // A one-time job whose date is still ahead only shows it, and does not run.
                Assert.True(ServiceRun.WaitFor(() => File.ReadAllText(Main.XmlInfo).Contains("<NextScan>01.01.2099 10:00<")));
                // The ScanDate shows in day.month.year hour:minute form, and the file in once/
                // stays unprocessed.
                Assert.True(File.Exists(run["once/a.pdf"]));
                Assert.False(File.Exists(run["out/a.pdf"]));
                // Deleting the status file proves that StopProcessing writes it again.
                File.Delete(Main.XmlInfo);
                run.Stop();

                XElement job = XDocument.Load(Main.XmlInfo).Root.Element("Job");
                Assert.Equal("Status", (string)job.Element("Name"));
                Assert.NotEqual("", (string)job.Element("NextScan"));
            }
        }

        [Fact]
        public void Helpers_NewNameAndMakeBackup()
        {
            // Trace: /in/a.pdf gives ORIGNAME a and ORIGEXT pdf, the job name J/1 comes out as
            // J_1, PROFILE is P and DATE is today in yyyy.MM.dd form.
            string name = Main.NewName("/in/a.pdf", "%ORIGNAME%.%ORIGEXT%_%JOB_NAME%_%PROFILE%_%DATE%", "P", "J/1");
            Assert.Equal("a.pdf_J_1_P_" + DateTime.Now.ToString("yyyy.MM.dd"), name);

            using (var run = new ServiceRun())
            {
                File.WriteAllText(run["settings.xml"], "<a/>");
                Assert.True(Main.MakeBackup(run["settings.xml"], run["backups"]));
                Assert.Single(Directory.GetFiles(run["backups"]));
                Assert.False(Main.TryCreateDirectory(run["backups"], false, true));
            }
        }

        [Fact]
        public void Password_AbsentBlankEncrypted()
        {
            try
            {
                // With no Password setting, the client gets the default password, and the setting
                // is filled with that password, encrypted with the phrase.
                Main.Settings = new Dictionary<string, string>();
                Assert.Equal("pdfsignservice", ClientPassword());
                Assert.Equal("pdfsignservice", StringCipher.Decrypt(Main.Settings["Password"], "secretphrase"));

                Main.Settings = new Dictionary<string, string> { { "Password", " " } };
                Assert.Equal("pdfsignservice", ClientPassword());
                Assert.Equal(" ", Main.Settings["Password"]);

                Main.Settings = new Dictionary<string, string> { { "Password", StringCipher.Encrypt("s3cret", "secretphrase") } };
                Assert.Equal("s3cret", ClientPassword());

                // An empty user name and password leave the binding without security.
                Main.Settings = new Dictionary<string, string> { { "UserName", "" }, { "Password", StringCipher.Encrypt("", "secretphrase") } };
                ClientPassword();
                Assert.Equal(BasicHttpSecurityMode.None, ((BasicHttpBinding)Main.Client.Endpoint.Binding).Security.Mode);

                // Through a proxy the credentials are set all the same.
                Registry.SetValue(ProxyKey, "ProxyEnabled", "true");
                // With the proxy turned on in the registry, the binding takes its address from
                // ProxyAddress.
                Registry.SetValue(ProxyKey, "ProxyAddress", "http://localhost:3128");
                Main.Settings = new Dictionary<string, string> { { "Password", StringCipher.Encrypt("s3cret", "secretphrase") } };
                Assert.Equal("s3cret", ClientPassword());
                Assert.Equal(new Uri("http://localhost:3128"), ((BasicHttpBinding)Main.Client.Endpoint.Binding).ProxyAddress);
            }
            finally
            {
                // Turns the proxy off again for later tests and drops the client so that the next
                // test builds its own.
                Registry.SetValue(ProxyKey, "ProxyEnabled", "false");
                Main.Client = null;
            }
        }

        private const string ProxyKey = "HKEY_CURRENT_USER\\Software\\Sample Vendor\\PDFSign-CS-FM";

        /// <summary>
        /// Drops the client so that InitClient builds a new one from the current Main.Settings; the
        /// error text becomes the assertion message.
        /// </summary>
        private static string ClientPassword()
        {
            Main.Client = null;
            Assert.True(Main.InitClient(out string err), err);
            return Main.Client.ClientCredentials.UserName.Password;
        }

        [Fact]
        public void JobsSettings_ActionFileExistsAndTimeoutDefaults()
        {
            // An empty ProcessingTimeout gives the default of 120, and with no ActionFileExists,
            // AutoNumber is off.
            Main.Settings = new Dictionary<string, string> { { "ProcessingTimeout", "" } };
            Assert.True(Main.InitJobsSettings(out _));
            Assert.False(JDispatcher.AutoNumber);
            Assert.Equal(120, JDispatcher.ProcessingTimeout);

            Main.Settings = new Dictionary<string, string> { { "ProcessingTimeout", "abc" } };
            Assert.True(Main.InitJobsSettings(out _));
            Assert.Equal(120, JDispatcher.ProcessingTimeout);

            Main.Settings = new Dictionary<string, string> { { "ActionFileExists", "1" } };
            Assert.True(Main.InitJobsSettings(out _));
            Assert.False(JDispatcher.AutoNumber);
            Assert.Equal(120, JDispatcher.ProcessingTimeout);
        }
    }
}
