using System.Linq;

namespace Service.Core
{
    /// <summary>
    /// One log entry of a processed file. TypeMessage 1 is an error, 2 an information; the LogType
    /// setting chooses which are logged (0 all).
    /// </summary>
    public class ErrorRecord
    {
        public int TypeMessage { get; set; }
        public string DateTime { get; set; }
        public string ErrorKeyword { get; set; }
        public string ShortText { get; set; }
        public string InFilePath { get; set; }
        public string JobName { get; set; }
        public int Id { get; set; }
        public string Profile { get; set; }
        public string ErrorMessage { get; set; }
        public string Action { get; set; }
        public string EndFolderPath { get; set; }

        /// <summary>
        /// One log line of the non-empty fields, in the order above.
        /// </summary>
        public string FullDescription
        {
            get
            {
                string[] fields = { DateTime, ErrorKeyword, ShortText, InFilePath, JobName, Id.ToString(), Profile, ErrorMessage, Action, EndFolderPath };
                return string.Join(" | ", fields.Where(field => !string.IsNullOrEmpty(field)));
            }
        }
    }
}
