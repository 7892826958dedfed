/*
 * Keeps one process-wide list of play-to targets and rebuilds it from the registry whenever the
 * registry reports a plugin or device change. The list and the selection are read and replaced
 * under one lock, and Items hands out copies. SetPluginRegistry first detaches any earlier
 * registry, then subscribes and builds the list at once. RemoveRegistry shrinks the list back to
 * this computer alone. PropertyChanged for Items is raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MediaController.PlayTo
{
    /// <summary>
    /// This computer (entry 0) and the devices of all registered play-to plug-ins, kept in step with
    /// the registry, and the one the user plays to.
    /// </summary>
    public sealed class PlayToModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Entry 0, chosen while no renderer is: the media plays on this computer.
        /// </summary>
        private static readonly PlayToDeviceItem thisComputer = new PlayToDeviceItem(null);

        private static readonly PlayToModel instance = new PlayToModel();

        private readonly object guard = new object();
        private IPlayToPluginRegistry registry;
        /// <summary>
        /// Every assignment to items puts thisComputer first, so index 0 always means this
        /// computer.
        /// </summary>
        private List<PlayToDeviceItem> items = new List<PlayToDeviceItem> { thisComputer };

        private PlayToModel()
        {
            SelectedIndex = 0;
            UnavailableDeviceId = string.Empty;
            CurrentPlayingDeviceId = string.Empty;
        }

        public static PlayToModel Instance
        {
            get { return instance; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<PlayToDeviceItem> Items
        {
            get
            {
                lock (guard)
                {
                    // Returns a copy, so callers can enumerate it while a registry event replaces
                    // the list.
                    return items.ToList();
                }
            }
        }

        /// <summary>
        /// Not guarded by the lock; an index outside the list is tolerated because SelectedItem
        /// falls back to this computer.
        /// </summary>
        public int SelectedIndex { get; set; }

        public IPlayToDeviceItem SelectedItem
        {
            get
            {
                lock (guard)
                {
                    // A negative or too large index yields this computer instead of throwing.
                    return SelectedIndex >= 0 && SelectedIndex < items.Count ? items[SelectedIndex] : thisComputer;
                }
            }
        }

        public string UnavailableDeviceId { get; set; }

        public string CurrentPlayingDeviceId { get; set; }

        public void SetPluginRegistry(IPlayToPluginRegistry pluginRegistry)
        {
            // Detaching the earlier registry first means the handlers are never attached twice; it
            // also raises Items once before the list is rebuilt below.
            RemoveRegistry();
            lock (guard)
            {
                registry = pluginRegistry;
                registry.PluginsChanged += RegistryChanged;
                registry.DevicesChanged += RegistryChanged;
            }
            // Called once directly, so the list fills now rather than waiting for the registry's
            // first event.
            RegistryChanged(pluginRegistry, EventArgs.Empty);
        }

        public void RemoveRegistry()
        {
            lock (guard)
            {
                if (registry == null)
                {
                    return;
                }
                registry.PluginsChanged -= RegistryChanged;
                registry.DevicesChanged -= RegistryChanged;
                registry = null;
                items = new List<PlayToDeviceItem> { thisComputer };
                SelectedIndex = 0;
            }
            OnPropertyChanged("Items");
        }

        private void RegistryChanged(object sender, EventArgs e)
        {
            lock (guard)
            {
                // A change event that arrives after RemoveRegistry is ignored.
                if (registry == null)
                {
                    return;
                }
                // The chosen device stays chosen, found again by its id; when it is gone, this
                // computer is chosen.
                string selectedDeviceId = SelectedItem.DeviceId;
                items = new[] { thisComputer }.Concat(registry.EnumPlugins().SelectMany(plugin => plugin.EnumDevices()).Select(device => new PlayToDeviceItem(device))).ToList();
                // Example: with devices A and B listed as this computer, A, B, and B selected at
                // index 2, if A drops out then B is found at index 1; if B is gone, FindIndex
                // gives -1 and Math.Max turns it into 0.
                SelectedIndex = Math.Max(0, items.FindIndex(item => item.DeviceId == selectedDeviceId));
            }
            // Raised after the lock is released, so handlers run without holding the guard.
            OnPropertyChanged("Items");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
