/*
 * Writes an extended M3U playlist for a set of media items so a DLNA renderer can stream them, and
 * keeps a static map from each generated item name to its source file. CreatePlaylistFile clears
 * that map, records StartIndex and copies the transcode settings into DLNAStreamHelper. It then
 * writes, for each item, a custom info line with MIME type and album, plus width, height and
 * aspect ratio for video and images, followed by an EXTINF line and a URL under the resource path.
 * File extensions and resolutions depend on whether transcoding is needed, which is asked of the
 * UPnP manager for the currently selected device. All state here is static, so each call replaces
 * the previous playlist's map.
 */
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.MediaLibrary;
using Ellemex.MediaLibrary.SmmComponents;
using Elnolin.Plugins.DLNA.ViewModels;
using Olymp.Sdk;
using Olymp.Sdk.Helper;
using Olymp.Sdk.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using MediaController.PlayTo;
using System.ComponentModel.Composition;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Framework.MediaLibrary;

namespace Elnolin.Plugins.DLNA.Helper
{
	#region DLNAPlaylistFileInfo

	/// <summary>
	/// Info for paylist file
	/// </summary>
	public class DLNAPlaylistFileInfo
	{
		/// <summary>
		/// Records the source file behind one playlist entry; PlaylistIndexToFiles keys these by
		/// names such as Playlist_0.
		/// </summary>
		public DLNAPlaylistFileInfo(string filePath, string mimeType, TimeSpan duration)
		{
			FilePath = filePath;
			MimeType = mimeType;
			Duration = duration;
		}

		/// <summary>
		/// Content file path
		/// </summary>
		public string FilePath { get; set; }

		/// <summary>
		/// Content type
		/// </summary>
		public string MimeType { get; set; }

		/// <summary>
		/// Content duration
		/// </summary>
		public TimeSpan Duration { get; set; }
	}
	#endregion

	#region DLNAPlaylistFile
	/// <summary>
	/// DLNA playlist
	/// </summary>
	public static class DLNAPlaylistFile
	{
		#region public properties

		/// <summary>
		/// Playlist file
		/// </summary>
		public static string PlaylistFilePath { 
			// Builds the same path that CreatePlaylistFile writes to: the configured temp folder
			// if it exists, otherwise the system temp path, with Streaming\m3u8\playlist.m3u8
			// appended.
			get {
				string filePath = Properties.Settings.Default.TempFolder;
				if (filePath.IsNullOrEmpty() || !Directory.Exists(filePath))
				{
					filePath = Path.GetTempPath();
				}
				// Trimming the trailing backslash avoids a doubled separator when the parts are
				// joined.
				filePath = filePath.TrimEnd('\\');
				var playlistDir = filePath + "\\Streaming\\m3u8";
				return playlistDir + "\\playlist.m3u8";
			} 
		}

		/// <summary>
		/// Playlist and file path map table
		/// </summary>
		public static Dictionary<string, DLNAPlaylistFileInfo> PlaylistIndexToFiles
		{
			get
			{
				// Returns the live static dictionary, which CreatePlaylistFile clears and refills.
				return playlistIndexToFiles;
			}
		}

		/// <summary>
		/// Pointed by client to play sepcific item in playlist
		/// </summary>
		public static int StartIndex { get; set; }
		#endregion

		#region private method
		/// <summary>
		/// Matches only the prefix and ignores case, so "video/mp4" gives Video; null or any other
		/// prefix gives None.
		/// </summary>
		private static MediaKind GetMediaKind(string mimeType)
		{
			// I does not know how to get the media kind from mimetype well
			// the problem is see explain in http://msdn.microsoft.com/en-us/library/windows/desktop/ee663575(v=vs.85).aspx 
			if (mimeType != null)
			{
				if (mimeType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
					return MediaKind.Image;

				if (mimeType.StartsWith("video", StringComparison.OrdinalIgnoreCase))
					return MediaKind.Video;

				if (mimeType.StartsWith("audio", StringComparison.OrdinalIgnoreCase))
					return MediaKind.Audio;
			}

			return MediaKind.None;
		}

		/// <summary>
		/// The source extension, dot included, is kept when no transcoding is needed; otherwise, or
		/// when the name has no usable dot, a fallback is chosen per media kind. Transcoding is
		/// asked of the UPnP manager only when a selected device is available, and otherwise stays
		/// false.
		/// </summary>
		public static string GetFileExtension(string fileName, IObjectMetadata metadata, MediaKind mediaKind)
		{
			string extension = string.Empty;

			if (fileName == null)
			{
				return String.Empty;
			}

			string fileExt = fileName;
			int index = fileExt.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
			// index > 0 needs a dot after the first character; "song" or ".mp3" keeps no extension
			// and gets the kind's default.
			if (index > 0)
			{
				fileExt = fileExt.Substring(index);
			}

			bool needTranscoding = false;//default 
			var uPnPManager = CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
			var device = PlayToModel.Instance.SelectedItem;

			if (uPnPManager != null && device != null && device.IsAvailable)
			{
				uPnPManager.GetDeviceProtocolInfo(device.DeviceId);
				needTranscoding = uPnPManager.AutoDetectTranscoding(metadata, mediaKind);
			}

			// Examples: transcoded audio becomes .m3u8 when IsHLS agrees, otherwise .wav;
			// untranscoded song.flac keeps .flac; video gets .m3u8 when IsHLS is true, otherwise
			// its own extension or .ts. Any other kind yields an empty string.
			switch (mediaKind)
			{
				case MediaKind.Image:
					if (needTranscoding)
						extension = ".jpg";
					else
					{
						if (index > 0)
							extension = fileExt;
						else
							extension = ".jpg";
					}
					break;
				case MediaKind.Audio:
					if (needTranscoding == true)
					{
						if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, true, needTranscoding, false, false))
							extension = ".m3u8";
						else
							extension = ".wav";
					}
					else
					{
						if (index > 0)
							extension = fileExt;
						else
							extension = ".mp3";

					}
					break;
				case MediaKind.Video:
                    if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, needTranscoding))
						extension = ".m3u8";
					else
					{
						if (index > 0)
							extension = fileExt;
						else
							extension = ".ts";

					}

					break;
			}

			return extension;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public static bool CreatePlaylistFile(IEnumerable<IUIMediaItem> mediaItems, string resourcePath, int currentIndex)
		{
			// Clearing first means the map holds only the latest playlist, whose keys start again
			// at Playlist_0.
			playlistIndexToFiles.Clear();
			StartIndex = currentIndex;
            // Copied here because AutoGetImageResolution and AutoGetVideoResolution read these
            // values from DLNAStreamHelper.
            DLNAStreamHelper.DLNATranscodeResolution = Properties.Settings.Default.TranscodeResolution;
            DLNAStreamHelper.DLNATranscodeType = Properties.Settings.Default.TranscodeType;

			int mediaIndex = 0;
			string filePath = Properties.Settings.Default.TempFolder;
			if (filePath.IsNullOrEmpty() || !Directory.Exists(filePath))
			{
				filePath = Path.GetTempPath();
			}

			if (!filePath.IsNullOrEmpty())
			{
				try
				{
					filePath = filePath.TrimEnd('\\');
					var playlistDir = filePath + "\\Streaming\\m3u8";
					if (!Directory.Exists(playlistDir))
					{
						Directory.CreateDirectory(playlistDir);
					}

					// FileMode.Create replaces any previous playlist file.
					using (FileStream fileStream = new FileStream(playlistDir + "\\playlist.m3u8", FileMode.Create))
					{
						// The writer itself is never disposed, so the Flush at the end is what
						// pushes its buffered lines into the stream before the stream closes.
						StreamWriter writer = new StreamWriter(fileStream, Encoding.UTF8);

						writer.WriteLine("#EXTM3U");

						// With no items or no resource path, the file holds only the #EXTM3U
						// header and the method still returns true.
						if (mediaItems != null && resourcePath != null)
						{
							foreach (IUIMediaItem item in mediaItems)
							{
								if (item == null)
								{
									continue;
								}

								float duration = (float)item.Duration.TotalSeconds;
								string displayName = EscapeString(item.DisplayName);
								string artist = EscapeString(item.Artist);
								string album = EscapeString(item.Album);
								string itemName = "Playlist_" + mediaIndex.ToString(CultureInfo.InvariantCulture);
								string title = displayName;
								if (!artist.IsNullOrEmpty())
								{
									title = title + @" - " + artist;
								}

								string subResFileName = resourcePath;
								// Drops the resource path's last segment so item URLs sit beside
								// it; "a/b/list" gives "a/b/Playlist_0.mp3". A path with no slash
								// makes Substring throw, and the catch turns that into false.
								int index = subResFileName.LastIndexOf(@"/", StringComparison.OrdinalIgnoreCase);
                                subResFileName = subResFileName.Substring(0, index);
								MediaKind mediaKind = GetMediaKind(item.MimeType);
								// Without a MIME type, the kind is guessed from the local file's
								// extension.
								if (item.MimeType.IsNullOrEmpty())
								{
									mediaKind = FileExtensions.GuessMediaKindByExtension(item.Uri.LocalPath);
								}

								MediaPath mediaPath = null; 
								mediaPath = new MediaPath(item.Uri, false);
								IObjectMetadata metadata = GlobalMetadataProvider.GetMetadata(mediaPath, DLNAStreamHelper.GetMetadataPropertiesToExtract(), System.IO.File.GetLastWriteTimeUtc(item.Uri.LocalPath));
								
								string itemExtension = GetFileExtension(item.Uri.LocalPath, metadata, mediaKind);
								string playlistItem = itemName + itemExtension;

							    // Cover art uses the same base name with .cov and is listed only
							    // when the item has a thumbnail.
							    string covFile = itemName + ".cov";

								string coverFilePath = subResFileName + @"/" + covFile;
								subResFileName = subResFileName + @"/" + playlistItem;
								string mimeType = item.MimeType;
								// A missing MIME type is replaced by the bare kind word, or stays
								// empty for an unknown kind; the map below still stores the
								// original item.MimeType.
								if (mimeType.IsNullOrEmpty())
								{
									switch (mediaKind)
									{
										case MediaKind.Image:
											mimeType = "image";
											break;
										case MediaKind.Audio:
											mimeType = "audio";
											break;
										case MediaKind.Video:
											mimeType = "video";
											break;
									}
								}

								// A custom tag line written before each #EXTINF; EscapeString has
								// already turned commas inside the album into "\,".
								string infoString = @"#EXT-X-MHR-INF:MIMETYPE=" + mimeType + ",ALBUM=" + album;

								if (item.MediaKind == MediaKind.Video || item.MediaKind == MediaKind.Image)
								{
									int width = 0;
									int height = 0;
									
									float aspectRatio = item.AspectRatio;
									if (item.MediaKind == MediaKind.Image)
									{
										AutoGetImageResolution(item, metadata, out width, out height);
									}
									else if (item.MediaKind == MediaKind.Video)
									{
										AutoGetVideoResolution(item, metadata, out width, out height);
										// Height is derived from the chosen width and the aspect
										// ratio (16:9 when unknown), then rounded up to a multiple
										// of 4. Example: width 650 at 16:9 gives 365, which is
										// rounded up to 368.
										if (aspectRatio == 0)
										{
											aspectRatio = (float)(16.0 / 9.0);
										}
										height = (int)(width / aspectRatio);

										if (height % 4 != 0) {
											height = height + ( 4 - height % 4);
										}
									}
									else
									{
										width = item.Width;
										height = item.Height;
									}
									
									infoString = infoString + @",WIDTH=" + width.ToString(CultureInfo.InvariantCulture);
									infoString = infoString + @",HEIGHT=" + height.ToString(CultureInfo.InvariantCulture);
									infoString = infoString + @",ASPECTRATIO=" + aspectRatio.ToString(CultureInfo.InvariantCulture);
								}

								if (DLNAStreamHelper.HasThumbnail(item.Uri))
								{
									infoString = infoString + @",AlbumArtURI=" + coverFilePath;
								}

								// Marks the entry the client should start from; mediaIndex
								// advances only for written items, because null items are skipped
								// earlier.
								if (currentIndex == mediaIndex)
								{
									infoString = infoString + @",FirstItem=Yes";
								}

								// Example: a 213.5-second item "Song" by "Band" gives
								// "#EXTINF:213.5,Song - Band".
								string extInfString = @"#EXTINF:" + duration.ToString(CultureInfo.InvariantCulture) + @"," + title;

								writer.WriteLine(infoString);
								writer.WriteLine(extInfString);
								writer.WriteLine(subResFileName);

								// Add throws on a duplicate key; mediaIndex keeps each name unique
								// within one call.
								PlaylistIndexToFiles.Add(itemName, new DLNAPlaylistFileInfo(item.Uri.LocalPath, item.MimeType, item.Duration));

								mediaIndex++;
							}
						}
						writer.Flush();
					}
				}
				catch(Exception e)
				{
					// Any failure is traced and reported as false, and map entries added before
					// the failure remain.
					MHStackTrace.Instance.Trace(e);
					return false;
				}
			}

			return true;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static void AutoGetImageResolution(IUIMediaItem item, IObjectMetadata metadata, out int width, out int height)
		{
			int maxWidth = 4096;
			int maxHeight = 4096;
			bool needTranscoding = false;
			// Auto always transcodes for mobile receivers; otherwise the UPnP manager decides for
			// the selected available device, and transcoding stays off when there is none.
			switch (DLNAStreamHelper.DLNATranscodeType)
			{
				case TranscodeType.Auto:
					if (DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType))
					{
						needTranscoding = true;
						break;
					}
					var uPnPManager = CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
					var device = PlayToModel.Instance.SelectedItem;

					if (uPnPManager != null && device != null && device.IsAvailable)
					{
						uPnPManager.GetDeviceProtocolInfo(device.DeviceId);
						needTranscoding = uPnPManager.AutoDetectTranscoding(metadata, MediaKind.Image);
					}
					break;
				case TranscodeType.On:
					needTranscoding = true;
					break;
				case TranscodeType.Off:
					needTranscoding = false;
					break;
			}

			if (needTranscoding)
			{
				switch (DLNAStreamHelper.DLNATranscodeResolution)
				{
					case TranscodeResolution.Performance:
						maxWidth = 1280;
						maxHeight = 720;
						break;
					case TranscodeResolution.Middle:
						maxWidth = 1920;
						maxHeight = 1080;
						break;
					case TranscodeResolution.Quality:
						maxWidth = 4096;
						maxHeight = 4096;
						break;
					default:// default use 1080P
						maxWidth = 1920;
						maxHeight = 1080;
						break;
				}

				width = item.Width;
				height = item.Height;
				// An unknown size (zero or negative) takes the whole limit box.
				if (width <= 0 || height <= 0)
				{
					width = maxWidth;
					height = maxHeight;
				}
				else
				{
					// Scales down to fit the box while keeping the aspect ratio; the
					// cross-multiplication picks the side that limits. Example: 4000x3000 in
					// 1920x1080 gives 4,320,000 ≤ 5,760,000, so height limits, giving 1440x1080.
					if (width >= maxWidth || height >= maxHeight)
					{
						if ((width * maxHeight) > (height * maxWidth))
						{
							height = height * maxWidth / width;
							width = maxWidth;
						}
						else
						{
							width = width * maxHeight / height;
							height = maxHeight;
						}
					}
				}
			}
			else
			{
				width = item.Width;
				height = item.Height;
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static void AutoGetVideoResolution(IUIMediaItem item, IObjectMetadata metadata, out int width, out int height)
		{
			// Same logic as AutoGetImageResolution with smaller boxes; the caller then recomputes
			// the height from this width and the aspect ratio.
			int maxWidth = 1280;
			int maxHeight = 720;
			bool needTranscoding = false;
			switch (DLNAStreamHelper.DLNATranscodeType)
			{
				case TranscodeType.Auto:
					if (DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType))
					{
						needTranscoding = true;
						break;
					}
					var uPnPManager = CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
					var device = PlayToModel.Instance.SelectedItem;

					if (uPnPManager != null && device != null && device.IsAvailable)
					{
						uPnPManager.GetDeviceProtocolInfo(device.DeviceId);
						needTranscoding = uPnPManager.AutoDetectTranscoding(metadata, MediaKind.Video);
					}
					break;
				case TranscodeType.On:
					needTranscoding = true;
					break;
				case TranscodeType.Off:
					needTranscoding = false;
					break;
			}

			if (needTranscoding)
			{
				switch (DLNAStreamHelper.DLNATranscodeResolution)
				{
					case TranscodeResolution.Performance:
						maxWidth = 320;
						maxHeight = 240;
						break;
					case TranscodeResolution.Middle:
						maxWidth = 640;
						maxHeight = 480;
						break;
					case TranscodeResolution.Quality:
						maxWidth = 1280;
						maxHeight = 720;
						break;
					default:
						maxWidth = 640;
						maxHeight = 480;
						break;
				}

				width = item.Width;
				height = item.Height;
				if (width <= 0 || height <= 0)
				{
					width = maxWidth;
					height = maxHeight;
				}
				else
				{
					// Example: 1920x1080 in the Middle box 640x480 gives 921,600 > 691,200, so
					// width limits, giving 640x360.
					if (width >= maxWidth || height >= maxHeight)
					{
						if ((width * maxHeight) > (height * maxWidth))
						{
							height = height * maxWidth / width;
							width = maxWidth;
						}
						else
						{
							width = width * maxHeight / height;
							height = maxHeight;
						}
					}
				}
			}
			else
			{
				width = item.Width;
				height = item.Height;
			}
		}

		/// <summary>
		/// Only commas are escaped, as backslash-comma, because the info line uses commas between
		/// fields; null or empty input gives an empty string.
		/// </summary>
		private static string EscapeString(string str)
		{
			if (str.IsNullOrEmpty())
			{
				return string.Empty;
			}

			if (str.Contains(","))
			{
				return str.Replace(",", @"\,");
			}

			return str;
		}
		#endregion private method

		#region private field
		/// <summary>
		/// Shared static state; each CreatePlaylistFile call replaces its contents.
		/// </summary>
		private static Dictionary<string, DLNAPlaylistFileInfo> playlistIndexToFiles = new Dictionary<string, DLNAPlaylistFileInfo>();
		#endregion private field
	}
	#endregion DLNAPlaylistFile
}
