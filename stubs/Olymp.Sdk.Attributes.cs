// Stand-in for the host SDK's export attributes (Olymp.Sdk.Attributes): how a plug-in exports its view
// models, view-mode selectors and option tabs to the host's MEF container.
using System;
using System.ComponentModel.Composition;
using Olymp.Sdk.Composition;
using Olymp.Sdk.ViewModels;

namespace Olymp.Sdk.Attributes
{
    /// <summary>Exports a view model as ViewModelBase under the name of its view mode.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ExportViewModelAttribute : ExportAttribute
    {
        public ExportViewModelAttribute(string viewMode)
            : base(viewMode, typeof(ViewModelBase))
        {
        }
    }

    /// <summary>Exports an entry of the view-mode selector of the page with the view mode; the host orders the entries by Order.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ExportViewModeSelectorAttribute : ExportAttribute
    {
        public ExportViewModeSelectorAttribute(string viewMode, double order)
            : base(viewMode, typeof(IViewModeSelector))
        {
            Order = order;
        }

        public double Order { get; }
    }

    /// <summary>Exports a tab of the options dialog; the host orders the tabs by Order.</summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ExportOptionTabAttribute : ExportAttribute
    {
        public ExportOptionTabAttribute(double order)
            : base(typeof(OptionTab))
        {
            Order = order;
        }

        public double Order { get; }
    }
}
