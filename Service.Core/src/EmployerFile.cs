using System;

namespace Service.Core
{
    /// <summary>
    /// A registered trigger file (*.rd) and its last write time when it was registered.
    /// </summary>
    public class EmployerFile
    {
        public EmployerFile(string path, DateTime lastWriteTime)
        {
            Path = path;
            LastWriteTime = lastWriteTime;
        }

        public string Path { get; private set; }
        public DateTime LastWriteTime { get; private set; }
    }
}
