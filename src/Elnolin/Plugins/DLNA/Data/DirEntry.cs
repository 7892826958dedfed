/*
 * Declares the DLNA plugin's shared data types: a disposable media item interface whose resources
 * are addressed by an int index, a bit-valued attribute enum for directory entries, a two-choice
 * photo transcoding resolution and an internal name constant. Nothing here runs on its own; the
 * types only shape what other code passes around.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics.CodeAnalysis;

namespace Elnolin.Plugins.DLNA.Data
{
	/// <summary>
	/// Because the item extends IDisposable, whoever obtains one must dispose it; every
	/// per-resource member takes the same int index used alongside ResourceCount.
	/// </summary>
	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
	[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
	public interface IUPnPMediaItem : IDisposable
	{
		Uri Uri { get; }

		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pn")]
		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Pn")]
		string UPnPMediaClass { get; }

		string DisplayName { get; }

		DateTime ModificationTime { get; }

		IStream OpenThumbnailAsStream(int width, int height, Ellemex.Framework.SmmContracts.ThumbnailSize size);

		int ResourceCount { get; }

		[SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "flag")]
		[SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#")]
		IStream OpenResourceAsStream(int index, string fileName, out int flag);

		Ellemex.Framework.SmmContracts.IObjectMetadata GetObjectMetadata(int index);

		bool GetIsTranscoded(int index);

		bool GetIsHLS(int index);
	}

	/// <summary>
	/// Each named value is a distinct power of two, so attributes combine with bitwise OR and are
	/// tested with AND. There is no zero member, so a default or unset value matches no name.
	/// </summary>
	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Dir")]
	[SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames")]
	[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Attrs")]
	[SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
	public enum DirEntryAttrs
	{
		File = 0x00001,
		Folder = 0x00002,
		Network = 0x00004,
		Hidden = 0x00008,
		System = 0x00010,
		Archive = 0x00020,
		Compressed = 0x00040,
		Encrypted = 0x00080,
		ReadOnly = 0x00100,
		Device = 0x00200,
		MountPoint = 0x00400,

		/// <summary>
		/// Sets all of the low 16 bits, covering every defined bit up to MountPoint (0x400) plus
		/// the unassigned ones.
		/// </summary>
		All = 0xFFFF
	}

	public enum PhotoTranscodingResolution
	{
		/// <summary>
		/// FullHD is 0, so it is what an uninitialised field of this type holds.
		/// </summary>
		[Olymp.Sdk.Helper.LocalizableDescription("IDS_PLUGIN_DLNA_ENUM_PHOTOTRANSCODINGRESOLUTION_FULLHD")]
		FullHD = 0,
		[Olymp.Sdk.Helper.LocalizableDescription("IDS_PLUGIN_DLNA_ENUM_PHOTOTRANSCODINGRESOLUTION_ULTRAHD")]
		UltraHD = 1,
	}

	internal static class UPnPStrings
	{
		internal const string DefaultServerName = "Ellemex MediaHome";
	}
}
