/*
 * Keeps the process-wide list of play-to plugins, at most one per device category id, and relays
 * their notifications. GetInstance creates the single registry lazily under a static lock. Adding
 * a plugin subscribes the registry to its DevicesChanged, which is re-raised as the registry's own
 * DevicesChanged with the plugin as sender; removing a plugin unsubscribes it. PluginsChanged is
 * raised after each add or removal, outside the list lock. Handlers of both events are handed to
 * SimpleTaskThreadPool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Ellemex.Library.Helper;

namespace MediaController.PlayTo.DLNA
{
    public class PlayToPluginRegistry : IPlayToPluginRegistry
    {
        private static IPlayToPluginRegistry instance = null;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public static IPlayToPluginRegistry GetInstance()
        {
            lock (s_lockGetInstance)
            {
                if (instance == null)
                {
                    instance = CreatePlayToPluginRegistry();
                }
                return instance;
            }
        }

        private static IPlayToPluginRegistry CreatePlayToPluginRegistry()
        {
            return new PlayToPluginRegistry();
        }

        private List<IPlayToPlugin> m_playToPlugins = new List<IPlayToPlugin>();
        private object m_lock = new object();
        private static object s_lockGetInstance = new object();

        private PlayToPluginRegistry()
        {
        }

        /// <summary>
        /// A null plugin, or a second plugin whose category id is already registered, triggers
        /// Trace.Fail and is otherwise ignored, without raising PluginsChanged.
        /// </summary>
        public void AddPlugin(IPlayToPlugin plugin)
        {
            if (plugin == null)
            {
                Trace.Fail("Tried to register null-plugin, ignored.");
                return;
            }
            lock (m_lock)
            {
                if (m_playToPlugins.Find(item => item.DeviceCategoryId == plugin.DeviceCategoryId) != null)
                {
                    Trace.Fail("Plugin with same ID (" + plugin.DeviceCategoryId + ") already registered");
                    return;
                }
                m_playToPlugins.Add(plugin);
                plugin.DevicesChanged += DevicesChangedEventHandler;
            }
            SendPluginsChangedEvent();
        }

        public void RemovePlugin(IPlayToPlugin plugin)
        {
            if (plugin == null)
            {
                Trace.Fail("Tried to remove null-plugin, ignored.");
                return;
            }
            lock (m_lock)
            {
                // Lookup is by category id, so any plugin object with the same id removes the
                // stored one, and the stored instance is the one unsubscribed.
                IPlayToPlugin storedPlugin = m_playToPlugins.Find(item => item.DeviceCategoryId == plugin.DeviceCategoryId);
                if (storedPlugin == null)
                {
                    Trace.Fail("Could not find plugin with ID (" + plugin.DeviceCategoryId + ")");
                    return;
                }
                storedPlugin.DevicesChanged -= DevicesChangedEventHandler;
                m_playToPlugins.Remove(storedPlugin);
            }
            SendPluginsChangedEvent();
        }

        public void RemoveAllPlugins()
        {
            // PluginsChanged is raised even when the list was already empty.
            lock (m_lock)
            {
                foreach (IPlayToPlugin plugin in m_playToPlugins)
                {
                    plugin.DevicesChanged -= DevicesChangedEventHandler;
                }
                m_playToPlugins.Clear();
            }
            SendPluginsChangedEvent();
        }

        public IEnumerable<IPlayToPlugin> EnumPlugins()
        {
            lock (m_lock)
            {
                // Returns a snapshot copy, so callers can enumerate it while plugins are added or
                // removed.
                return m_playToPlugins.ToList();
            }
        }

        /// <summary>
        /// Guards both event handler lists and is separate from m_lock, which guards the plugin
        /// list.
        /// </summary>
        private object m_lockEvents = new object();
        private event EventHandler m_pluginsChanged;
        public event EventHandler PluginsChanged
        {
            add
            {
                lock (m_lockEvents)
                {
                    m_pluginsChanged += value;
                }
            }
            remove
            {
                lock (m_lockEvents)
                {
                    m_pluginsChanged -= value;
                }
            }
        }

        private event EventHandler m_devicesChanged;
        public event EventHandler DevicesChanged
        {
            add
            {
                lock (m_lockEvents)
                {
                    m_devicesChanged += value;
                }
            }
            remove
            {
                lock (m_lockEvents)
                {
                    m_devicesChanged -= value;
                }
            }
        }

        private void DevicesChangedEventHandler(object sender, EventArgs args)
        {
            // Passes on the original sender and arguments, so subscribers can tell which plugin
            // reported the change.
            SendDevicesChangedEvent(sender, args);
        }

        private void SendDevicesChangedEvent(object sender, EventArgs args)
        {
            EventHandler handler = null;
            lock (m_lockEvents)
            {
                // Handlers are copied under the lock and then queued, so they run without holding
                // m_lockEvents.
                handler = m_devicesChanged != null ? (EventHandler)m_devicesChanged.Clone() : null;
            }
            if (handler != null)
            {
                SimpleTaskThreadPool.QueueUserWorkItem(() =>
                {
                    handler(sender, args);
                });
            }
        }

        private void SendPluginsChangedEvent()
        {
            EventHandler handler = null;
            lock (m_lockEvents)
            {
                handler = m_pluginsChanged != null ? (EventHandler)m_pluginsChanged.Clone() : null;
            }
            if (handler != null)
            {
                SimpleTaskThreadPool.QueueUserWorkItem(() =>
                {
                    // Unlike DevicesChanged, this event has the registry itself as its sender.
                    handler(this, EventArgs.Empty);
                });
            }
        }
    }
}
