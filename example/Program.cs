/*
 * Runs the plug-in outside its usual caller against one folder of media files. Main first fills
 * the local library with one folder record and one file record per recognised media file, through
 * the library's Invoke at normal dispatcher priority. It then builds a composition container from
 * the loadable exported types of the assemblies holding EntryPoint and CompositionHelper, and
 * stores the container on CompositionHelper.Default. Next it creates the main-view observers,
 * raises startup, waits a second, and prints the licence and server state. Shutdown is raised
 * before the container is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using DLNA.Plugin;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.MediaLibrary;
using Elnolin.Plugins.DLNA.ViewModels;
using NMMediaServerLib;
using Olymp.Sdk;

namespace Example
{
    /// <summary>
    /// Does what the host application does with the plug-in: its indexer puts the files of a folder
    /// into the library, it composes the plug-in's parts, creates its main-view observers and tells
    /// it when the application has started and when it shuts down.
    /// </summary>
    public static class Program
    {
        private static int Main(string[] args)
        {
            // Only a single argument that names an existing directory is accepted; anything else
            // prints the usage line and exits with code 1.
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: mono Example.exe <folder of media files>");
                return 1;
            }

            // AddFiles runs inside the library's Invoke, and its return value, the number of file
            // records added, is the count printed below.
            int fileCount = MediaLibraries.LocalLibrary.Invoke(library => AddFiles(library, args[0]), DispatcherPriority.Normal);
            Console.WriteLine("Library: {0} media files from {1}", fileCount, args[0]);

            using (var container = new CompositionContainer(PluginCatalog()))
            {
                // The container is stored here before any exported value is requested from it.
                CompositionHelper.Default.Container = container;
                // Creates every export under the contract name "Core.MainViewModel.Observer" as
                // object; ToList forces them all to be built now, before startup is raised.
                var observers = container.GetExportedValues<object>("Core.MainViewModel.Observer").ToList();
                Console.WriteLine("Main-view observers created: {0}", string.Join(", ", observers.Select(o => o.GetType().Name)));

                EntryPoint.OnAppStartup();
                // The one-second pause lets work started by AppStartup handlers run before the
                // licence and server state are read below.
                Thread.Sleep(1000);

                Console.WriteLine("UPnP licensed: {0}", UPnPManagerViewModel.IsUPnPSupported);
                Console.WriteLine(NMMediaServerClass.Default.IsMediaServerRunning
                    ? "Media server running as \"" + NMMediaServerClass.Default.ServerName + "\""
                    : "Media server not started: the licence does not allow UPnP.");

                // Shutdown is raised inside the using block, so its handlers run while the
                // container is still undisposed.
                EntryPoint.OnAppShutdown();
                Console.WriteLine("Shut down.");
            }
            return 0;
        }

        /// <summary>
        /// The plug-in's and the host's exported parts that load here.
        /// </summary>
        public static TypeCatalog PluginCatalog()
        {
            // Both assemblies go into one catalog; types that carry no export attribute or fail
            // the load checks are left out.
            return new TypeCatalog(LoadableTypes(typeof(EntryPoint).Assembly).Concat(LoadableTypes(typeof(CompositionHelper).Assembly)));
        }

        /// <summary>
        /// The exported types of the assembly that load here: under Mono, types built on WPF controls
        /// don't.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, GetTypes throws and the exception's Types array
                // holds null in their places, so only the types that did load are kept.
                types = ex.Types.Where(type => type != null).ToArray();
            }
            // IsDefined also matches attributes derived from ExportAttribute, and with inherit
            // true it searches base classes too; a type must also pass FieldsLoad.
            return types.Where(type => Attribute.IsDefined(type, typeof(ExportAttribute), true) && FieldsLoad(type));
        }

        /// <summary>Whether the types of the type's fields load: under Mono, a WPF type (a CollectionViewGroup) doesn't.</summary>
        private static bool FieldsLoad(Type type)
        {
            try
            {
                // Walks the type and each of its base types, because DeclaredOnly returns only the
                // fields declared on one type.
                for (Type current = type; current != null; current = current.BaseType)
                {
                    // Reading FieldType forces each field's type to resolve; ToList makes the lazy
                    // Select run, and its result is discarded.
                    current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Select(field => field.FieldType).ToList();
                }
                return true;
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException)
            {
                return false;
            }
        }

        private static int AddFiles(MediaLibrary library, string folderPath)
        {
            // A single folder record with key 1 holds every file, and its name is the absolute
            // path of the folder.
            var folder = new Folder { PKFolder = 1, FolderName = Path.GetFullPath(folderPath) };
            library.Entities.Folder.Add(folder);
            long key = 0;
            // Only files directly in the folder are taken, sorted by path so that keys are
            // assigned in a repeatable order.
            foreach (var path in Directory.GetFiles(folderPath).OrderBy(p => p))
            {
                var kind = FileExtensions.GuessMediaKindByExtension(path);
                // Skipped files take no key, so keys stay consecutive: with a.jpg, b.txt and
                // c.mp3, a.jpg gets 1 and c.mp3 gets 2 if b.txt maps to MediaKind.None.
                if (kind == Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.None)
                {
                    continue;
                }
                var info = new FileInfo(path);
                library.Entities.File.Add(new Ellemex.Framework.MediaLibrary.File
                {
                    PKFile = ++key,
                    FKFolder = folder.PKFolder,
                    Uri = new Uri(info.FullName),
                    FileName = Path.GetFileNameWithoutExtension(path),
                    Extension = info.Extension,
                    Title = Path.GetFileNameWithoutExtension(path),
                    MediaKind = kind,
                    FileSize = info.Length,
                    IsHidden = false,
                    StateInternal = 0,
                    FileCreationTime = info.CreationTimeUtc,
                    FileModificationTime = info.LastWriteTimeUtc,
                    RecordAddedTime = DateTime.UtcNow,
                });
            }
            // Each added file took the next key counting from 1, so the last key equals the number
            // of files added.
            return (int)key;
        }
    }
}
