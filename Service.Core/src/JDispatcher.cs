/*
 * Queues file-processing jobs found in input folders and runs them on a pool of worker threads,
 * with retries, optional numbering and logging. CreateJobs builds jobs in one of two ways and
 * stores them in a dictionary keyed by file path. It can scan configured folders, optionally only
 * those holding an .rd trigger file, with date filtering and sorting. It can also work from a
 * single file path. Start launches a collector thread that starts NumThreads workers; each worker
 * takes the first ready job from GetNextJob, runs one step of it, then removes it, schedules a
 * retry or logs its error. Trigger files are deleted only when no queued job still names them.
 * Stop raises a shared flag and blocks until the collector and, through it, every worker has
 * ended, after which the last job id is saved to the registry for the next Start.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Model.Base.COM;
using Microsoft.Win32;
using Service.Core.Properties;

namespace Service.Core
{
    /// <summary>
    /// Jobs, Counters, _employerFiles and errors are shared between the caller's threads, the
    /// collector and the workers, and each is locked on itself; where both are taken together,
    /// _employerFiles is locked before Jobs.
    /// </summary>
    public class JDispatcher
    {
        /// <summary>
        /// Сюда собирается список создаваемых заданий
        /// </summary>
        private Dictionary<string, Job> Jobs = new Dictionary<string, Job>();
        /// <summary>
        /// Next counter value for each job name: seeded once by AddStartedCounter, then read and
        /// incremented by GetNextJob when a job's template asks for %COUNTER%.
        /// </summary>
        internal Dictionary<string, int> Counters = new Dictionary<string, int>();
        /// <summary>
        /// Ошибки обработки
        /// </summary>
        private List<ErrorRecord> errors = new List<ErrorRecord>();
        /// <summary>
        /// Trigger (.rd) files seen so far, keyed by path with their last write time; a path
        /// already in here is not searched again by the single-file CreateJobs.
        /// </summary>
        private Dictionary<string, EmployerFile> _employerFiles = new Dictionary<string, EmployerFile>();

        public bool IsUsingLog { get; set; }
        public string LogPath { get; set; }
        /// <summary>
        /// 0 logs every record type; any other value logs only records whose type equals it.
        /// </summary>
        public int LogType { get; set; }


        /// <summary>
        /// Local path to profiles folder
        /// </summary>
        public static string ProfilesFolder { get; set; }
        /// <summary>
        /// Использовать ли автонумерацию
        /// </summary>
        public static bool AutoNumber { get; set; }
        
        internal static int ProcessingTimeout { get; set; }

        private int _numThreads;
        /// <summary>
        /// A stored value of zero or less reads as one worker.
        /// </summary>
        public int NumThreads
        {
            get
            {
                if (_numThreads > 0)
                {
                    return _numThreads;
                }
                else
                {
                    return 1;
                }
            }
            set
            {
                _numThreads = value;
            }
        }

        /// <summary>
        /// Records a trigger path with its last write time. A second registration of the same path
        /// throws inside Add and is swallowed, so the first entry stays.
        /// </summary>
        private void RegisterEmployerFile(string path)
        {
            try
            {
                var f = new EmployerFile(path, File.GetLastWriteTime(path));
                lock (_employerFiles)
                {
                    _employerFiles.Add(path, f);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Deletes a trigger file only when it still exists and no job in Jobs names it as its
        /// trigger. Attributes are reset first so a read-only file can be deleted. A blank path, as
        /// carried by jobs without a trigger, does nothing, and a failed delete leaves the path
        /// registered.
        /// </summary>
        private void DeleteEmployerFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) == false && File.Exists(path) == true)
            {
                // Holding both locks keeps another thread from adding a job for this trigger
                // between the check and the delete.
                lock (_employerFiles)
                lock (Jobs)
                {
                    if (Jobs.Any(x => x.Value?.PathTriggerFile == path) == false)
                    {
                        try
                        {
                            File.SetAttributes(path, FileAttributes.Normal);
                            File.Delete(path);
                            // Monitor lets a thread re-enter a lock it already holds, so this does
                            // not block.
                            lock (_employerFiles)
                            {
                                _employerFiles.Remove(path);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Extensions the single-file CreateJobs accepts, compared after lowercasing.
        /// </summary>
        private string[] allowedExts = new string[] { ".pdf" };
        /// <summary>
        /// Set by Stop and polled by each worker at the top of its loop.
        /// </summary>
        private bool _shouldStop;
        private Thread collectFilesThread;

        public bool GetShouldStop
        {
            get
            {
                return _shouldStop;
            }
        }

        /// <summary>
        /// Scans Jobs in enumeration order and claims the first job that is idle, not stopped,
        /// under its attempt limit, and either never tried or past its AllowedStartTime. Working is
        /// set under the Jobs lock, so two workers never get the same job. Returns null when
        /// nothing is ready.
        /// </summary>
        internal Job GetNextJob()
        {
            lock (Jobs)
            {
                foreach (Job item in Jobs.Values)
                {
                    if (item.Working == false && item.Status != Job.JobStatus.Stopped)
                    {
                        // Example: a job with CountAttempts 2 and AllowedStartTime 12:00:30 is
                        // skipped at 12:00:10 and eligible from 12:00:30; a job with CountAttempts
                        // 0 is eligible at once.
                        if ((item.CountAttempts > 0 && item.AllowedStartTime <= DateTime.Now) || item.CountAttempts == 0)
                        {
                            if (item.CountAttempts < item.MaxAttempts)
                            {
                                // A number is drawn only while Counter is -1 and Counter stays set
                                // afterwards, so retries reuse it. Example: with Counters[name] at
                                // 5, the first job claimed gets 5 and the counter moves to 6. Both
                                // CreateJobs overloads seed Counters[JobName] before queueing, so
                                // the key exists here.
                                if (item.Template.Contains("%COUNTER%") && item.Counter == -1)
                                {
                                    lock(this.Counters)
                                    {
                                        item.Counter = Counters[item.JobName];
                                        Counters[item.JobName] = Counters[item.JobName] + 1;
                                    }
                                }
                                
                                // Each claim stamps the current ProcessId.Id; that value is
                                // written back to the registry when CollectFiles ends.
                                item.Id = ProcessId.Id;
                                item.Working = true;                                
                                return item;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes by file path, the same key AddJob and CreateJobs use.
        /// </summary>
        internal void RemoveJob(Job job)
        {
            lock (Jobs)
            {
                Jobs.Remove(job.FilePath);
            }
        }

        /// <summary>
        /// Each call starts a new collector thread, which in turn starts its own workers.
        /// </summary>
        public void Start()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GalviVel", Resources.AppName);
            try
            {
                // Removes the application's temp folder with its contents; a missing folder or a
                // locked file throws, and that exception is ignored.
                Directory.Delete(path, true);
            }
            catch
            { }
            
            using (var regKey = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                // Restores the job id saved by the last CollectFiles run, starting at 1 when none
                // is stored.
                ProcessId.Id = Convert.ToInt32(regKey.GetValue("LastJobID", 1));
            }
            collectFilesThread = new Thread(CollectFiles);
            // The culture is copied so the collector and, through it, the workers format dates and
            // numbers as the calling thread does.
            collectFilesThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            collectFilesThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            collectFilesThread.Start();
        }

        /// <summary>
        /// Blocks, polling every 100 ms, until the collector ends. The collector ends only after
        /// every worker has exited, and a worker exits only after finishing its current step. The
        /// flag is cleared afterwards so a later Start runs normally.
        /// </summary>
        public void Stop()
        {
            _shouldStop = true;
            if (collectFilesThread != null)
            {
                while (collectFilesThread.IsAlive == true)
                {
                    Thread.Sleep(100);
                }
            }
            _shouldStop = false;
        }

        /// <summary>
        /// Drops every queued job, including ones a worker is running; the trigger files they name
        /// are not touched here.
        /// </summary>
        public void Clear()
        {
            lock (Jobs)
            {
                Jobs.Clear();
            }
        }

        /// <summary>
        /// Runs on the collector thread. It starts the workers, polls twice a second until none is
        /// alive, then saves ProcessId.Id for the next Start.
        /// </summary>
        private void CollectFiles()
        {
            Thread[] threads = new Thread[NumThreads];
            for (int i = 0; i < NumThreads; i++)
            {
                threads[i] = new Thread(ProcessJobs);
                threads[i].CurrentCulture = Thread.CurrentThread.CurrentCulture;
                threads[i].CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                threads[i].Start();
            }

            bool processingStop;
            while(true)
            {
                processingStop = true;
                for (int i = 0; i < NumThreads; i++)
                {
                    if (threads[i].IsAlive == true)
                    {
                        processingStop = false;
                        break;
                    }
                }
                if (processingStop == true)
                {
                    break;
                }
                
                Thread.Sleep(500);
            }

            using (var regKey = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
            {
                regKey.SetValue("LastJobID", ProcessId.Id);
            }
        }
        /// <summary>
        /// Builds jobs for each configured entry and merges them into Jobs. With UseTrigger, only
        /// folders holding an .rd file are scanned and each job remembers its trigger; otherwise
        /// InFolder is scanned directly. Every file a filter matches becomes a job, with no check
        /// against allowedExts.
        /// </summary>
        public void CreateJobs(List<XmlJob> listJobs)
        {
            if (listJobs.Any() == false)
            {
                return;
            }
            //Если мы все соберем в словарь, а потом отсортируем, то словарь потеряет свой порядок, поэтому 
            //соберем задания во временный словарь, отсортируем, и сольем в основной
            Dictionary<string, Job> dJobs = new Dictionary<string, Job>();
            foreach(XmlJob item in listJobs)
            {
                // Only the first Counter value given for a name takes effect; later calls for the
                // same name leave the running counter alone.
                AddStartedCounter(item.Name, item.Counter);

                //Фильтры в строку записаны через запятую, надо создать массив с каждым фильтром
                string[] filters = item.Filter.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                List<Job> list = new List<Job>();

                if (item.UseTrigger == true)
                {
                    // This search runs outside any try, so an exception from Directory.GetFiles,
                    // such as a missing InFolder, leaves CreateJobs and skips the final merge for
                    // all entries.
                    string[] employerFiles = Directory.GetFiles(item.InFolder, "*.rd", item.ParseSubfolders == false ?
                        SearchOption.TopDirectoryOnly :
                        SearchOption.AllDirectories);
                    foreach (string employerFile in employerFiles)
                    {
                        this.RegisterEmployerFile(employerFile);
                        int countBefore = list.Count;
                        foreach (string filter in filters)
                        {
                            // Each trigger scans its own directory. With ParseSubfolders on, a
                            // parent trigger also picks up files under a nested trigger's folder,
                            // so the same path can appear twice in list.
                            AddFilesToList(
                                item.Name,
                                ref list,
                                Path.GetDirectoryName(employerFile),
                                item.KeepSubfolderStructureForOutFolder,
                                item.OutFolder,
                                filter,
                                item.ParseSubfolders,
                                item.UseArchiveFolder,
                                item.ArchiveFolder,
                                item.KeepSubfolderStructureForArchive,
                                item.UseTemplate,
                                item.Template,
                                item.ErrorsFolder,
                                item.MaxAttempts,
                                item.WaitingTime,
                                item.Profile,
                                employerFile);
                        }
                        // A trigger whose folder gave no files has nothing to release.
                        if (list.Count == countBefore)
                        {
                            this.DeleteEmployerFile(employerFile);
                        }
                    }
                }
                else
                {
                    foreach (string filter in filters)
                    {
                        AddFilesToList(
                            item.Name, 
                            ref list, 
                            item.InFolder, 
                            item.KeepSubfolderStructureForOutFolder,
                            item.OutFolder, 
                            filter, 
                            item.ParseSubfolders,
                            item.UseArchiveFolder,
                            item.ArchiveFolder,
                            item.KeepSubfolderStructureForArchive,
                            item.UseTemplate,
                            item.Template,
                            item.ErrorsFolder,
                            item.MaxAttempts,
                            item.WaitingTime,
                            item.Profile,
                            "");
                    }
                }
                FilterFiles(
                    ref list, 
                    item.SelectCreatedFrom, 
                    item.CreatedFrom, 
                    item.SelectCreatedTo, 
                    item.CreatedTo, 
                    item.SelectModifiedFrom, 
                    item.ModifiedFrom, 
                    item.SelectModifiedTo,
                    item.ModifiedTo);


                SortList(ref list, item.KindOfSort, item.Ascending);
                foreach (Job job in list)
                {
                    lock (Jobs)
                    {
                        // A path already queued is not duplicated. An idle entry is reset to a
                        // fresh collected state with its full attempt count, which also revives a
                        // job that had stopped or used up its attempts. An entry a worker is
                        // running is left alone.
                        if (Jobs.ContainsKey(job.FilePath))
                        {
                            if (Jobs[job.FilePath].Working == true)
                            {
                                continue;
                            }
                            Jobs[job.FilePath].Error = "";
                            Jobs[job.FilePath].CountAttempts = 0;
                            Jobs[job.FilePath].Status = Job.JobStatus.Collected;

                        }
                        else
                        {
                            try
                            {
                                // A path matched twice, for example by filters "*.pdf,a*.pdf" both
                                // hitting a.pdf, throws on the second Add; the exception is
                                // swallowed and the first job is kept.
                                dJobs.Add(job.FilePath, job);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            try
            {
                lock (Jobs)
                {
                    // Appends the new jobs after the existing ones so the sorted order carries
                    // into the dictionary's enumeration order, which GetNextJob follows. Jobs is
                    // refilled in place, as it is also the lock, and a path queued meanwhile by a
                    // file event keeps its job.
                    var merged = Jobs
                    .Concat(dJobs.Where(x => Jobs.ContainsKey(x.Key) == false))
                    .ToList();
                    Jobs.Clear();
                    merged.ForEach(x => Jobs.Add(x.Key, x.Value));
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Queues work for one file path. A .pdf becomes one job without a trigger. An .rd trigger
        /// has its directory searched with the entry's filters, and each matching .pdf is queued
        /// with that trigger recorded.
        /// </summary>
        public void CreateJobs(XmlJob xmljob, string file, string triggerFile = "")
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                return;
            }
            string filter = xmljob.Filter;

            string fileExt = "";
            // Any exception while reading the extension drops the path without further work.
            try
            {
                fileExt = Path.GetExtension(file).ToLower();
            }
            catch
            {
                return;
            }

            if (Path.GetExtension(file).ToLower() == ".rd")
            {
                lock (_employerFiles)
                {
                    // A trigger already registered is ignored, so repeated calls for the same .rd
                    // file do not queue its folder twice.
                    if (_employerFiles.ContainsKey(file) == false)
                    {
                        this.RegisterEmployerFile(file);
                        string[] files = null;
                        try
                        {
                            // Each comma-separated filter is searched in the trigger's directory.
                            // Any exception leaves files null, which is handled like no match and
                            // leads to the trigger's deletion.
                            files = filter.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .SelectMany(f => Directory.GetFiles(Path.GetDirectoryName(file), f, xmljob.ParseSubfolders == false ?
                                    SearchOption.TopDirectoryOnly :
                                    SearchOption.AllDirectories))
                                .ToArray();
                        }
                        catch
                        {
                        }

                        if (files != null && files.Any() == true)
                        {
                            foreach (string item in files)
                            {
                                if (string.IsNullOrWhiteSpace(item))
                                {
                                    continue;
                                }

                                string ext = "";
                                try
                                {
                                    ext = Path.GetExtension(item).ToLower();
                                }
                                catch
                                {
                                    continue;
                                }

                                // Only extensions listed in allowedExts are queued, whatever the
                                // filters matched.
                                if (this.allowedExts.Contains(ext))
                                {
                                    Job job = new Job(
                                xmljob.Name,
                                xmljob.InFolder,
                                xmljob.KeepSubfolderStructureForOutFolder,
                                item,
                                xmljob.OutFolder,
                                xmljob.UseTemplate == true ? xmljob.Template : "",
                                xmljob.UseArchiveFolder,
                                xmljob.ArchiveFolder,
                                xmljob.KeepSubfolderStructureForArchive,
                                xmljob.ErrorsFolder,
                                xmljob.MaxAttempts,
                                xmljob.WaitingTime,
                                xmljob.Profile,
                                file);


                                    // The counter is seeded before the job becomes visible to
                                    // GetNextJob, which reads Counters[JobName].
                                    this.AddStartedCounter(xmljob.Name, xmljob.Counter);
                                    this.AddJob(job);
                                }
                            }
                            return;
                        }
                        // Nothing matched, so the trigger is deleted at once unless a queued job
                        // already names it.
                        this.DeleteEmployerFile(file);
                    }
                }
            }
            else if (this.allowedExts.Contains(fileExt))
            {
                // Unlike the list overload, an existing job for this path is not reset, because
                // AddJob swallows the duplicate Add.
                Job job = new Job(
                                xmljob.Name,
                                xmljob.InFolder,
                                xmljob.KeepSubfolderStructureForOutFolder,
                                file,
                                xmljob.OutFolder,
                                xmljob.UseTemplate == true ? xmljob.Template : "",
                                xmljob.UseArchiveFolder,
                                xmljob.ArchiveFolder,
                                xmljob.KeepSubfolderStructureForArchive,
                                xmljob.ErrorsFolder,
                                xmljob.MaxAttempts,
                                xmljob.WaitingTime,
                                xmljob.Profile,
                                "");

                this.AddStartedCounter(xmljob.Name, xmljob.Counter);
                this.AddJob(job);
            }
        }

        /// <summary>
        /// Seeds a name's counter. Add throws on an existing name and the exception is swallowed,
        /// so a counter already in use keeps counting.
        /// </summary>
        private void AddStartedCounter(string name,  int value)
        {
            lock (this.Counters)
            {
                try
                {
                    this.Counters.Add(name, value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Queues a job only if its file still exists. A path already in Jobs keeps its current
        /// job, since the duplicate Add throws and is swallowed.
        /// </summary>
        private void AddJob(Job job)
        {
            lock (Jobs)
            {
                try
                {
                    if (File.Exists(job.FilePath) == true)
                    {
                        Jobs.Add(job.FilePath, job);
                    }
                }
                catch
                {   
                }
            }
        }
        /// <summary>
        /// Appends one job per file matched by a single filter, and a search that throws, for
        /// instance on a missing folder, adds nothing. The template is passed only when
        /// useTemplateForTheFileName is set; otherwise an empty string is passed.
        /// </summary>
        private void AddFilesToList(
            string jobName,
            ref List<Job> list,
            string pathToInputFolder,
            bool keepSubfolderStructure,
            string pathToOutputFolder,
            string filter,
            bool processSubfolders,
            bool useArchiveFolder,
            string pathArchiveFolder,
            bool keepSubfolderStructureForArchive,
            bool useTemplateForTheFileName,
            string template,
            string pathToErrorsFolder,
            int maxAttempts,
            int waitingTime,
            string profile,
            string triggerFile)
        {
            string[] files = null;
            try
            {
                files = Directory.GetFiles(pathToInputFolder, filter, processSubfolders == false ?
                    SearchOption.TopDirectoryOnly :
                    SearchOption.AllDirectories);
            }
            catch
            {
            }
            if (files != null)
            {
                foreach (string item in files)
                {
                    Job job = new Job(
                        jobName,
                        pathToInputFolder,
                        keepSubfolderStructure,
                        item,
                        pathToOutputFolder,
                        useTemplateForTheFileName == true ? template : "",
                        useArchiveFolder,
                        pathArchiveFolder,
                        keepSubfolderStructureForArchive,
                        pathToErrorsFolder,
                        maxAttempts,
                        waitingTime,
                        profile,
                        triggerFile);

                    //только добавляем
                    try
                    {
                        list.Add(job);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Removes jobs whose file creation or last write time falls outside the selected bounds.
        /// Bounds and file times are cut to whole minutes, and both ends are inclusive. Example:
        /// with createdTo 10:30:45, a file created 10:30:59 compares as 10:30 and stays, while one
        /// created 10:31:00 is removed.
        /// </summary>
        private static void FilterFiles(
            ref List<Job> list,
            bool selectCreatedFrom,
            DateTime createdFrom,
            bool selectCreatedTo,
            DateTime createdTo,
            bool selectModifiedFrom,
            DateTime modifiedFrom,
            bool selectModifiedTo,
            DateTime modifiedTo)
        {
            createdFrom = DeleteSeconds(createdFrom);
            createdTo = DeleteSeconds(createdTo);
            modifiedFrom = DeleteSeconds(modifiedFrom);
            modifiedTo = DeleteSeconds(modifiedTo);

            for (int i = 0; i < list.Count; i++)
            {
                if (selectCreatedFrom | selectCreatedTo)
                {
                    DateTime ct = File.GetCreationTime(list[i].FilePath);
                    ct = new DateTime(ct.Year, ct.Month, ct.Day, ct.Hour, ct.Minute, 0);
                    if (selectCreatedFrom && DateTime.Compare(ct, createdFrom) < 0)
                    {
                        // After RemoveAt the next item moves into slot i, so i is stepped back to
                        // examine it; continue skips the remaining checks for the removed item.
                        list.RemoveAt(i);
                        i--;
                        continue;
                    }
                    if (selectCreatedTo && DateTime.Compare(ct, createdTo) > 0)
                    {
                        list.RemoveAt(i);
                        i--;
                        continue;
                    }
                }
                if (selectModifiedFrom | selectModifiedTo)
                {
                    DateTime mt = File.GetLastWriteTime(list[i].FilePath);
                    mt = new DateTime(mt.Year, mt.Month, mt.Day, mt.Hour, mt.Minute, 0);
                    if (selectModifiedFrom && DateTime.Compare(mt, modifiedFrom) < 0)
                    {
                        list.RemoveAt(i);
                        i--;
                        continue;
                    }
                    if (selectModifiedTo && DateTime.Compare(mt, modifiedTo) > 0)
                    {
                        list.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Drops seconds and any fraction below them; the resulting DateTime has Kind Unspecified.
        /// </summary>
        private static DateTime DeleteSeconds(DateTime dTime)
        {
            return new DateTime(dTime.Year, dTime.Month, dTime.Day, dTime.Hour, dTime.Minute, 0);
        }

        /// <summary>
        /// Kind 0 sorts by DateAndTime and kind 1 by CurrentFileName with string.CompareTo, which
        /// compares culture-sensitively. Any other value keeps the order the searches produced. The
        /// resulting order becomes the dispatch order once merged into Jobs.
        /// </summary>
        private void SortList(ref List<Job> list, int kindOfSort, bool ascending)
        {
            switch (kindOfSort)
            {
                case 0:
                    if (ascending == true)
                    {
                        list.Sort((x, y) => x.DateAndTime.CompareTo(y.DateAndTime));
                    }
                    else
                    {
                        list.Sort((x, y) => y.DateAndTime.CompareTo(x.DateAndTime));
                    }
                    break;
                case 1:
                    if (ascending == true)
                    {
                        list.Sort((x, y) => x.CurrentFileName.CompareTo(y.CurrentFileName));
                    }
                    else
                    {
                        list.Sort((x, y) => y.CurrentFileName.CompareTo(x.CurrentFileName));
                    }
                    break;
            }
        }
        /// <summary>
        /// Worker loop: runs until the stop flag is seen, sleeping a second when no job is ready.
        /// Otherwise it advances the claimed job by one step and settles the outcome.
        /// </summary>
        private void ProcessJobs()
        {
            while (true)
            {
                if (_shouldStop == true)
                {
                    break;
                }
                Job job = GetNextJob();
                if (job == null)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    job.ProcessOneStep();
                    // A finished or stopped job logs its collected events and loses its temp file.
                    // Only a finished job leaves Jobs. A stopped one stays, is skipped by
                    // GetNextJob until CreateJobs resets it, and so keeps its trigger file,
                    // because DeleteEmployerFile spares any trigger a job still names.
                    if (job.Status == Job.JobStatus.Stopped || job.Status == Job.JobStatus.Finished)
                    {
                        foreach(var item in job.events)
                        {
                            this.AddError(item);
                        }
                        try
                        {
                            File.Delete(job.TempFile);
                        }
                        catch { }
                        if (job.Status != Job.JobStatus.Stopped)
                        {
                            RemoveJob(job);
                        }
                        this.DeleteEmployerFile(job.PathTriggerFile);
                    }
                    else
                    {
                        //объект обработан и больше не обрабатывается
                        //Удаляем объект из диалога и пишем в лог
                        if (job.CountAttempts >= job.MaxAttempts)
                        {
                            // A job out of attempts stays in Jobs, but GetNextJob no longer
                            // returns it; its error, if any, is logged as type 1.
                            if (!string.IsNullOrWhiteSpace(job.Error))
                            {
                                AddError(job, 1);
                            }
                        }
                        else
                        {
                            //если объект не обработан, то меняем его статус на ошибочный.
                            //После установленного времени он попадет в список на обработку
                            if (job.CountAttempts < job.MaxAttempts)
                            {
                                lock (Jobs)
                                {
                                    // Example: WaitingTime 30 at 12:00:00 makes the job eligible
                                    // again from 12:00:30.
                                    Jobs[job.FilePath].AllowedStartTime = DateTime.Now.AddSeconds(job.WaitingTime);
                                    Jobs[job.FilePath].CountAttempts = job.CountAttempts;
                                }
                            }
                        }
                    }
                    // The job is released only after its outcome is recorded, so another worker
                    // cannot claim it with a stale AllowedStartTime.
                    job.Working = false;
                }
            }
        }
        /// <summary>
        /// Добавление ошибки к журналу
        /// </summary>
        /// <param name="job">Задание на обработку файла</param>
        /// <param name="type">Тип ошибки</param>
        private void AddError(Job job, int type)
        {
            // Writes only when IsUsingLog is on and LogType is 0 or equals type. The job's Error
            // is cleared only when a record was written; otherwise it keeps its text.
            if (this.IsUsingLog)
            {
                if (this.LogType == 0 || this.LogType == type)
                {
                    // The errors lock also serializes the workers' writes to the log file.
                    lock (errors)
                    {
                        ErrorRecord err = new ErrorRecord()
                        {
                            TypeMessage = 1,
                            DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                            ErrorKeyword = "ERROR",
                            ShortText = job.Error,
                            InFilePath = job.FilePath,
                            JobName = job.JobName,
                            Id = job.Id,
                            Profile = job.Profile,
                            ErrorMessage = "",
                            Action = "",
                            EndFolderPath = ""
                        };

                        errors.Add(err);
                        Log.AddRecord(this.LogPath, err.FullDescription);
                        job.Error = "";
                    }
                }
            }
        }

        private void AddError(ErrorRecord err)
        {
            // Uses the same filter as the job overload, applied to the record's own TypeMessage;
            // records are stored and written as given.
            if (this.IsUsingLog)
            {
                if (this.LogType == 0 || this.LogType == err.TypeMessage)
                {
                    lock (errors)
                    {
                        errors.Add(err);
                        Log.AddRecord(this.LogPath, err.FullDescription);
                    }
                }
            }
        }

    }
}
