// Stand-in for the data services COM library (NMDataServicesLib): a directory of a device's content,
// as UriAccessFactory opens it.
namespace NMDataServicesLib
{
    public interface INMDSDirectory
    {
        /// <summary>The display name of the entry with the id (the directory itself for null).</summary>
        string GetDisplayNameForId(string id, int flags);
    }
}
