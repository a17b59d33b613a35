using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Service.Core.Properties;

namespace Service.Core
{
    /// <summary>
    /// One input file of a job. ProcessOneStep makes one attempt to sign it; the dispatcher runs
    /// it again after WaitingTime seconds until it is Finished, Stopped or out of attempts.
    /// </summary>
    public class Job
    {
        public enum JobStatus
        {
            Collected,
            Finished,
            Stopped
        }

        private readonly string inFolder;
        private readonly bool keepSubfolderStructureForOutFolder;
        private readonly string outFolder;
        private readonly bool useArchiveFolder;
        private readonly string archiveFolder;
        private readonly bool keepSubfolderStructureForArchive;
        private readonly string errorsFolder;

        #region Constructors
        public Job(
            string jobName,
            string inFolder,
            bool keepSubfolderStructureForOutFolder,
            string filePath,
            string outFolder,
            string template,
            bool useArchiveFolder,
            string archiveFolder,
            bool keepSubfolderStructureForArchive,
            string errorsFolder,
            int maxAttempts,
            int waitingTime,
            string profile,
            string pathTriggerFile)
        {
            this.JobName = jobName;
            this.inFolder = inFolder;
            this.keepSubfolderStructureForOutFolder = keepSubfolderStructureForOutFolder;
            this.FilePath = filePath;
            this.outFolder = outFolder;
            this.Template = template;
            this.useArchiveFolder = useArchiveFolder;
            this.archiveFolder = archiveFolder;
            this.keepSubfolderStructureForArchive = keepSubfolderStructureForArchive;
            this.errorsFolder = errorsFolder;
            this.MaxAttempts = maxAttempts;
            this.WaitingTime = waitingTime;
            this.Profile = profile;
            this.PathTriggerFile = pathTriggerFile;
            this.DateAndTime = File.GetLastWriteTime(filePath);
            this.CurrentFileName = Path.GetFileName(filePath);
        }
        #endregion

        #region Properties
        public JobStatus Status { get; set; } = JobStatus.Collected;
        public bool Working { get; set; }
        public int CountAttempts { get; set; }
        public int MaxAttempts { get; private set; }
        public int WaitingTime { get; private set; }
        public DateTime AllowedStartTime { get; set; }
        public string Template { get; private set; }
        /// <summary>
        /// -1 until the dispatcher assigns a number for %COUNTER%.
        /// </summary>
        public int Counter { get; set; } = -1;
        public string JobName { get; private set; }
        public int Id { get; set; }
        public string FilePath { get; private set; }
        public string PathTriggerFile { get; private set; }
        public string Profile { get; private set; }
        /// <summary>
        /// The reason of the last failed attempt.
        /// </summary>
        public string Error { get; set; } = "";
        public string TempFile { get; private set; } = "";
        /// <summary>
        /// The records of this file that the dispatcher logs once it is finished or stopped.
        /// </summary>
        public List<ErrorRecord> events = new List<ErrorRecord>();
        public DateTime DateAndTime { get; private set; }
        public string CurrentFileName { get; private set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Signs a copy of the file with the job's profile, writes the result into the output
        /// folder and archives or deletes the input. A failure counts an attempt; the last one
        /// moves the input into the errors folder, when the job has one.
        /// </summary>
        public void ProcessOneStep()
        {
            try
            {
                if (string.IsNullOrEmpty(this.TempFile))
                {
                    string tempFolder = Path.Combine(Path.GetTempPath(), "GalviVel", Resources.AppName);
                    Directory.CreateDirectory(tempFolder);
                    this.TempFile = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(this.FilePath));
                }
                File.Copy(this.FilePath, this.TempFile, true);

                string profileText = File.ReadAllText(Path.Combine(JDispatcher.ProfilesFolder, this.Profile + ".xml"));

                byte[] document = File.ReadAllBytes(this.TempFile);
                byte[] signed;
                // One call at a time: Mono's WCF client opens its channel and fills its caches on
                // first use, which is not safe across threads.
                lock (Main.Client)
                {
                    Main.Client.InnerChannel.OperationTimeout = TimeSpan.FromSeconds(JDispatcher.ProcessingTimeout);
                    signed = Main.Client.SignPDF(document, profileText);
                }

                string outFile = FreeName(Path.Combine(FolderFor(this.outFolder, this.keepSubfolderStructureForOutFolder), OutName()));
                Main.CreateDirectoryForFile(outFile, true);
                File.WriteAllBytes(outFile, signed);

                string action = Resources.InputDeleted;
                if (this.useArchiveFolder == true)
                {
                    MoveInput(this.archiveFolder, this.keepSubfolderStructureForArchive);
                    action = Resources.FileMovedToArchive;
                }
                else
                {
                    File.Delete(this.FilePath);
                }

                this.events.Add(NewRecord(2, "INFO", Resources.FileSigned, "", action, outFile));
                this.Status = JobStatus.Finished;
            }
            catch (Exception ex)
            {
                this.CountAttempts++;
                this.Error = Resources.FileNotSigned + ": " + ex.Message;

                if (this.CountAttempts >= this.MaxAttempts && string.IsNullOrWhiteSpace(this.errorsFolder) == false)
                {
                    try
                    {
                        string errorFile = MoveInput(this.errorsFolder, true);
                        this.events.Add(NewRecord(1, "ERROR", Resources.FileNotSigned, ex.Message, Resources.FileMovedToErrors, errorFile));
                        this.Status = JobStatus.Stopped;
                    }
                    catch (Exception exMove)
                    {
                        this.Error += " " + exMove.Message;
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The output name: the template's, with %COUNTER% replaced by Counter and the input's
        /// extension added, or else the input's own name.
        /// </summary>
        private string OutName()
        {
            if (string.IsNullOrEmpty(this.Template))
            {
                return this.CurrentFileName;
            }

            string template = this.Template.Replace("%COUNTER%", this.Counter.ToString(CultureInfo.InvariantCulture));
            return Main.NewName(this.FilePath, template, this.Profile, this.JobName) + Path.GetExtension(this.FilePath);
        }

        /// <summary>
        /// With AutoNumber, a name that exists becomes the first free name_1.ext, name_2.ext...;
        /// without, it is kept and the file is overwritten.
        /// </summary>
        private static string FreeName(string path)
        {
            if (JDispatcher.AutoNumber == false || File.Exists(path) == false)
            {
                return path;
            }

            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);

            for (int i = 1; ; i++)
            {
                string numbered = Path.Combine(folder, name + "_" + i + ext);
                if (File.Exists(numbered) == false)
                {
                    return numbered;
                }
            }
        }

        /// <summary>
        /// The target folder, below the input's subfolder path under the input folder when the
        /// structure is kept.
        /// </summary>
        private string FolderFor(string folder, bool keepSubfolderStructure)
        {
            string root = this.inFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string inputFolder = Path.GetDirectoryName(this.FilePath);

            if (keepSubfolderStructure && inputFolder.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(folder, inputFolder.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }

            return folder;
        }

        /// <summary>
        /// Moves the input into the folder, replacing a file of the same name there.
        /// </summary>
        private string MoveInput(string folder, bool keepSubfolderStructure)
        {
            string target = Path.Combine(FolderFor(folder, keepSubfolderStructure), this.CurrentFileName);
            Main.CreateDirectoryForFile(target, true);

            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(this.FilePath, target);

            return target;
        }

        private ErrorRecord NewRecord(int typeMessage, string keyword, string shortText, string errorMessage, string action, string endFolderPath)
        {
            return new ErrorRecord()
            {
                TypeMessage = typeMessage,
                DateTime = DateTime.Now.ToString(CultureInfo.CurrentCulture),
                ErrorKeyword = keyword,
                ShortText = shortText,
                InFilePath = this.FilePath,
                JobName = this.JobName,
                Id = this.Id,
                Profile = this.Profile,
                ErrorMessage = errorMessage,
                Action = action,
                EndFolderPath = endFolderPath
            };
        }
        #endregion
    }
}
