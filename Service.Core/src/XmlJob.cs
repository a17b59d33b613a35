using System;

namespace Service.Core
{
    /// <summary>
    /// One job's settings as the settings file holds them, one element per property. XML fills
    /// them by name; a missing element keeps the default given here.
    /// </summary>
    public class XmlJob
    {
        #region Identity
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public bool Checked { get; set; }
        /// <summary>
        /// Set at run time once a monitoring thread has claimed the job.
        /// </summary>
        public bool InWorking { get; set; }
        #endregion

        #region Folders
        public string InFolder { get; set; } = "";
        public string OutFolder { get; set; } = "";
        public string ErrorsFolder { get; set; } = "";
        public string ArchiveFolder { get; set; } = "";
        public bool UseArchiveFolder { get; set; }
        public bool KeepSubfolderStructureForOutFolder { get; set; }
        public bool KeepSubfolderStructureForArchive { get; set; }
        public bool ParseSubfolders { get; set; }
        public bool DeleteFolderStructure { get; set; }
        #endregion

        #region Files and signing
        /// <summary>
        /// Comma-separated wildcards, for example "*.pdf,*.pfl".
        /// </summary>
        public string Filter { get; set; } = "";
        public bool UseFilter { get; set; }
        public bool UseTrigger { get; set; }
        public bool UseTemplate { get; set; }
        public string Template { get; set; } = "";
        public string Profile { get; set; } = "";
        public int Counter { get; set; }
        public int MaxAttempts { get; set; } = 1;
        /// <summary>
        /// Seconds before a failed file is tried again.
        /// </summary>
        public int WaitingTime { get; set; }
        #endregion

        #region Monitoring
        /// <summary>
        /// 0 on a schedule, 1 on file events, 2 in blocks of BlockSize files.
        /// </summary>
        public int MonitoringMethod { get; set; }
        public int BlockSize { get; set; }
        public int DelaySeconds { get; set; }
        public bool ScanInterval { get; set; }
        /// <summary>
        /// Minutes between two scans when ScanInterval is set.
        /// </summary>
        public int TimeInterval { get; set; }
        public DateTime PreviousScan { get; set; }
        public string NextScan { get; set; } = "";
        public string ScanDate { get; set; } = "";
        public bool IsDaily { get; set; }
        public bool IsWeekly { get; set; }
        #endregion

        #region Date filters and sort
        public bool SelectCreatedFrom { get; set; }
        public DateTime CreatedFrom { get; set; }
        public bool SelectCreatedTo { get; set; }
        public DateTime CreatedTo { get; set; }
        public bool SelectModifiedFrom { get; set; }
        public DateTime ModifiedFrom { get; set; }
        public bool SelectModifiedTo { get; set; }
        public DateTime ModifiedTo { get; set; }
        /// <summary>
        /// 0 by last write time, 1 by file name, any other value in scan order.
        /// </summary>
        public int KindOfSort { get; set; }
        public bool Ascending { get; set; }
        #endregion
    }
}
