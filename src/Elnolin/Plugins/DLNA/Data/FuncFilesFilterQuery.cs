using System.Linq;
using Ellemex.Framework.MediaLibrary;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Narrows the files of the library to those a virtual folder holds. The source may be null,
    /// and the query then starts from the library itself.
    /// </summary>
    internal delegate IQueryable<File> FuncFilesFilterQuery(MediaLibrary mediaLibrary, IQueryable<File> source);
}
