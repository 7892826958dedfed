using System;
using System.Collections.Generic;

namespace MediaController.PlayTo
{
    /// <summary>
    /// The registered play-to plug-ins; forwards their device changes.
    /// </summary>
    public interface IPlayToPluginRegistry
    {
        void AddPlugin(IPlayToPlugin plugin);

        void RemovePlugin(IPlayToPlugin plugin);

        void RemoveAllPlugins();

        IEnumerable<IPlayToPlugin> EnumPlugins();

        event EventHandler PluginsChanged;

        event EventHandler DevicesChanged;
    }
}
