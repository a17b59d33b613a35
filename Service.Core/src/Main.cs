/*
 * Runs a folder-watching job service: Init reads the settings file into Settings and ListJobs,
 * then builds the SOAP client, applies dispatcher settings and disables jobs whose folders are
 * unusable, stopping at the first failure with IsError and Error set. StartProcessing then starts
 * background threads. One polls time-based jobs each second, one runs a thread per event or block
 * job, one rewrites the info file and one starts the folder collector. All of them hand work to
 * the shared Jobs dispatcher and Gcf collector. StopProcessing sets ShouldStop, which every loop
 * polls, then saves counters and the info file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ProcessingFramework;
using Service.Core.ServiceReference1;
using Service.Core.Properties;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Net.Security;
using System.Resources;
using System.Globalization;
using GarbageCollection.Folder;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Xml;
using System.Xml.Serialization;

namespace Service.Core
{
    public static class Main
    {
        /// <summary>
        /// Shared folder collector that clears the input folders of jobs with
        /// DeleteFolderStructure; StartGc configures it and both monitoring paths feed it folder
        /// lists.
        /// </summary>
        internal static GCFolder Gcf = new GCFolder();
        /// <summary>
        /// Key/value settings, replaced wholesale by Init from the XML file; the credential and URL
        /// getters below also write defaults back into it.
        /// </summary>
        internal static Dictionary<string, string> Settings = new Dictionary<string, string>();
        /// <summary>
        /// Shared dispatcher that both monitoring paths hand files or job lists to;
        /// InitJobsSettings configures it before any thread starts.
        /// </summary>
        internal static JDispatcher Jobs = new JDispatcher();
        internal static XML Xml = new XML();

        internal static Thread CollectFoldersThread = null;
        internal static Thread CollectFoldersThreadEventFunc = null;
        internal static Thread JobThread = null;
        internal static Thread ThreadGc = null;
        private static Thread InfoThread = null;

        /// <summary>
        /// Built once by InitClient and kept; later InitClient calls leave an existing client
        /// untouched.
        /// </summary>
        public static WSTService2Client Client = null;

        /// <summary>
        /// Jobs from the settings file; threads mutate their flags (Checked, InWorking,
        /// PreviousScan, NextScan) in place, and GetMonitoringFolder locks on this list.
        /// </summary>
        public static List<XmlJob> ListJobs { get; set; }

        internal static string XmlSettings { get; set; }
        internal static string XmlInfo { get; set; }

        
        /// <summary>
        /// Cooperative stop flag polled by every background loop, usually every 500 ms or 1 s, so
        /// stopping is not immediate.
        /// </summary>
        public static bool ShouldStop { get; set; }
        public static bool IsError { get; set; }
        public static string Error { get; set; }
        

        /// <summary>
        /// Returns the configured service address, or a built-in default that is also stored in
        /// Settings when the key is missing, so a later save keeps it.
        /// </summary>
        private static string ServiceUrl
        {
            get
            {
                var val = "https://localhost:8007/PDFSignServiceSOAP";

                if (Settings.ContainsKey("ServiceUrl"))
                {
                    val = Settings["ServiceUrl"];
                }
                else
                {
                    Settings.Add("ServiceUrl", val);
                }

                return val;
            }
        }

        /// <summary>
        /// Same default-and-store pattern as ServiceUrl for the login name.
        /// </summary>
        private static string UserName
        {
            get
            {
                var val = "admin";

                if (Settings.ContainsKey("UserName"))
                {
                    val = Settings["UserName"];
                }
                else
                {
                    Settings.Add("UserName", val);
                }

                return val;
            }
        }

        /// <summary>
        /// Settings hold the password encrypted; a present but blank entry yields the built-in
        /// default unencrypted, and a missing entry stores the default in encrypted form while
        /// returning it in plain text.
        /// </summary>
        private static string Password
        {
            get
            {
                var val = "pdfsignservice";

                if (Settings.ContainsKey("Password"))
                {
                    if (Settings["Password"] != null && !String.IsNullOrWhiteSpace(Settings["Password"]))
                    {
                        val = StringCipher.Decrypt(Settings["Password"], "secretphrase");
                    }
                }
                else
                {
                    Settings.Add("Password", StringCipher.Encrypt(val, "secretphrase"));
                }

                return val;
            }
        }


        /// <summary>
        /// Each step depends on the previous one: settings must be loaded before the client and
        /// dispatcher read them, and CheckJobs logs through the LogPath set by InitJobsSettings.
        /// </summary>
        public static void Init()
        {
            ShouldStop = false;
            IsError = false;

            string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.BasicComponent, Resources.AppName);
            XmlSettings = Path.Combine(appDataFolder, Resources.AppName + ".xml");
            XmlInfo = Path.Combine(appDataFolder, Resources.AppName + ".info");

            if (!FileExists(XmlSettings))
            {
                IsError = true;
                Error = Resources.FileNotExist + ": " + XmlSettings;
                return;
            }

            // After a successful read the file's settings and jobs replace the current ones
            // completely.
            if (Xml.ReadXml(XmlSettings))
            {
                Settings = Xml.Settings;
                ListJobs = Xml.Jobs;

                try
                {
                    // A null job list makes Any throw, so the catch below reports it the same way
                    // as an empty list.
                    if (!ListJobs.Any())
                    {
                        IsError = true;
                        Error = Resources.mesAddJob + ". " + Resources.FileIsEmpty + ": " + XmlSettings;
                        return;
                    }
                }
                catch
                {
                    IsError = true;
                    Error = Resources.mesAddJob + ". " + Resources.FileIsEmpty + ": " + XmlSettings;
                    return;
                }
            }
            else
            {
                IsError = true;
                Error = Resources.strFileOpenFailed + ": " + XmlSettings;
                return;
            }

            var err = "";
            if (!InitClient(out err))
            {
                IsError = true;
                Error = err;
                return;
            }

            err = "";
            if (!InitJobsSettings(out err))
            {
                Error = err;
                IsError = true;
                return;
            }

            CheckJobs();
        }

        /// <summary>
        /// Accepts a server certificate only when the TLS check reported no policy errors at all.
        /// </summary>
        private static bool RemoteCertValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns false only when building the client throws; a proxy setup failure fills err but
        /// still returns true.
        /// </summary>
        public static bool InitClient(out string err)
        {
            err = "";
            var userName = UserName;
            var pass = Password;
            var serviceUrl = ServiceUrl;

            // The callback is process-wide on ServicePointManager, so it affects every HTTPS
            // request in the process, not just this client.
            ServicePointManager.ServerCertificateValidationCallback = RemoteCertValidation;

            try
            {
                if (Client == null)
                {
                    string bindingName = "basicHttpBindingSSL_IWSTService2"; //ssl
                    bool auth = true;

                    // Only when both the name and password are empty does the client fall back to
                    // the plain HTTP binding without credentials.
                    if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(pass)) 
                    {
                        bindingName = "basicHttpBinding_IWSTService2"; //http
                        auth = false;
                    }

                    bool proxyEnabled = false;
                    bool proxyByPass = false;
                    string proxyAddress = "";

                    // Also replaces the process-wide default web proxy, as a side effect, before
                    // the client is created.
                    SetupProxy(out proxyEnabled, out proxyAddress, out proxyByPass);

                    Client = new WSTService2Client(bindingName);
                    Client.Endpoint.Address = new EndpointAddress(serviceUrl);

                    if (proxyEnabled)
                    {
                        try
                        {
                            // The proxy can only be set on a BasicHttpBinding; for any other
                            // binding type the as-cast yields null and the proxy step is skipped.
                            BasicHttpBinding bhttpb = Client.Endpoint.Binding as BasicHttpBinding;
                            if (bhttpb != null)
                            {
                                // Inside this branch proxyEnabled is true, so the default proxy is
                                // turned off in favour of the explicit address.
                                bhttpb.UseDefaultWebProxy = !proxyEnabled;
                                bhttpb.ProxyAddress = new Uri(proxyAddress);
                                bhttpb.BypassProxyOnLocal = proxyByPass;
                            }
                        }
                        catch (Exception exProxy)
                        {
                            err = "Initclient:" + exProxy.Message + ". " + exProxy.StackTrace;
                        }
                    }

                    if (auth && Client.ClientCredentials != null)
                    {
                        Client.ClientCredentials.UserName.UserName = userName;
                        Client.ClientCredentials.UserName.Password = pass;
                    }
                }
            }
            catch (Exception ex)
            {
                err = "Initclient:" + ex.Message + ". " + ex.StackTrace;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Holds the process's original default proxy, captured on the first SetupProxy call so
        /// that a disabled proxy setting can restore it later.
        /// </summary>
        static IWebProxy defaultWebProxy = null;

        /// <summary>
        /// Turns the registry proxy settings into WebRequest.DefaultWebProxy, using the stored user
        /// and password only when default credentials are off.
        /// </summary>
        private static void SetupProxy(out bool enabled, out string address, out bool bypass)
        {
            if (defaultWebProxy == null)
            {
                defaultWebProxy = WebRequest.DefaultWebProxy;
            }

            bool useDefAuth = false;
            address = "";
            enabled = false;
            bypass = false;

            string user = "";
            string pass = "";

            GetProxySettings(out enabled, out address, out useDefAuth, out user, out pass, out bypass);

            if (enabled)
            {
                var wp = new WebProxy(address) { BypassProxyOnLocal = bypass, UseDefaultCredentials = useDefAuth };
                if (!useDefAuth)
                {
                    wp.Credentials = new NetworkCredential(user, pass);
                }
                WebRequest.DefaultWebProxy = wp;
            }
            else
            {
                WebRequest.DefaultWebProxy = defaultWebProxy;
            }
        }

        
        /// <summary>
        /// Reads the proxy configuration from the current user's registry key for this application.
        /// A boolean is true only for a case-insensitive "true". If the key itself is missing,
        /// Registry.GetValue returns null, so ProxyDefAuth then reads as false despite its "true"
        /// default.
        /// </summary>
        internal static void GetProxySettings(out bool enable, out string address, out bool useDefAuth, out string user, out string pass, out bool bypass)
        {
            enable = false;
            useDefAuth = true;
            user = pass = "";
            address = "";
            bypass = false;

            string valStr = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Vendor\\" + Resources.AppName, "ProxyEnabled", "false") as string;
            enable = !string.IsNullOrEmpty(valStr) && valStr.ToLower() == "true";

            valStr = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Vendor\\" + Resources.AppName, "ProxyDefAuth", "true") as string;
            useDefAuth = !string.IsNullOrEmpty(valStr) && valStr.ToLower() == "true";

            valStr = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Vendor\\" + Resources.AppName, "ProxyAddress", "") as string;            
            address = !string.IsNullOrEmpty(valStr) ? valStr : "";

            valStr = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Vendor\\" + Resources.AppName, "ProxyUser", "") as string;            
            user = !string.IsNullOrEmpty(valStr) ? valStr : "";

            valStr = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Vendor\\" + Resources.AppName, "ProxyPassword", "") as string;            
            pass = !string.IsNullOrEmpty(valStr) ? valStr : "";

            valStr = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Vendor\\" + Resources.AppName, "ProxyByPass", "false") as string;
            bypass = !string.IsNullOrEmpty(valStr) && valStr.ToLower() == "true";            
        }

        /// <summary>
        /// For each job, the input folder must exist or be creatable and must pass a write probe;
        /// the errors and archive folders are checked the same way only when set. Any failure
        /// disables the job and logs all collected messages in one record.
        /// </summary>
        public static void CheckJobs()
        {
            foreach (XmlJob job in ListJobs)
            {
                string err = "";
                if (!TryCreateDirectory(job.InFolder, true, false) || !IsDirectoryWritable(job.InFolder)) {
                    err = Resources.FolderNotExist + ": " + job.InFolder + ".";
                }
                if (!string.IsNullOrWhiteSpace(job.ErrorsFolder)) {
                    if (!TryCreateDirectory(job.ErrorsFolder, true, false) || !IsDirectoryWritable(job.ErrorsFolder)) {
                        err += Resources.FolderNotExist + ": " + job.ErrorsFolder + ".";
                    }
                }
                if (!string.IsNullOrWhiteSpace(job.ArchiveFolder)) {
                    if (!TryCreateDirectory(job.ArchiveFolder, true, false) || !IsDirectoryWritable(job.ArchiveFolder)) {
                        err += Resources.FolderNotExist + ": " + job.ArchiveFolder + ".";
                    }
                }

                if (!string.IsNullOrWhiteSpace(err))
                {
                    DisableJob(job.Id);
                    Log.AddRecord(Jobs.LogPath, err);
                }                
            }
        }

        /// <summary>
        /// Clears Checked on every job carrying this id, so duplicate ids are all disabled.
        /// </summary>
        private static void DisableJob(int id)
        {
            ListJobs.Where(w => w.Id == id).ToList().ForEach(s => { s.Checked = false; });
        }

        /// <summary>
        /// Copies logging, thread count, profiles folder, file-exists action and timeout from
        /// Settings into the dispatcher. It returns false only when a log folder or log file cannot
        /// be created or written.
        /// </summary>
        public static bool InitJobsSettings(out string err)
        {
            err = "";

            if (Settings.ContainsKey("IsUsingLog"))
            {
                if (Settings["IsUsingLog"].ToLower() == "true")
                {
                    Jobs.IsUsingLog = true;

                    if (Settings.ContainsKey("LogFolder") && Settings.ContainsKey("LogName"))
                    {
                        string dir = Settings["LogFolder"];
                        // Example: LogFolder C:\logs and LogName run give C:\logs\run.txt.
                        string path = Path.Combine(Settings["LogFolder"], Settings["LogName"] + ".txt");                        
                        
                        if (!CreateDirectoryForFile(path, true) || !IsDirectoryWritable(dir)) {
                            err = Resources.FolderNotExist + ": " + dir;
                            return false;
                        }
                        // An existing log file is taken as is; a missing one is probed by creating
                        // and then deleting it.
                        if (!FileExists(path) && !IsFileWritable(path, true)) {
                            err = Resources.LogFileIsInaccessible + ": " + path;
                            return false;
                        }

                        Jobs.LogPath = path;

                        if (Settings.ContainsKey("LogType"))
                        {
                            Jobs.LogType = TypeConverter.ToInt(Settings["LogType"], 0);
                        }
                    }
                }
                else
                {
                    Jobs.IsUsingLog = false;
                }
            }

            if (Settings.ContainsKey("MaxThreads"))
            {
                // A missing or unparsable value falls back to 1 thread.
                Jobs.NumThreads = TypeConverter.ToInt(Settings["MaxThreads"], 1);
            }

            if (Settings.ContainsKey("profiles-folder"))
            {
                // A blank profiles-folder entry falls back to the registry value or the common
                // application data folder.
                JDispatcher.ProfilesFolder = string.IsNullOrWhiteSpace(Settings["profiles-folder"])?GetProfilesFolder():Settings["profiles-folder"];
            }

            if (Settings.ContainsKey("ActionFileExists"))
            {
                // Only the value "0" turns auto-numbering on; any other value, or no entry at all,
                // leaves it off.
                JDispatcher.AutoNumber = Settings["ActionFileExists"] == "0";
            }
            else
            {
                JDispatcher.AutoNumber = false;
            }

            JDispatcher.ProcessingTimeout = Settings.ContainsKey("ProcessingTimeout") ? TypeConverter.ToInt(Settings["ProcessingTimeout"], 120) : 120;
            
            return true;
        }

        /// <summary>
        /// Uses the registry value profiles-folder when it is non-blank, otherwise the
        /// application's folder under common application data. The folder is created, if absent,
        /// with a Modify grant for Everyone. CreateSubKey also creates the registry key if it does
        /// not exist.
        /// </summary>
        public static string GetProfilesFolder()
        {
            string profilesDefaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Resources.BasicComponent);

            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                string profilesFolder = Key.GetValue("profiles-folder", profilesDefaultFolder).ToString();
                if (!string.IsNullOrWhiteSpace(profilesFolder))
                {
                    profilesDefaultFolder = profilesFolder;
                }
            }
            
            TryCreateDirectory(profilesDefaultFolder, true, true);

            return profilesDefaultFolder;
        }

        
        /// <summary>
        /// Expands the placeholders in template and then replaces invalid characters with
        /// underscores. Example: template "%JOB_NAME%/%ORIGNAME%.%ORIGEXT%", job "Inv", file
        /// "C:\in\x.pdf" and checkFileName on give "Inv_x.pdf", because '/' is an invalid file-name
        /// character. Date and time each read the clock separately.
        /// </summary>
        public static string NewName(string fullName = "", string template = "", string profileName = "", string jobName = "", bool checkFileName = true, bool checkPath = false)
        {
            string res = template;
            string[] list = { "%DATE%", "%TIME%", "%ORIGNAME%", "%ORIGEXT%", "%JOB_NAME%", "%PROFILE%" };

            foreach (var s in list)
            {
                switch (s)
                {
                    case "%DATE%":
                        res = res.Replace(s, DateTime.Now.ToString("yyyy.MM.dd"));
                        break;
                    case "%TIME%":
                        res = res.Replace(s, DateTime.Now.ToString("HH.mm.ss.fff"));
                        break;
                    case "%ORIGNAME%":
                        res = res.Replace(s, Path.GetFileNameWithoutExtension(fullName));
                        break;
                    case "%ORIGEXT%":
                        res = res.Replace(s, Path.GetExtension(fullName).Replace(".", ""));
                        break;
                    case "%JOB_NAME%":
                        res = res.Replace(s, jobName);
                        break;
                    case "%PROFILE%":
                        res = res.Replace(s, profileName);
                        break;
                }
            }
            
            if (checkFileName)
            {
                // This also replaces directory separators, so callers wanting a relative path must
                // pass checkFileName false and checkPath true.
                res = Path.GetInvalidFileNameChars().Aggregate(res, (current, invalidChar) => current.Replace(invalidChar.ToString(), "_"));
            }
            if (checkPath)
            {
                res = Path.GetInvalidPathChars().Aggregate(res, (current, invalidChar) => current.Replace(invalidChar.ToString(), "_"));
            }

            return res;
        }

        /// <summary>
        /// The culture is applied to the current, job and both folder threads only when a Lang
        /// setting exists. Example: Lang "fr-FR" on a "de-AT" UI gives de-DE, "en-US" always gives
        /// en-US, and "de-DE" always gives de-DE.
        /// </summary>
        public static void StartProcessing()
        {
            JobThread = new Thread(Jobs.Start);
            CollectFoldersThread = new Thread(MonitoringFolderTime);
            CollectFoldersThreadEventFunc = new Thread(MonitoringFolderEventsOrBlock);
            InfoThread = new Thread(UpdateInfo);

            string currentUI = CultureInfo.CurrentUICulture.Name;

            if (Settings.ContainsKey("Lang"))
            {
                string lang = Settings["Lang"];
                CultureInfo ci = new CultureInfo(lang == "de-DE" || lang != "en-US" && currentUI.Substring(0, 2) == "de" ? "de-DE" : "en-US");
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
                JobThread.CurrentCulture = ci;
                JobThread.CurrentUICulture = ci;
                CollectFoldersThread.CurrentCulture = ci;
                CollectFoldersThread.CurrentUICulture = ci;
                CollectFoldersThreadEventFunc.CurrentCulture = ci;
                CollectFoldersThreadEventFunc.CurrentUICulture = ci;
            }

            JobThread.Start();
            CollectFoldersThread.Start();
            CollectFoldersThreadEventFunc.Start();
            InfoThread.Start();

            ThreadGc = new Thread(StartGc);
            ThreadGc.Start();
        }

        /// <summary>
        /// Rewrites the info file roughly every 5 seconds (10 × 500 ms), checking ShouldStop
        /// between the half-second sleeps so that stopping takes at most about half a second.
        /// </summary>
        private static void UpdateInfo()
        {
            while (true) {

                if (ShouldStop) {
                    break;
                }

                Xml.WriteInfo();

                for (int i=1;i<=10;i++) {

                    if (ShouldStop) {
                        break;
                    }
                        
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// The order matters: flags first so loops exit, then the dispatcher stops, then counters
        /// are copied into the jobs. A short pause comes before the final info write, and the
        /// dispatcher is cleared last, after its counters were read.
        /// </summary>
        public static void StopProcessing()
        {
            ShouldStop = true;
            Gcf.shouldStop = true;
            Jobs.Stop();

            UpdateJobCounters();
            Thread.Sleep(500);

            Xml.WriteInfo();
            Jobs.Clear();
        }

        /// <summary>
        /// Copies only positive dispatcher counters, matched by job name, onto the jobs; any
        /// exception is swallowed so stopping continues.
        /// </summary>
        private static void UpdateJobCounters()
        {
            try
            {
                foreach (var xmlJob in ListJobs)
                {
                    if (Jobs.Counters.ContainsKey(xmlJob.Name) && Jobs.Counters[xmlJob.Name] > 0)
                    {
                        xmlJob.Counter = Jobs.Counters[xmlJob.Name];
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Polls enabled time-based jobs (MonitoringMethod 0), sends the due ones to the dispatcher
        /// as one batch, and starts a folder collection pass. It then sleeps addSec + 1 seconds.
        /// </summary>
        private static void MonitoringFolderTime()
        {
            while (true)
            {
                int addSec = 0;

                if (ShouldStop) {
                    break;
                }

                DateTime dt = DateTime.Now;

                List<XmlJob> listReadyJobs = new List<XmlJob>();

                foreach (var job in ListJobs.Where(job => job.MonitoringMethod == 0 && job.Checked))
                {
                    if (job.ScanInterval)
                    {
                        // Interval jobs are due once PreviousScan plus TimeInterval minutes has
                        // been reached; e.g. last scan 10:00 and interval 15 make the job due from
                        // 10:15:00.
                        if ((job.PreviousScan.AddMinutes(job.TimeInterval) - dt).TotalSeconds <= 0)
                        {
                            job.PreviousScan = dt;
                            job.NextScan = dt.AddMinutes(job.TimeInterval).ToString("dd/MM/yyyy HH:mm");
                            listReadyJobs.Add(job);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(job.ScanDate))
                        {
                            // The scan date must match this exact invariant-culture pattern,
                            // otherwise ParseExact throws and ends this thread.
                            DateTime jobDateTime = DateTime.ParseExact(job.ScanDate, "M/d/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);

                            if (!job.IsDaily && !job.IsWeekly)
                            {
                                // One-shot jobs match at minute precision; addSec pushes the next
                                // poll past the end of this minute so the job cannot fire twice.
                                // Example: second 20 gives addSec 40, and the loop below sleeps 41
                                // seconds.
                                if (jobDateTime.ToString("dd.MM.yyyy HH:mm") == dt.ToString("dd.MM.yyyy HH:mm"))
                                {
                                    addSec = 60 - dt.Second;
                                    job.PreviousScan = dt;
                                    job.NextScan = "Never";

                                    listReadyJobs.Add(job);
                                }
                                else
                                {
                                    try
                                    {
                                        // Only a one-shot time more than 30 seconds ahead updates
                                        // the displayed next scan.
                                        if (jobDateTime > dt.AddSeconds(30))
                                        {
                                            job.PreviousScan = dt;
                                            job.NextScan = jobDateTime.ToString("dd.MM.yyyy HH:mm");
                                        }
                                    }
                                    catch { }
                                }
                            }
                            else if (job.IsDaily && jobDateTime.Hour == dt.Hour && jobDateTime.Minute == dt.Minute)
                            {
                                job.PreviousScan = dt;
                                job.NextScan = dt.AddDays(1).ToString("dd.MM.yyyy HH:mm");
                                listReadyJobs.Add(job);
                            }
                            else if (job.IsWeekly && jobDateTime.Hour == dt.Hour && jobDateTime.Minute == dt.Minute && jobDateTime.DayOfWeek == dt.DayOfWeek)
                            {
                                job.PreviousScan = dt;
                                job.NextScan = dt.AddDays(7).ToString("dd.MM.yyyy HH:mm");
                                listReadyJobs.Add(job);
                            }
                        }
                    }
                }

                if (listReadyJobs.Any())
                {
                    Jobs.CreateJobs(listReadyJobs);
                    Thread bg = new Thread(GcFolder);
                    bg.Start();
                }

                
                for (int w = 0; w<=addSec; w++) {
                    Thread.Sleep(1000);
                    if (ShouldStop) {
                        break;
                    }
                }
                   
            }
        }

        /// <summary>
        /// Starts one thread per enabled event or block job; each thread claims its own job through
        /// GetMonitoringFolder. This method then waits in 500 ms steps until all of them have
        /// exited, which happens after ShouldStop.
        /// </summary>
        private static void MonitoringFolderEventsOrBlock()
        {
            // The count is taken once, so jobs enabled or disabled later do not change the number
            // of watcher threads.
            int cntJobs = ListJobs.Count(job => job.MonitoringMethod > 0 && job.Checked);
            if (cntJobs > 0)
            {
                Thread[] th = new Thread[cntJobs];
                for (int i = 0; i < cntJobs; i++)
                {
                    th[i] = new Thread(ProcessEventFunction);
                    th[i].Start();
                }

                while (true)
                {
                    bool isStopped = true;

                    for (int i = 0; i < cntJobs; i++)
                    {
                        if (th[i].IsAlive)
                        {
                            isStopped = false;
                            break;
                        }
                    }

                    if (isStopped)
                    {
                        break;
                    }

                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Claims one unassigned event or block job and watches its input folder until ShouldStop.
        /// With no delay each file is dispatched straight from the watcher callback; with a delay,
        /// files are queued in fl and this loop takes at most one ready file every 500 ms.
        /// </summary>
        private static void ProcessEventFunction()
        {
            XmlJob xmljob = GetMonitoringFolder();

            if (xmljob != null)
            {
                FolderMonitorType fmt = FolderMonitorType.Event;
                int blockSize = 1000;

                // Method 2 watches in blocks of the job's BlockSize; any other non-zero method
                // watches events, with a block size of 1000.
                if (xmljob.MonitoringMethod == 2)
                {
                    fmt = FolderMonitorType.Block;
                    blockSize = xmljob.BlockSize;
                }

                List<string> folderToClear = new List<string> { xmljob.InFolder };
                string filter = "*.pdf,*.pfl";

                // A trigger job watches only *.rd files; otherwise a custom filter applies when
                // enabled, with a bare "*" widened to "*.*", and the default covers *.pdf and
                // *.pfl.
                if (xmljob.UseTrigger)
                {
                    filter = "*.rd";
                }
                else if (xmljob.UseFilter)
                {
                    if (xmljob.Filter == "*")
                    {
                        filter = "*.*";
                    }
                    else
                    {
                        filter = xmljob.Filter;
                    }
                }

                #region Параллельная обработка папки, с использованием задержки в секундах!!!

                Folder fl = new Folder();
                fl.ProcessingDelay = xmljob.DelaySeconds;
                fl.QueueClear();

                var parallelProcessing = new ParallelProcessing
                {
                    MaxThreads = 5,
                    MonitoredFolders = new[]
                    {
                        new FolderMonitor
                        {
                            MonitorType = fmt,
                            BlockSize = blockSize,
                            RootFolder = xmljob.InFolder,
                            Subfolders = xmljob.ParseSubfolders,
                            Filter = filter
                        }
                    },
                    ProcessingFunction = delegate(FolderMonitor monitoredFolder, string file)
                    {
                        if (xmljob.DelaySeconds == 0)
                        {
                            Jobs.CreateJobs(xmljob, file, "");
                            if (xmljob.DeleteFolderStructure)
                            {
                                Gcf.CreateJobs(folderToClear);
                            }
                        }
                        else
                        {
                            fl.QueueAddFile(file);
                        }
                    }
                };
                parallelProcessing.Start();

                while (true)
                {
                    if (ShouldStop)
                    {
                        // Also stops the folder collector shared by all jobs, not only this job's
                        // work.
                        Gcf.shouldStop = true; //Stop clear
                        parallelProcessing.Stop(500);
                        break;
                    }

                    if (fl.QueueHasFile())
                    {
                        Jobs.CreateJobs(xmljob, fl.QueueGetFile().FilePath, "");
                        if (xmljob.DeleteFolderStructure)
                        {
                            Gcf.CreateJobs(folderToClear);
                        }
                    }

                    Thread.Sleep(500);
                }
                    
                #endregion
            }
        }

        /// <summary>
        /// The lock together with the InWorking flag gives each caller a different job; once every
        /// job is claimed it returns null and the calling thread ends at once.
        /// </summary>
        private static XmlJob GetMonitoringFolder()
        {
            lock (ListJobs)
            {
                foreach (var job in ListJobs)
                {
                    if (job.Checked && !job.InWorking && job.MonitoringMethod != 0)
                    {
                        job.InWorking = true;
                        return job;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sizes the collector's threads by the number of enabled jobs with DeleteFolderStructure,
        /// which may be zero.
        /// </summary>
        private static void StartGc()
        {
            Gcf.shouldStop = false; 
            Gcf.MaxThreads = ListJobs.Count(job => job.DeleteFolderStructure && job.Checked);
            Gcf.Clear();
            Gcf.Start();
        }

        /// <summary>
        /// Queues the input folders of enabled time-based jobs that delete their folder structure;
        /// it runs on its own thread after each time-based batch.
        /// </summary>
        private static void GcFolder()
        {
            List<string> gcList = new List<string>();

            if (ListJobs != null)
            {
                foreach (var job in ListJobs)
                {
                    if (job.DeleteFolderStructure && job.Checked && job.MonitoringMethod == 0)
                    {
                        try
                        {
                            gcList.Add(job.InFolder);
                        }
                        catch { }
                    }
                }

                Gcf.CreateJobs(gcList);
            }
        }

        #region Служебка

        /// <summary>
        /// Returns trueIfExists for an existing folder without touching its permissions. A new
        /// folder counts as success only if the optional Everyone grant also succeeds, and any
        /// exception yields false.
        /// </summary>
        public static bool TryCreateDirectory(string dir, bool trueIfExists, bool everyOnePrivilege)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);

                    if (everyOnePrivilege)
                    {
                        if (AddEveryOnePrivilege(dir))
                        {
                            return true;
                        }

                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return trueIfExists;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds an Allow rule for the Everyone SID with Modify, Synchronize and Delete, inherited
        /// by subfolders and files; a platform without directory ACLs counts as success.
        /// </summary>
        private static bool AddEveryOnePrivilege(string dir)
        {
            try
            {
                DirectorySecurity ds = Directory.GetAccessControl(dir);
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                ds.AddAccessRule(
                    new FileSystemAccessRule(
                        everyone,
                        FileSystemRights.Modify | FileSystemRights.Synchronize | FileSystemRights.Delete,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow
                    )
                );
                Directory.SetAccessControl(dir, ds);
            }
            catch (PlatformNotSupportedException)
            {
                // No directory ACLs on this platform (Mono): nothing to grant.
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ensures the parent folder of dstFile exists, treating an existing folder as success.
        /// </summary>
        public static bool CreateDirectoryForFile(string dstFile, bool everyOnePrivilege)
        {
            return TryCreateDirectory(Path.GetDirectoryName(dstFile), true, everyOnePrivilege);
        }
        
        /// <summary>
        /// Any exception, such as an invalid path, is reported as false rather than thrown.
        /// </summary>
        private static bool FileExists(string file)
        {
            try
            {
                return File.Exists(file);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a non-empty path named an existing file that was deleted.
        /// </summary>
        private static bool DeleteFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Probes write access by creating a new file in the folder and deleting it; both steps
        /// must succeed.
        /// </summary>
        internal static bool IsDirectoryWritable(string path)
        {
            string testFileName = new Guid().ToString().TrimStart('{').TrimEnd('}') + ".dat";
            string testFile = Path.Combine(path, testFileName);

            if (!TryCreateFile(testFile)) {
                return false;
            }

            return DeleteFile(testFile);
        }

        /// <summary>
        /// Creates the parent folder, then creates and deletes the file itself, so it is only
        /// meaningful for a file that does not exist yet; an existing file makes CreateNew fail.
        /// </summary>
        private static bool IsFileWritable(string path, bool everyOnePrivilege)
        {
            try {
                if (!CreateDirectoryForFile(path, everyOnePrivilege)) {
                    return false;
                }

                if (!TryCreateFile(path)) {
                    return false;
                }

                return DeleteFile(path);

            }
            catch {
                return false;
            }
        }
        
        /// <summary>
        /// CreateNew never overwrites, so an existing file or any I/O error gives false.
        /// </summary>
        private static bool TryCreateFile(string path)
        {
            try {
                using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite)) {                    
                    f.Close();
                    return true;
                } 
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Copies file into backupsFolder under a name built from the current time with unpadded
        /// fields, e.g. 9:05:03 gives "…_9-5-3.xml". A second backup in the same second overwrites
        /// the first. It returns false when the file is missing, the folder cannot be made or the
        /// copy fails.
        /// </summary>
        public static bool MakeBackup(string file, string backupsFolder)
        {
            if (File.Exists(file))
            {
                if (TryCreateDirectory(backupsFolder, true, true)) 
                {
                    try
                    {
                        File.Copy(file, Path.Combine(backupsFolder, DateTime.Now.Year + "-" + DateTime.Now.Month + "-"
                                + DateTime.Now.Day + "_" + DateTime.Now.Hour + "-" + DateTime.Now.Minute + "-"
                                + DateTime.Now.Second + ".xml"), true);
                        return true;
                    }
                    catch { }
                }
            }

            return false;
        }

        #endregion
    }
}
