/*
 * Checks the process-wide play-to plug-in registry. Only the first plug-in of a device category is
 * kept, and the registry re-raises that plug-in's DevicesChanged as its own. Removing the category
 * detaches its handler. Events may come on another thread, so the test waits on a semaphore and a
 * reset event with timeouts instead of checking right after each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MediaController.PlayTo;
using MediaController.PlayTo.DLNA;
using Xunit;

namespace DLNA.Tests
{
    public class PlayToPluginRegistryTests
    {
        /// <summary>
        /// Plug-in with no devices. HasListener shows whether the registry has subscribed to its
        /// DevicesChanged, and RaiseDevicesChanged fires that event with the plug-in as sender.
        /// </summary>
        private sealed class Plugin : IPlayToPlugin
        {
            public Plugin(string id) { DeviceCategoryId = id; }
            public string DeviceCategoryId { get; }
            public string DeviceCategoryDisplayName => DeviceCategoryId;
            public IEnumerable<IPlayToDevice> EnumDevices() => Enumerable.Empty<IPlayToDevice>();
            public IPlayToDevice TryGetOnlineDevice(string deviceId) => null;
            public event EventHandler DevicesChanged;
            public bool HasListener => DevicesChanged != null;
            public void RaiseDevicesChanged() => DevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        [Fact]
        public void RegistryKeepsOnePluginPerCategoryAndForwardsItsEvents()
        {
            // The registry is one shared instance, so plug-ins left by other tests are cleared
            // first.
            var registry = PlayToPluginRegistry.GetInstance();
            registry.RemoveAllPlugins();
            // Counts PluginsChanged raises, so each Wait below uses up one of them.
            var pluginsChanged = new SemaphoreSlim(0);
            object devicesChangedSender = null;
            var devicesChanged = new ManualResetEventSlim();
            EventHandler onPlugins = (s, e) => pluginsChanged.Release();
            EventHandler onDevices = (s, e) => { devicesChangedSender = s; devicesChanged.Set(); };
            registry.PluginsChanged += onPlugins;
            registry.DevicesChanged += onDevices;
            try
            {
                var first = new Plugin("DLNA DMR");
                var second = new Plugin("DLNA DMR");
                registry.AddPlugin(first);
                Assert.True(pluginsChanged.Wait(5000));
                // Same category id as first: the asserts below expect it to be dropped and never
                // subscribed to.
                registry.AddPlugin(second);

                Assert.Same(first, Assert.Single(registry.EnumPlugins()));
                Assert.False(second.HasListener);

                first.RaiseDevicesChanged();
                Assert.True(devicesChanged.Wait(5000));
                Assert.Same(first, devicesChangedSender);

                // Removal goes by category, so removing second takes out first and detaches the
                // registry's handler from it.
                registry.RemovePlugin(second);
                Assert.True(pluginsChanged.Wait(5000));
                Assert.Empty(registry.EnumPlugins());
                Assert.False(first.HasListener);
            }
            finally
            {
                // The handlers come off in finally because the registry outlives the test.
                registry.PluginsChanged -= onPlugins;
                registry.DevicesChanged -= onDevices;
            }
        }
    }
}
