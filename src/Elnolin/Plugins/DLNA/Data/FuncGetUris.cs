using System;
using System.Collections.Generic;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Hands back the subfolders a search under a virtual folder runs over.
    /// </summary>
    internal delegate IEnumerable<Uri> FuncGetUris();
}
