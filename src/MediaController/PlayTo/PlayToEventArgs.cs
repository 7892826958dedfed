/*
 * Defines the event argument types that play-to raises: a state change, a current-URI change with
 * both old and new file and virtual URIs, an error tied to its action, and a licence-check
 * refusal. Every property has a private setter and is set only in the constructor.
 */
using System;
using System.Collections.Generic;

namespace MediaController.PlayTo
{
    public class DLNAPlaybackStateEventArgs : EventArgs
    {
        public DLNAPlaybackStateEventArgs(IPlayToDeviceState state)
        {
            State = state;
        }

        public IPlayToDeviceState State { get; private set; }
    }

    public class DLNACurrentUriChangedEventArgs : EventArgs
    {
        /// <summary>
        /// File and virtual URIs are carried as separate previous/current pairs, and either one may
        /// change on its own.
        /// </summary>
        public DLNACurrentUriChangedEventArgs(Uri previousFileUri, Uri currentFileUri, Uri previousVirtualUri, Uri currentVirtualUri)
        {
            PreviousFileUri = previousFileUri;
            CurrentFileUri = currentFileUri;
            PreviousVirtualUri = previousVirtualUri;
            CurrentVirtualUri = currentVirtualUri;
        }

        public Uri PreviousFileUri { get; private set; }
        public Uri CurrentFileUri { get; private set; }
        public Uri PreviousVirtualUri { get; private set; }
        public Uri CurrentVirtualUri { get; private set; }
    }

    public class DLNAPlayToErrorEventArgs : EventArgs
    {
        /// <summary>
        /// uris defaults to null when an error concerns no particular files.
        /// </summary>
        public DLNAPlayToErrorEventArgs(IDLNAControllerAction action, Exception exception, IEnumerable<Uri> uris = null)
        {
            Action = action;
            Exception = exception;
            Uris = uris;
        }

        public IDLNAControllerAction Action { get; private set; }
        public Exception Exception { get; private set; }
        public IEnumerable<Uri> Uris { get; private set; }

        public override string ToString()
        {
            // Null Uris prints as an empty string, and concatenating a null Action or Exception
            // also gives an empty string, so ToString does not throw on missing parts.
            return "Action: " + Action + " Exception: " + Exception + " Uris: " + (Uris == null ? "" : string.Join(", ", Uris));
        }
    }

    /// <summary>
    /// Raised when a file's stream was refused by the licence check, so that the player can check
    /// again and go on.
    /// </summary>
    public class DLNACheckLicenseEventArgs : EventArgs
    {
        public DLNACheckLicenseEventArgs(string filePath, int index, bool isVideo)
        {
            FilePath = filePath;
            Index = index;
            IsVideo = isVideo;
        }

        public string FilePath { get; private set; }
        public int Index { get; private set; }
        public bool IsVideo { get; private set; }
    }
}
