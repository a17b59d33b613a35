using System;
using System.Collections.Generic;
using System.Linq;

namespace ProcessingFramework
{
    /// <summary>
    /// A queued file and when it was queued.
    /// </summary>
    public class QueuedFile
    {
        public QueuedFile(string filePath, DateTime queued)
        {
            FilePath = filePath;
            Queued = queued;
        }

        public string FilePath { get; private set; }
        public DateTime Queued { get; private set; }
    }

    /// <summary>
    /// Holds files back until they have waited ProcessingDelay seconds, oldest first.
    /// </summary>
    public class Folder
    {
        private readonly List<QueuedFile> _queue = new List<QueuedFile>();

        public int ProcessingDelay { get; set; }

        public void QueueClear()
        {
            lock (_queue)
            {
                _queue.Clear();
            }
        }

        /// <summary>
        /// A file already waiting is not queued twice, and keeps its place.
        /// </summary>
        public void QueueAddFile(string path)
        {
            lock (_queue)
            {
                if (_queue.Any(file => file.FilePath == path) == false)
                {
                    _queue.Add(new QueuedFile(path, DateTime.Now));
                }
            }
        }

        /// <summary>
        /// True when the oldest queued file has waited ProcessingDelay seconds.
        /// </summary>
        public bool QueueHasFile()
        {
            lock (_queue)
            {
                return _queue.Any() && _queue[0].Queued.AddSeconds(ProcessingDelay) <= DateTime.Now;
            }
        }

        /// <summary>
        /// Takes the oldest file off the queue.
        /// </summary>
        public QueuedFile QueueGetFile()
        {
            lock (_queue)
            {
                QueuedFile file = _queue[0];
                _queue.RemoveAt(0);
                return file;
            }
        }
    }
}
