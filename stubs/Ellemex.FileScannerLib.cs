// Stand-in for the host's file scanner (Ellemex.FileScannerLib): the tasks its indexing runs, among
// them the scan of a drive (a device's volume, named by its URI).
using Ellemex.Framework.MediaLibrary;

namespace Ellemex.FileScannerLib
{
    /// <summary>How urgent a task is; higher runs first.</summary>
    public enum TaskPriority
    {
        Background = 0,
        Normal = 5,
        High = 9,
    }

    public abstract class Task
    {
        protected Task(TaskPriority priority)
        {
            Priority = priority;
        }

        public TaskPriority Priority { get; }
    }

    /// <summary>The scan of the files of a drive.</summary>
    public class ScanningTask : Task
    {
        public ScanningTask(Drive drive, TaskPriority priority)
            : base(priority)
        {
            Drive = drive;
        }

        public Drive Drive { get; }
    }
}
