using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProcessingFramework
{
    public enum FolderMonitorType
    {
        /// <summary>
        /// Files are handed on as they are created in, or renamed into, the folder.
        /// </summary>
        Event,
        /// <summary>
        /// The folder is scanned again and again, at most BlockSize files a pass.
        /// </summary>
        Block
    }

    /// <summary>
    /// One watched folder.
    /// </summary>
    public class FolderMonitor
    {
        public FolderMonitorType MonitorType { get; set; }
        public int BlockSize { get; set; }
        public string RootFolder { get; set; }
        public bool Subfolders { get; set; }
        /// <summary>
        /// Comma-separated wildcards, for example "*.pdf,*.pfl".
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Whether the file's name matches one of the Filter patterns, in any case.
        /// </summary>
        internal bool Matches(string path)
        {
            string name = Path.GetFileName(path);

            return Filter.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pattern => "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$")
                .Any(pattern => Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase));
        }
    }
}
