/*
 * Event data that carries the Uris of the containers that changed.
 */
using System;
using System.Collections.Generic;

namespace Elnolin.Plugins.DLNA.Data
{
    public class ContainerChangedEventArgs : EventArgs
    {
        public IEnumerable<Uri> ChangedUris { get; set; }
    }
}
