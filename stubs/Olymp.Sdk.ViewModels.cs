// Stand-in for the host SDK's screen types (Olymp.Sdk.ViewModels): the base of the view models, the
// host's main view model as plug-ins see it, options dialog and option tab, and the command whose
// callbacks a view model sets.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Olymp.Sdk.ViewModels
{
    /// <summary>
    /// The base of the host's view models: a DependencyObject (so it has the Dispatcher of the thread
    /// that made it) that reports property changes; a change of a property is also reported for each
    /// property marked as depending on it.
    /// </summary>
    public abstract class ViewModelBase : DependencyObject, INotifyPropertyChanged
    {
        private readonly Dictionary<string, List<string>> dependents;

        protected ViewModelBase()
        {
            dependents = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SelectMany(p => p.GetCustomAttributes<PropertyDependencyAttribute>(true)
                    .SelectMany(a => a.PropertyNames)
                    .Select(source => new { source, dependent = p.Name }))
                .GroupBy(x => x.source, x => x.dependent)
                .ToDictionary(g => g.Key, g => g.Distinct().ToList());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The host's main view model, or null while there is none.</summary>
        public IMainViewModel MainView
        {
            get { return CompositionHelper.Default.Container?.GetExportedValueOrDefault<IMainViewModel>(); }
        }

        protected void ReportPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (propertyName != null && dependents.TryGetValue(propertyName, out List<string> names))
            {
                foreach (string name in names)
                {
                    ReportPropertyChanged(name);
                }
            }
        }

        /// <summary>Runs the action later on the view model's dispatcher.</summary>
        protected void BeginInvoke(Action action)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        /// <summary>Marks a property whose value follows from the named properties.</summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
        public sealed class PropertyDependencyAttribute : Attribute
        {
            public PropertyDependencyAttribute(params string[] propertyNames)
            {
                PropertyNames = propertyNames;
            }

            public string[] PropertyNames { get; }
        }
    }

    /// <summary>The host's main view model, as plug-ins call it.</summary>
    public interface IMainViewModel
    {
        /// <summary>Whether the system's stream server runs after startup.</summary>
        bool GetSystemStreamServerState { get; }

        /// <summary>Switches the system's stream server; false when it could not be switched.</summary>
        bool SetStreamServerState(bool isEnabled, bool isAutorun);
    }

    /// <summary>A page of the options dialog that keeps its values until they are applied.</summary>
    public interface IOptionsDialog
    {
        bool CanApply();

        void Apply();

        void Revert();
    }

    /// <summary>A command that runs the callbacks it is given; without a CanExecuteCallback it can always run.</summary>
    public class GenericCommand : ICommand
    {
        public Func<object, bool> CanExecuteCallback { get; set; }

        public Action<object> ExecuteCallback { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteCallback == null || CanExecuteCallback(parameter);
        }

        public void Execute(object parameter)
        {
            ExecuteCallback?.Invoke(parameter);
        }
    }

    /// <summary>A tab of the options dialog; a limited tab is shown as not available.</summary>
    public class OptionTab : UserControl
    {
        public virtual bool IsLimited
        {
            get { return false; }
        }
    }

    /// <summary>The options dialog, the window that holds the option tabs.</summary>
    public class OptionDialog : Window
    {
        /// <summary>
        /// Lets the user pick a folder, starting at the given one; no one picks here, so the dialog is
        /// taken as confirmed at the folder it starts at.
        /// </summary>
        public static string BrowseForSelectFolder(string initialFolder)
        {
            return initialFolder;
        }
    }
}
