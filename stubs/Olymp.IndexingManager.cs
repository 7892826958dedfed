// Stand-in for the host's indexing manager (Olymp.IndexingManager): the scans of connected devices
// that feed the device library, and the report of the tasks that run. It is a plain stand-in: a scan
// is a task that stays active until it is stopped; no files are read (a test or the example fills
// the device library, as the host's scanner would).
using System;
using System.Collections.Generic;
using System.Linq;
using Ellemex.DeviceManagerLibrary;
using Ellemex.FileScannerLib;
using Ellemex.Framework.MediaLibrary;

namespace Olymp.IndexingManager
{
    /// <summary>The tasks active after a change of the indexing.</summary>
    public class IndexingStateChangeEventArgs : EventArgs
    {
        public IndexingStateChangeEventArgs(IEnumerable<Task> activeTasks)
        {
            ActiveTasks = activeTasks;
        }

        public IEnumerable<Task> ActiveTasks { get; }
    }

    /// <summary>Keeps the active tasks and reports each change through StateChanged.</summary>
    public abstract class IndexingManagerBase
    {
        private readonly List<Task> activeTasks = new List<Task>();

        public event EventHandler<IndexingStateChangeEventArgs> StateChanged;

        /// <summary>Changes the active tasks, then reports those that are active.</summary>
        protected void ChangeTasks(Action<List<Task>> change)
        {
            Task[] active;
            lock (activeTasks)
            {
                change(activeTasks);
                active = activeTasks.ToArray();
            }
            StateChanged?.Invoke(this, new IndexingStateChangeEventArgs(active));
        }
    }

    /// <summary>The indexing of the connected devices' volumes.</summary>
    public sealed class DeviceMediaLibraryIndexingManager : IndexingManagerBase
    {
        public static DeviceMediaLibraryIndexingManager Instance { get; } = new DeviceMediaLibraryIndexingManager();

        /// <summary>Starts a scan of each volume of the device that is not being scanned.</summary>
        public void StartScanning(DeviceItem device)
        {
            ChangeTasks(tasks =>
            {
                foreach (string volume in VolumeNames(device))
                {
                    if (!tasks.OfType<ScanningTask>().Any(task => task.Drive.DriveName == volume))
                    {
                        tasks.Add(new ScanningTask(new Drive { DriveName = volume }, TaskPriority.High));
                    }
                }
            });
        }

        /// <summary>Stops the scans of the device's volumes.</summary>
        public void StopScanningOnDevice(DeviceItem device)
        {
            var volumes = VolumeNames(device).ToList();
            ChangeTasks(tasks => tasks.RemoveAll(task => task is ScanningTask scan && volumes.Contains(scan.Drive.DriveName)));
        }

        /// <summary>Stops the scans of the device's volumes; the device is not scanned again until it is started anew.</summary>
        public void StopScanningAndRemoveDevice(DeviceItem device)
        {
            StopScanningOnDevice(device);
        }

        private static IEnumerable<string> VolumeNames(DeviceItem device)
        {
            return device.Volumes.Select(volume => volume.Uri.AbsoluteUri);
        }
    }
}
