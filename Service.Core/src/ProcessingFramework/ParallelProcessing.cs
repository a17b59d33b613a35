using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProcessingFramework
{
    /// <summary>
    /// Watches the monitored folders and hands each matching file to ProcessingFunction, with at
    /// most MaxThreads calls at once.
    /// </summary>
    public class ParallelProcessing
    {
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly List<Thread> _scanners = new List<Thread>();
        private SemaphoreSlim _slots;
        private volatile bool _shouldStop;

        public int MaxThreads { get; set; }
        public FolderMonitor[] MonitoredFolders { get; set; }
        /// <summary>
        /// Called with the monitor and the full path of the file.
        /// </summary>
        public Action<FolderMonitor, string> ProcessingFunction { get; set; }

        /// <summary>
        /// Starts a watcher for each event monitor and a scanning thread for each block monitor.
        /// </summary>
        public void Start()
        {
            _shouldStop = false;
            _slots = new SemaphoreSlim(Math.Max(1, MaxThreads));

            foreach (FolderMonitor monitor in MonitoredFolders)
            {
                if (monitor.MonitorType == FolderMonitorType.Event)
                {
                    var watcher = new FileSystemWatcher(monitor.RootFolder) { IncludeSubdirectories = monitor.Subfolders };
                    FileSystemEventHandler hand = (sender, e) =>
                    {
                        if (monitor.Matches(e.FullPath))
                        {
                            ThreadPool.QueueUserWorkItem(state => Process(monitor, e.FullPath));
                        }
                    };
                    watcher.Created += hand;
                    watcher.Renamed += hand.Invoke;
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                else
                {
                    var scanner = new Thread(() => Scan(monitor)) { IsBackground = true };
                    scanner.Start();
                    _scanners.Add(scanner);
                }
            }
        }

        /// <summary>
        /// Ends watching and scanning, then waits up to the timeout for the calls under way.
        /// </summary>
        public void Stop(int millisecondsTimeout)
        {
            _shouldStop = true;
            DateTime until = DateTime.Now.AddMilliseconds(millisecondsTimeout);

            foreach (FileSystemWatcher watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            _watchers.Clear();

            foreach (Thread scanner in _scanners)
            {
                scanner.Join(Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds));
            }
            _scanners.Clear();

            while (_slots != null && _slots.CurrentCount < Math.Max(1, MaxThreads) && DateTime.Now < until)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Scans the folder about once a second, handing on at most BlockSize matching files a
        /// pass.
        /// </summary>
        private void Scan(FolderMonitor monitor)
        {
            while (_shouldStop == false)
            {
                try
                {
                    var files = Directory.EnumerateFiles(monitor.RootFolder, "*", monitor.Subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                        .Where(monitor.Matches)
                        .Take(monitor.BlockSize)
                        .ToList();

                    foreach (string file in files)
                    {
                        Process(monitor, file);
                    }
                }
                catch { }

                for (int i = 0; i < 10 && _shouldStop == false; i++)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Hands on a matching file, waiting for a free slot.
        /// </summary>
        private void Process(FolderMonitor monitor, string file)
        {
            if (_shouldStop)
            {
                return;
            }

            _slots.Wait();
            try
            {
                if (_shouldStop == false)
                {
                    ProcessingFunction(monitor, file);
                }
            }
            catch { }
            finally
            {
                _slots.Release();
            }
        }
    }
}
