using System.Collections.Generic;
using System.Linq;
using Ellemex.Framework.MediaLibrary;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Builds the subfolders of a virtual folder from the files of the library.
    /// </summary>
    internal delegate List<UPnPData> FuncSearch(MediaLibrary mediaLibrary, IQueryable<File> source);
}
