/*
 * Describes commands for a DLNA play-to device controller as small records. Each one carries an
 * action type, the player state it aims for, an exception set from outside, and the time it took,
 * taken from its age when Ended is called. Execute does nothing here, so these objects act as
 * queue entries whose outcome other code records; the action queue reads TimeNeeded and Exception
 * to judge player health. The subclasses fix the type and target state for setting URIs, getting
 * the playlist editor and playing a playlist item, and their ToString adds their own payload.
 */
using System;
using Ellemex.Framework.SmmBasics.Helper;
using Olymp.Sdk.Helper;
using System.Globalization;
using Olymp.Features.Playback;
using MediaController.PlayTo;
using System.Runtime.InteropServices;
using Ellemex.Framework.MediaLibrary.Helper;
using MediaController.PlayTo.DLNA;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Elnolin.Plugins.DLNA.Helper
{

	public class DLNAControllerAction : ControllerCommand<IPlayToDeviceController>, IDLNAControllerAction
	{
		#region public entries...........................................................

		/// <summary>
		/// TargetState is the player state the action should lead to; the one-argument overload
		/// passes MediaPlayerState.None.
		/// </summary>
		public DLNAControllerAction(DLNAControllerActionType type, MediaPlayerState targetState)
		{
			Type = type;
			TargetState = targetState;
		}

		/// <summary>
		/// An action with no player state to reach.
		/// </summary>
		public DLNAControllerAction(DLNAControllerActionType type)
			: this(type, MediaPlayerState.None)
		{
		}



		public DLNAControllerActionType Type { get; private set; }

		public MediaPlayerState TargetState { get; private set; }



		/// <summary>
		/// A non-null value is shown by ShortExceptionString and counts as a failure in the queue's
		/// consecutive-error count, unless the action is GetPosition.
		/// </summary>
		public Exception Exception { get; set; }



		public override void Execute(IPlayToDeviceController controller)
		{
		}



		#region ControllerCommand implementation
		public override bool IsRemoveAll
		{
			get
			{
				return false;
			}
		}
		#endregion ControllerCommand implementation





		/// <summary>
		/// Freezes the current Age as TimeNeeded; call it once when the action completes, because a
		/// zero TimeNeeded is how the queue recognises an action that has not run yet.
		/// </summary>
		public void Ended()
		{
			TimeNeeded = this.Age;
		}



		public override string ToString()
		{
			// Example: an Update action without an exception prints "Update  TimeNee:" followed by
			// the time; the empty exception text leaves a double space.
			return Type.ToString() + " " + ShortExceptionString + " TimeNee:" + TimeNeeded.DebugString();
		}

		#endregion public entries





		#region protected entries........................................................
		/// <summary>
		/// Empty when no exception is set. A COMException gives its error code in hex, e.g.
		/// ErrorCode 255 gives "Exception:0xFF"; any other exception gives its type name, e.g.
		/// "Exception:TimeoutException".
		/// </summary>
		protected string ShortExceptionString
		{
			get
			{
				if (Exception == null)
					return "";

				string s = "Exception:";

				COMException comException = Exception as COMException;
				if (comException != null)
					s += string.Format(CultureInfo.InvariantCulture, "0x{0:X}", comException.ErrorCode);
				else
					s += Exception.GetType().Name;

				return s;
			}
		}
		#endregion protected entries





		#region private entries..........................................................

		/// <summary>
		/// Stays TimeSpan.Zero until Ended runs.
		/// </summary>
		public TimeSpan TimeNeeded { get; private set; }

		#endregion private entries
	}

	/// <summary>
	/// Action for setting the Uri
	/// </summary>
	public class SetUriAction : DLNAControllerAction
	{
		#region private fields...........................................................

		/// <summary>
		/// Kept only for ToString, which formats it through DLNAPlayToDeviceController.DebugString.
		/// </summary>
		private IEnumerable<Uri> uris;

		#endregion private fields





		#region private entries

		/// <summary>
		/// Protected so that only the file and virtual URI subclasses create it; every URI action
		/// targets the Stopped state.
		/// </summary>
		protected SetUriAction(DLNAControllerActionType type, IEnumerable<Uri> uris)
			: base(type, MediaPlayerState.Stopped)
		{
			this.uris = uris;
		}
		#endregion private entries





		#region public override entries
		public override string ToString()
		{
			return Type.ToString() + " " + DLNAPlayToDeviceController.DebugString(uris) + " " + ShortExceptionString + " TimeNee" + TimeNeeded.DebugString();
		}
		#endregion public override entries
	}

	/// <summary>
	/// Action for setting the Uri via File
	/// </summary>
	public class SetFileUriAction : SetUriAction
	{
		public SetFileUriAction(IEnumerable<Uri> uris)
			: base(DLNAControllerActionType.SetFileUri, uris)
		{

		}
	}

	/// <summary>
	/// Action for setting the Uri while data is streaming
	/// </summary>
	public class SetVirtualUriAction : SetUriAction
	{
		public SetVirtualUriAction(IEnumerable<Uri> uris)
			: base(DLNAControllerActionType.SetVirtualUri, uris)
		{

		}

		/// <summary>
		/// Wraps the single URI in a one-element array.
		/// </summary>
		public SetVirtualUriAction(Uri uri)
			: this(new[] { uri })
		{

		}
	}

	/// <summary>
	/// Action for creating virtual palylist for streaming m3u8
	/// </summary>
	public class GetPlaylistEditorAction : DLNAControllerAction
	{
		#region public entries...........................................................
		public GetPlaylistEditorAction()
			: base(DLNAControllerActionType.GetVirtualPlaylistEditor, MediaPlayerState.Stopped)
		{

		}
		#endregion public entries
	}

	/// <summary>
	/// Action for playing playlist item
	/// </summary>
	public class PlayPlaylistItemAction : DLNAControllerAction
	{
		#region public entries...........................................................
		/// <summary>
		/// The index is used only by ToString here; the action targets the Playing state.
		/// </summary>
		public PlayPlaylistItemAction(int index)
			: base(DLNAControllerActionType.PlayPlaylistVirtualItem, MediaPlayerState.Playing)
		{
			this.index = index;
		}
		#endregion public entries





		#region public override entries
		public override string ToString()
		{
			return Type.ToString() + " index:" + index.DebugString() + " " + ShortExceptionString + " TimeNee" + TimeNeeded.DebugString();
		}
		#endregion public override entries

		#region private fields...........................................................
		private int index;
		#endregion private fields
	}
}
