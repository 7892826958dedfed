using System;
using System.Collections.Generic;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// The subfolders a folder held when it was last browsed or checked, and when that was.
    /// </summary>
    internal sealed class RememberedFolderUris
    {
        public DateTime AddedTime { get; set; }

        public List<Uri> FolderUris { get; set; }
    }
}
