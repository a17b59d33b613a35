using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GarbageCollection.Folder
{
    /// <summary>
    /// Removes the folders that processing has emptied: workers take queued folders and delete
    /// every empty folder below them, deepest first, never the queued folder itself.
    /// </summary>
    public class GCFolder
    {
        private readonly List<string> _queue = new List<string>();

        /// <summary>
        /// Set to end the workers.
        /// </summary>
        public volatile bool shouldStop;

        public int MaxThreads { get; set; }

        public void Clear()
        {
            lock (_queue)
            {
                _queue.Clear();
            }
        }

        /// <summary>
        /// Starts MaxThreads workers; zero starts none.
        /// </summary>
        public void Start()
        {
            for (int i = 0; i < MaxThreads; i++)
            {
                new Thread(Work) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Queues the folders; one already queued is not queued twice.
        /// </summary>
        public void CreateJobs(List<string> folders)
        {
            lock (_queue)
            {
                foreach (string folder in folders.Where(folder => _queue.Contains(folder) == false))
                {
                    _queue.Add(folder);
                }
            }
        }

        private void Work()
        {
            while (shouldStop == false)
            {
                string folder = null;
                lock (_queue)
                {
                    if (_queue.Any())
                    {
                        folder = _queue[0];
                        _queue.RemoveAt(0);
                    }
                }

                if (folder == null)
                {
                    Thread.Sleep(200);
                }
                else
                {
                    DeleteEmptySubfolders(folder);
                }
            }
        }

        private static void DeleteEmptySubfolders(string folder)
        {
            try
            {
                foreach (string subfolder in Directory.GetDirectories(folder))
                {
                    DeleteEmptySubfolders(subfolder);
                    if (Directory.EnumerateFileSystemEntries(subfolder).Any() == false)
                    {
                        Directory.Delete(subfolder);
                    }
                }
            }
            catch { }
        }
    }
}
