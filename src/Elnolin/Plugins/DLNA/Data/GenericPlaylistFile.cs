using System;
using System.Diagnostics.CodeAnalysis;
using Nero.Framework.MediaLibrary;
using NMCoFoundationLib;

namespace Elnolin.Plugins.DLNA.Data
{
    /// <summary>
    /// Generic playlist file
    /// </summary>
    public class GenericPlaylistFile : GenericFile
    {
        /// <summary>
        /// Gets the playlist file.
        /// </summary>
        /// <value>The playlist file.</value>
        public PlaylistFile PlaylistFile { get; private set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericPlaylistFile"/> class.
        /// </summary>
        /// <param name="playlistFile">The playlist file.</param>
        public GenericPlaylistFile(PlaylistFile playlistFile)
            : base(playlistFile==null?null:playlistFile.File)
        {
            // A null playlistFile passes null to the base constructor, which throws
            // ArgumentNullException for "file" before this check runs.
            if (playlistFile == null)
            {
                throw new ArgumentNullException("playlistFile");
            }

            // Kept next to the base File so the playlist entry itself stays reachable.
            this.PlaylistFile = playlistFile;
        }
    }
}
