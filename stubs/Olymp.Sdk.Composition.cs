// Stand-in for the host SDK's composition contracts (Olymp.Sdk.Composition): exported values that the
// host shows in order, among them the entries that pick a view mode for a page.
namespace Olymp.Sdk.Composition
{
    public interface IOrderedExportedValue
    {
        bool IsEnabled { get; }
    }

    /// <summary>An entry of a page's view-mode selector: it shows ViewMode for ItemContext (the page's own item when null).</summary>
    public interface IViewModeSelector : IOrderedExportedValue
    {
        string Title { get; }

        object ViewMode { get; }

        object ItemContext { get; }
    }
}
