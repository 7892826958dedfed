using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DLNA.Plugin;
using Olymp.Sdk;

namespace DLNA.Tests
{
    /// <summary>
    /// The plug-in's and the stand-ins' exported parts, composed as the host does (example/Program.cs)
    /// and set as the host's container; on disposal the host tells the plug-in that it shuts down,
    /// then disposes the container.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public Host()
        {
            var types = new[] { typeof(EntryPoint).Assembly, typeof(CompositionHelper).Assembly }.SelectMany(LoadableTypes);
            Container = new CompositionContainer(new TypeCatalog(types));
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

        /// <summary>The exported types that load under Mono, and whose fields' types load (a WPF type doesn't).</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(type => type != null).ToArray();
            }
            return types.Where(type => Attribute.IsDefined(type, typeof(ExportAttribute), true) && FieldsLoad(type));
        }

        private static bool FieldsLoad(Type type)
        {
            try
            {
                for (Type current = type; current != null; current = current.BaseType)
                {
                    current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Select(field => field.FieldType).ToList();
                }
                return true;
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException)
            {
                return false;
            }
        }
    }
}
