using System;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Threading;
using DLNA.Plugin;
using Olymp.Sdk;

namespace DLNA.Tests
{
    /// <summary>
    /// The plug-in's and the stand-ins' exported parts, composed as the host does (the example's
    /// catalog) and set as the host's container; on disposal the host tells the plug-in that it shuts down,
    /// then disposes the container.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public Host()
        {
            Container = new CompositionContainer(Example.Program.PluginCatalog());
            CompositionHelper.Default.Container = Container;
        }

        public CompositionContainer Container { get; }

        public T GetExportedValue<T>(string contractName = null)
        {
            return contractName == null ? Container.GetExportedValue<T>() : Container.GetExportedValue<T>(contractName);
        }

        public void Dispose()
        {
            EntryPoint.OnAppShutdown();
            Container.Dispose();
            CompositionHelper.Default.Container = null;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Thread.Sleep(20);
            }
            return condition();
        }
    }
}
