// Stand-in for the host's device operations (Olymp.DeviceOperations): the tasks (copying, syncing)
// that the host runs on a device. The plug-in starts none, and the stand-in host runs none.
using System;
using Ellemex.DeviceManagerLibrary;

namespace Olymp.DeviceOperations
{
    public sealed class DeviceTaskManager
    {
        public static DeviceTaskManager Instance { get; } = new DeviceTaskManager();

        /// <summary>Whether a task of the type (any type when null) runs on the device: no device task runs here.</summary>
        public bool HasDeviceTasks(DeviceItem device, Type taskType)
        {
            return false;
        }
    }
}
