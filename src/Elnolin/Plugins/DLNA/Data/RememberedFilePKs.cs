using System;
using System.Collections.Generic;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// The file keys a folder held when it was last browsed or checked, and when that was.
    /// </summary>
    internal sealed class RememberedFilePKs
    {
        public DateTime AddedTime { get; set; }

        public List<long> FilePKs { get; set; }
    }
}
