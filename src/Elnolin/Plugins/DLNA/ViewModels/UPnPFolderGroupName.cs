/*
 * A group key for the directory that holds a media item's URI. Equality, ordering and hashing all
 * use DirectoryPath without regard to case, so items from the same folder land in one group
 * whatever the case of their path. ToString gives the display name, first asking the device's data
 * service for the directory's name and falling back to a localized local folder name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Ellemex.Library;

namespace Elnolin.Plugins.DLNA.ViewModels
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn"), SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
    public class UPnPFolderGroupName : IComparable, IComparable<UPnPFolderGroupName>
    {
        /// <summary>
        /// A null URI throws. The directory is usually taken from LocalPath.
        /// </summary>
        public UPnPFolderGroupName(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            fileUri = uri;

            try
            {
                this.DirectoryPath = Path.GetDirectoryName(uri.LocalPath);
            }
            catch (PathTooLongException e)
            {
                // When the path is too long, it is cut at the last separator of either kind and
                // normalized to the primary separator. For example, on Windows "a/b/c.jpg" becomes
                // "a\b".
                System.Diagnostics.Trace.TraceWarning(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Path Is Too Long: {0}\n{1}", uri.LocalPath, e));
                string cutPath = uri.LocalPath.Substring(0, uri.LocalPath.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }));
                this.DirectoryPath = cutPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
        }

        public string DirectoryPath { get; private set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override string ToString()
        {
            if (string.IsNullOrEmpty(DirectoryPath))
            {
                return string.Empty;
            }

            string path = DirectoryPath;
            try
            {
                string dirPath = Path.GetDirectoryName(fileUri.AbsoluteUri).Replace(@"upnp:\", @"upnp:\\");
                var dir = Ellemex.Framework.SmmBasics.UriAccessFactory.OpenUriAs<NMDataServicesLib.INMDSDirectory>(new Uri((dirPath + Path.AltDirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                if (dir != null)
                {
                    path = dir.GetDisplayNameForId(null, 0);
                }
            }
            catch
            {
                path = ShellHelper.GetLocalizedFolderName(DirectoryPath);
            }
            return path;
        }

        public override int GetHashCode()
        {
            // Upper-casing keeps the hash consistent with the OrdinalIgnoreCase comparison, so
            // "C:\Pics" and "c:\pics" hash alike and compare equal.
            return DirectoryPath.ToUpperInvariant().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return this.CompareTo(obj) == 0;
        }

        public int CompareTo(object obj)
        {
            // A null argument always ranks this instance higher. Objects of other types are
            // compared by their ToString text, ordinally.
            if (obj == null) return 1;

            var other = obj as UPnPFolderGroupName;
            if ((object)other == null)
            {
                return string.Compare(this.ToString(), obj.ToString(), StringComparison.Ordinal);
            }
            return this.CompareTo(other);
        }

        public int CompareTo(UPnPFolderGroupName other)
        {
            if ((object)other == null)
                return 1;

            return String.Compare(this.DirectoryPath, other.DirectoryPath, StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator ==(UPnPFolderGroupName left, UPnPFolderGroupName right)
        {
            return Compare(left, right) == 0;
        }

        public static bool operator !=(UPnPFolderGroupName left, UPnPFolderGroupName right)
        {
            return Compare(left, right) != 0;
        }

        public static bool operator <(UPnPFolderGroupName left, UPnPFolderGroupName right)
        {
            return Compare(left, right) < 0;
        }

        public static bool operator >(UPnPFolderGroupName left, UPnPFolderGroupName right)
        {
            return Compare(left, right) > 0;
        }

        /// <summary>
        /// Handles null operands without dereferencing them: null sorts before any instance, and
        /// two nulls are equal.
        /// </summary>
        private static int Compare(UPnPFolderGroupName left, UPnPFolderGroupName right)
        {
            if ((object)left == null)
            {
                return (object)right != null ? -1 : 0;
            }
            else if ((object)right == null)
            {
                return 1;
            }
            return left.CompareTo(right);
        }

        /// <summary>
        /// The full item URI, kept for the device directory lookup in ToString.
        /// </summary>
        Uri fileUri;
    }
}
