/*
 * Wraps URIs in three typed kinds and groups them: a virtual URI, a file URI and a list of
 * resource URIs, one of which is selected. Each kind has a NullUri sentinel. CombinedUri.NullUri
 * is built from these three, so an empty combination still answers every property. The resource
 * list can be replaced with SetResourceUris, or one member picked with SelectResourceUri.
 * ResourceUri reads the selected index, and equality and hashing look only at the virtual and file
 * URIs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ellemex.Framework.SmmBasics.Helper;

namespace MediaController.PlayTo.DLNA
{
    internal sealed class FileUri : Uri
    {
        /// <summary>
        /// Copies an existing Uri through the base-plus-relative constructor with an empty relative
        /// part.
        /// </summary>
        public FileUri(Uri uri)
            : base(uri, "")
        {
        }

        public FileUri(string uri)
            : base(uri)
        {
        }

        public static readonly FileUri NullUri = new FileUri("fileuri://null/null/null");
    }

    public sealed class VirtualUri : Uri
    {
        public VirtualUri(Uri uri, string relativeUri)
            : base(uri, relativeUri)
        {
        }

        public VirtualUri(string uri)
            : base(uri)
        {
        }

        public bool IsTemporary
        {
            get
            {
                return this.ToString().StartsWith("nmh:///Temporary/", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static readonly VirtualUri NullUri = new VirtualUri("virtual://null/null/null");
    }

    internal sealed class ResourceUri : Uri
    {
        private const string nullUriString = "resource://null/null/null";

        /// <summary>
        /// Metadata and duration are kept as given. AsTrackInfo holds the URI string, except for
        /// the null sentinel, where it is empty; CombinedUri.ToString then prints RU:(--) for that
        /// entry.
        /// </summary>
        public ResourceUri(string uri, string metadata, TimeSpan duration)
            : base(uri)
        {
            this.Metadata = metadata;
            this.Duration = duration;

            // Just for debugging purposes: the uri string of the resource
            if (uri != nullUriString)
            {
                this.AsTrackInfo = uri;
            }
            else
            {
                this.AsTrackInfo = "";
            }
        }

        /// <summary>
        /// A resource URI as a device reports it, with no metadata and no known duration.
        /// </summary>
        public ResourceUri(string uri)
            : this(uri, "", TimeSpan.Zero)
        {
        }

        public string Metadata { get; private set; }
        public TimeSpan Duration { get; private set; }
        public string AsTrackInfo { get; private set; }

        /// <summary>
        /// The sentinel's duration is TimeSpan.MinValue, which sets it apart from the TimeSpan.Zero
        /// given to device-reported URIs.
        /// </summary>
        public static readonly ResourceUri NullUri = new ResourceUri(nullUriString, "", TimeSpan.MinValue);
        public static readonly System.Collections.Generic.IEnumerable<ResourceUri> NullUriEnumerable = new ResourceUri[] { NullUri };
    }

    // The combination of a virtual Uri, File Uri and Resource Uris
    internal sealed class CombinedUri : IEquatable<CombinedUri>
    {
        public static readonly CombinedUri NullUri = new CombinedUri(
            VirtualUri.NullUri,
            FileUri.NullUri,
            ResourceUri.NullUriEnumerable);

        private List<ResourceUri> ResourceUris { get; set; }
        private int selectedResourceUriIndex = 0;

        public CombinedUri(VirtualUri vu, FileUri fu, IEnumerable<ResourceUri> rus)
        {
            VirtualUri = vu;
            FileUri = fu;
            ResourceUris = new List<ResourceUri>();
            ResourceUris.AddRange(rus);
        }

        public FileUri FileUri { get; private set; }
        public VirtualUri VirtualUri { get; private set; }

        public ResourceUri ResourceUri
        {
            get
            {
                // On an empty list, for example after SetResourceUris with an empty or all-null
                // sequence, index 0 is out of range and the list indexer throws.
                return ResourceUris[selectedResourceUriIndex];
            }
        }

        public int SelectedResourceUriIndex { get; private set; }
        public void SelectResourceUri(int index)
        {
            // On a three-entry list, index 3 is rejected with ArgumentException. Both the field
            // read by ResourceUri and the public property are set, so the two agree.
            if (index >= ResourceUris.Count())
            {
                throw new ArgumentException("ResourceUri index out of range:" + DebugHelper.DebugString(index));
            }
            this.selectedResourceUriIndex = index;
            this.SelectedResourceUriIndex = index;
        }

        public void SetResourceUris(IEnumerable<ResourceUri> rus)
        {
            // Drop null entries
            rus = rus.Except(new ResourceUri[] { null });

            // Except is a set operation, so duplicate URIs also collapse to one. It is evaluated
            // by AddRange, after Clear. The first of the new URIs is the selected one.
            this.ResourceUris.Clear();
            this.ResourceUris.AddRange(rus);
            this.selectedResourceUriIndex = 0;
            this.SelectedResourceUriIndex = 0;
        }

        public bool HasResourceUri
        {
            get
            {
                // The list counts as empty when it holds nothing or when its first entry equals
                // the null sentinel, as in CombinedUri.NullUri; Uri equality compares values, not
                // references.
                return ResourceUris.Any() && ResourceUris[0] != ResourceUri.NullUri;
            }
        }

        public override string ToString()
        {
            string info = Path.GetFileName(this.FileUri.LocalPath);
            info += " VU:" + this.VirtualUri.ToString();
            foreach (var ru in this.ResourceUris)
            {
                if (!string.IsNullOrWhiteSpace(ru.AsTrackInfo))
                {
                    string trackName = ru.AbsolutePath;
                    trackName = Path.GetFileNameWithoutExtension(trackName);
                    info += " RU:(" + trackName + ")";
                }
                else
                {
                    info += " RU:(--)";
                }
            }
            return info;
        }

        public bool Equals(CombinedUri other)
        {
            if (other == null)
            {
                return false;
            }
            // Uses Uri value equality on the file and virtual URIs. Resource URIs and the selected
            // index are ignored, matching GetHashCode.
            return this.FileUri == other.FileUri && this.VirtualUri == other.VirtualUri;
        }

        public override int GetHashCode()
        {
            return this.VirtualUri.GetHashCode() +
                this.FileUri.GetHashCode();
        }
    }
}
