using System.Linq;
using Ellemex.Framework.MediaLibrary;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Groups the file keys of the library by the subfolder they fall in. The result is an
    /// IEnumerable of IGrouping&lt;GroupKey, long&gt;, or one level deeper, of
    /// IGrouping&lt;GroupKey, IGrouping&lt;GroupKey, long&gt;&gt;.
    /// </summary>
    internal delegate object GroupFilesForSubfolder(MediaLibrary mediaLibrary, IQueryable<File> source);
}
