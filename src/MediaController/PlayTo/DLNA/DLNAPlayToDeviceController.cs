/*
 * Drives one UPnP/DLNA renderer for "play to": it wraps the device's AVTransport service and its
 * optional RenderingControl service, hands file or playlist URIs to a playlist manager, and sends
 * Play, Pause, Stop, Seek, speed, volume and mute commands. Device state (playing, paused,
 * stopped, position, duration, speed, volume, allowed actions) is kept current in two ways:
 * LastChange events land in an event queue, and GetTransportInfo, GetPositionInfo and GetMediaInfo
 * are polled. Two timers drive the polling; a Play action arms them and a Stop or Exit action
 * disarms them. Every command and poll is wrapped as an action that is enqueued in an action queue
 * and then ended, and failures go through HandleError, which may raise ErrorHappened and clear the
 * playlist. Subscriber delegates are copied under one lock and usually invoked on a thread pool;
 * instances come only from the static factory, and Dispose stops the timers, unsubscribes and
 * releases the COM objects.
 */
using Olymp.Features.Playback;
using Ellemex.Framework.Core;
using Ellemex.MediaLibrary;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmBasics.Helper;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using Ellemex.License;
using Ellemex.Library;
using Ellemex.Library.Helper;
using Elnolin.Plugins.DLNA.Data;
using NMCoFoundationLib;
using NMMediaServerLib;
using NMUPnPServicesLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using NEE;
using Elnolin.Plugins.DLNA.Helper;
using Olymp.Sdk.Helper;
using Olymp.Sdk.Properties;
using Olymp.Sdk.ViewModels;
using Olymp.Sdk;

namespace MediaController.PlayTo.DLNA
{
    internal sealed class DLNAPlayToDeviceController : IPlayToDeviceController, IPlayToDeviceState, IPlayToClientDeviceCapabilities, INMCFEventContext, IDisposable
    {
        #region Fields

        /// <summary>
        /// TryParseTime tries these formats in order, and Seek writes its target with entry 0.
        /// Because FFFFFFF drops trailing zeros, a target of 83.5 seconds is sent as 0:01:23.5 and
        /// a target of 42 seconds as 0:00:42.
        /// </summary>
        private static readonly String[] UPnPMediaTimeFormatString = new String[] {
            "h\\:mm\\:ss\\.FFFFFFF",
            "h\\:mm\\:ss\\.0000000",
            "h\\:mm\\:ss",
            "h\\:mm\\:ss\\.fffffff", 
            "h\\:mm\\:ss",
        };
        #region Strings for UPnP AV service calls

        /// <summary>
        /// Name of the evented state variable whose value is a LastChange XML document.
        /// ProcessStateEvents reads it from each state-change event and hands it to the parser for
        /// that service.
        /// </summary>
        private const string LastChangeStateVariableKey = "LastChange";

        /// <summary>
        /// InitializeSupportedFeatures checks these action names against the service description,
        /// and SetNewTransportActions checks them against the CurrentTransportActions list. The
        /// X_DLNA_ entries are looked for only in that list: SeekTime or SeekByte is needed for
        /// CanSeek, and the entry starting with X_DLNA_PS carries the playback speeds.
        /// </summary>
        private const string ActionStringPlay = "Play";
        private const string ActionStringStop = "Stop";
        private const string ActionStringPause = "Pause";
        private const string ActionStringNext = "Next";
        private const string ActionStringPrevious = "Previous";
        private const string ActionStringSeek = "Seek";
        private const string ActionStringSeekTime = "X_DLNA_SeekTime";
        private const string ActionStringSeekByte = "X_DLNA_SeekByte";
        private const string ActionStringPlaybackSpeeds = "X_DLNA_PS";

        private const string ActionStringGetMediaInfo = "GetMediaInfo";
        private const string ActionStringGetTransportInfo = "GetTransportInfo";
        private const string ActionStringGetCurrentTransportActions = "GetCurrentTransportActions";
        private const string ActionStringGetPositionInfo = "GetPositionInfo";

        /// <summary>
        /// Parameter names whose allowed values are read from the service description: Speed of
        /// Play gives the speed strings, and Unit of Seek gives the seek units.
        /// </summary>
        private const string ActionStringParameterSpeed = "Speed";
        private const string ActionStringParameterUnit = "Unit";

        /// <summary>
        /// Seek units. For time seeks Seek prefers REL_TIME over ABS_TIME, and for byte seeks it
        /// prefers X_DLNA_REL_BYTE over X_DLNA_ABS_BYTE. Only the two time units make
        /// m_isSeekSupported true.
        /// </summary>
        private const string ActionStringSeekUnitValueAbsoluteTime = "ABS_TIME";
        private const string ActionStringSeekUnitValueRelativeTime = "REL_TIME";
        private const string ActionStringSeekUnitValueRelativeByte = "X_DLNA_REL_BYTE";
        private const string ActionStringSeekUnitValueAbsoluteByte = "X_DLNA_ABS_BYTE";
        

        #endregion
        #region Private members

        /// <summary>
        /// References handed in by the factory. m_avTransport is always non-null at construction,
        /// but m_renderingControl may be null, so every volume and mute path checks it first.
        /// Dispose releases the COM services and nulls the rest.
        /// </summary>
        private UPnPDataProvider m_dataProvider;
        private INMMediaServer m_mediaServer;
        private INMMSClientDevice m_clientDevice;
        private INMUPnPAVTransport m_avTransport;
        private INMUPnPRenderingControl m_renderingControl;
        private DLNAPlayToPlaylistManager m_playlistManager;

        /// <summary>
        /// One queue receives the events of both subscriptions. Each subscription is tagged with an
        /// empty marker context class, and ProcessStateEvents uses that class to tell the services
        /// apart.
        /// </summary>
        private INMCFEventQueue m_eventQueue;
        private INMCFEventSubscription m_eventSubscriptionAVTransport;
        private INMCFEventSubscription m_eventSubscriptionRenderingControl;

        /// <summary>
        /// Timer periods used while playing: state every 3 seconds, position every 2 seconds. Both
        /// timers are created disarmed and only SetNextUpdateTimer arms them.
        /// </summary>
        private readonly TimeSpan m_timerPeekStateEventsPeriodPlaying = TimeSpan.FromSeconds(3);
        private readonly TimeSpan m_timerPeekPositionEventsPeriodPlaying = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Set by Dispose before the timers are disposed. Timer callbacks test it with WaitOne(0)
        /// between steps, so a tick that is already running stops at its next check instead of
        /// calling services that are about to be released.
        /// </summary>
        private ManualResetEvent m_eventStopTimer = new ManualResetEvent(false);
        private System.Threading.Timer m_timerPeekStateEvents;
        private System.Threading.Timer m_timerPeekPositionEvents;

        /// <summary>
        /// One parser per service, because the AVTransport and RenderingControl LastChange
        /// documents are read with different parser types. They are created in the constructor and
        /// released in Dispose.
        /// </summary>
        private INMUPnPLastChangeParser m_lastChangeParserAVTransport;
        private INMUPnPLastChangeParser m_lastChangeParserRenderingControl;

        /// <summary>
        /// Every command and poll is enqueued here and then ended. Exit reads its IsExited and
        /// IsDead flags, and WL reads them for logging.
        /// </summary>
        private DLNAControllerActionQueue m_actionQueue;

        /// <summary>
        /// Set by SetFileUris and cleared in the finally block of PlayPlaylistItem. While it is
        /// set, polled position and duration are not copied into the public properties, so values
        /// from the previous item do not show up for the new one. It is volatile because the timer
        /// threads read it.
        /// </summary>
        internal volatile bool m_isSwitchingUri = false;

        /// <summary>
        /// These events act as non-blocking try-locks. A timer callback takes the token with
        /// WaitOne(0) and gives it back with Set, so if a tick is still running, the next tick of
        /// the same timer skips its poll. Both start signalled so the first tick goes ahead.
        /// </summary>
        private AutoResetEvent updatePlaybackStateEvent = new AutoResetEvent(true);
        private AutoResetEvent updatePlaybackPositionEvent = new AutoResetEvent(true);

		/// <summary>
		/// Guards Timer.Change in SetNextUpdateTimer against Timer.Dispose in Dispose. The timer
		/// fields are nulled inside this lock, so Change is never called on a disposed timer.
		/// </summary>
		private object m_lockTimer = new object();

        /// <summary>
        /// Static tracker that the factory registers each new controller with.
        /// </summary>
        private static LifetimeSurveyor<DLNAPlayToDeviceController> surveyor = new LifetimeSurveyor<DLNAPlayToDeviceController>();
        private bool isDisposeCalled;
        /// <summary>
        /// Created on the first license-limited event, with an MTA apartment, to run
        /// PatentActivation on the transport. Dispose closes it.
        /// </summary>
        private BackgroundThreadWithDispatcher patentActivationThread;
        /// <summary>
        /// Counts consecutive disconnect errors from GetPositionInfo. The third one triggers
        /// HandleError and resets the count, and any poll that is not a disconnect failure also
        /// resets it.
        /// </summary>
        private int UpdateCurrentPositionErrorTimes;
        /// <summary>
        /// None of these three is ever assigned, so each holds TimeSpan.Zero. They serve as the "no
        /// position" and "no duration" values.
        /// </summary>
        private static TimeSpan zeroTimeSpan;
        private static TimeSpan defaultPosition;
        private static TimeSpan defaultDuration;
        /// <summary>
        /// Set by Pause before the device confirms, and cleared by PlayItem or by a failed Pause.
        /// While it is set, a polled position of 00:00:00 does not overwrite CurrentPosition.
        /// </summary>
        private bool isPauseCalled;
        /// <summary>
        /// Media items of the last M3U playlist file. The license-limited handler uses them to
        /// rebuild the playlist file when the license check passes.
        /// </summary>
        private IEnumerable<IUIMediaItem> files;
        /// <summary>
        /// Set by CreatePlaylistFile so the next Play starts the list from item 0 even if the
        /// device is paused. Play clears it.
        /// </summary>
        private bool startNewPlaylist;
        /// <summary>
        /// Last URI given to SetFileUri(uri, attempts). The auto-detect retries in
        /// UpdateCurrentPlaybackStateByPolling and PlayPlaylistItem set it on the device again.
        /// </summary>
        private Uri transcodeFileUri;

		#endregion
        #region IPlayToDeviceController supported features

        /// <summary>
        /// True when CurrentTransportActions contains X_DLNA_SeekTime. Seek then uses time units;
        /// otherwise it converts the target to a byte offset.
        /// </summary>
        private bool isSupportTimeSeek;
        /// <summary>
        /// Original file size used for byte seeks. Seek loads it from metadata only while it is 0,
        /// and Play resets it to 0 on each fresh start.
        /// </summary>
        private long fileSize;
        /// <summary>
        /// Media-kind flags. PlayItem(index, ...) sets them from metadata, Play sets isSlideshow,
        /// isPicture makes the position timer call GetMediaInfo instead of GetPositionInfo, and
        /// isSlideshow turns off CanNext and CanPrevious.
        /// </summary>
        private bool isSlideshow = false;
        private bool isMusic = false;
        private bool isVideo = false;
        private bool isPicture = false;

        #endregion

        #region Events
        /// <summary>
        /// Delegate fields behind the public events. They are added, removed and copied only under
        /// m_lockEvents, and Dispose nulls them.
        /// </summary>
        private event EventHandler<DLNAPlaybackStateEventArgs> m_playbackStateChanged;
        private event EventHandler<DLNACurrentUriChangedEventArgs> m_currentUriChanged;
        private event EventHandler<DLNAPlayToErrorEventArgs> m_errorHappened;
        private event EventHandler<EventArgs> m_AutoDetectPlayedAgain;
        /// <summary>
        /// Static event shared by all instances. Stop raises it synchronously, and
        /// UpdateStateVariables raises it in mobile M3U mode whenever the device reports STOPPED.
        /// </summary>
        public static event EventHandler<EventArgs> playbackStopped;
        private object m_lockEvents = new object();
        #endregion
        #region Helpers

        /// <summary>
        /// Instance number taken from the static counter at construction, so the first controller
        /// gets 1. WLShort prints it.
        /// </summary>
        private readonly int m_Id = ++s_id;
        private static int s_id = 0;

        #endregion
        #endregion

        #region Public members

        // IPlayToDeviceController supported features
        private bool m_isPlaySupported = false;
        /// <summary>
        /// Flags read from the service description. SetNewTransportActions combines them with the
        /// live CurrentTransportActions list to set CanPlay, CanPause and the other Can flags.
        /// </summary>
        private bool m_isPauseSupported = false;
        private bool m_isStopSupported = false;
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private bool m_isNextSupported = false;
        private bool m_isPreviousSupported = false;
        private bool m_isSeekSupported = false;
        /// <summary>
        /// Raw Speed strings the device allows for Play. GetSpeedString picks the one closest to a
        /// wanted speed.
        /// </summary>
        private IEnumerable<string> m_supportedSpeedStrings = new List<string>();
        /// <summary>
        /// Seek units the device allows. Seek picks its unit from this set, and
        /// InitializeSupportedFeatures derives m_isSeekSupported from it.
        /// </summary>
        private IEnumerable<string> m_supportedUnitStrings = new HashSet<string>();
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private bool m_isGetMediaInfoSupported = false;
        private bool m_isGetTransportInfoSupported = false;
        private bool m_isGetCurrentTransportActionsSupported = false;
        private bool m_isGetPositionInfoSupported = false;
        /// <summary>
        /// Device volume range, read from the DesiredVolume range of SetVolume. Volume is
        /// normalised against it to 0..1, so with 0..100 a device value of 40 becomes 0.4.
        /// </summary>
        private uint m_minVolume = 0;
        private uint m_maxVolume = 100;

        /// <summary>
        /// Transport state strings that CurrentTransportStateFromString maps to the enum. Any other
        /// string maps to UNKNOWN.
        /// </summary>
        private const string AVTransportStateStringPlaying = "PLAYING";
        private const string AVTransportStateStringStopped = "STOPPED";
        private const string AVTransportStateStringTransitioning = "TRANSITIONING";
        private const string AVTransportStateStringPausedPlayback = "PAUSED_PLAYBACK";
        private const string AVTransportStateStringPausedRecording = "PAUSED_RECORDING";
        private const string AVTransportStateStringRecording = "RECORDING";
        private const string AVTransportStateStringNoMediaPresent = "NO_MEDIA_PRESENT";

        /// <summary>
        /// Transport status strings. Only OK makes UpdateStateVariables mark the play, pause and
        /// stop flags as valid.
        /// </summary>
        private const string AVTransportStatusStringOk = "OK";
        private const string AVTransportStatusStringErrorOccurred = "ERROR_OCCURRED";

        /// <summary>
        /// Last state and status from GetTransportInfo, written through out parameters.
        /// UpdateStateVariables derives IsPlaying, IsPaused and IsStopped from them.
        /// </summary>
        private NMUPNP_AVTRANSPORT_STATE m_currentTransportState = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT;
        private NMUPNP_AVTRANSPORT_STATUS m_currentTransportStatus = NMUPNP_AVTRANSPORT_STATUS.NMUPNPAVTS_STATUS_OK;

        /// <summary>
        /// Polling switches. All start true, and the only one ever cleared is the duration switch,
        /// when a LastChange event supplies CurrentMediaDuration.
        /// </summary>
        private bool m_bNeedsTransportStatePolling = true;
        private bool m_bNeedsTransportActionsPolling = true;
        private bool m_bNeedsMediaDurationPolling = true;
        private bool m_bNeedsVolumePolling = true;

        /// <summary>
        /// Last line written by WL or WLShort. It suppresses repeated lines and is what ToString
        /// returns.
        /// </summary>
        private string lastDebugString = "";
        private const string RenderingControlVolumeChannelMaster = "Master";
        /// <summary>
        /// Last values read from the device. DisplayName and DeviceId return them when the device
        /// reference is gone or throws.
        /// </summary>
        private string lastDisplayName = "(null)";
        private string lastDeviceId = "(null)";
        /// <summary>
        /// Duration from the item's DIDL metadata, with MinValue meaning unknown. Polled durations
        /// that differ from it by more than 10 seconds are rejected, and it is the fallback when
        /// the device gives none.
        /// </summary>
        private TimeSpan didlDuration = TimeSpan.MinValue;
        /// <summary>
        /// COM error codes, compared as unsigned values, that IsErrorDisconnected treats as a lost
        /// device connection.
        /// </summary>
        private uint[] disconnectErrors = { 2147748799u, 2147748820u, 2147748844u, 2147944122u };
        /// <summary>
        /// The last 100 error event arguments, filled by self_ErrorHappened.
        /// </summary>
        private Queue<DLNAPlayToErrorEventArgs> errors = new Queue<DLNAPlayToErrorEventArgs>();

        

        /// <summary>
        /// The setup order matters. The playlist manager and parsers come first, then the error
        /// recorder, then the event queue and subscriptions, then the disarmed timers, then the
        /// static file-item hooks and the capability flags, and last one synchronous poll. The
        /// timers get a WeakReference, so a pending timer does not keep the controller alive.
        /// </summary>
        private DLNAPlayToDeviceController(UPnPDataProvider dataProvider, INMMediaServer mediaServer, INMMSClientDevice clientDevice, INMUPnPAVTransport avTransport, INMUPnPRenderingControl renderingControl)
        {
            m_dataProvider = dataProvider;
            m_mediaServer = mediaServer;
            m_clientDevice = clientDevice;
            m_avTransport = avTransport;
            m_renderingControl = renderingControl;

            // The playlist manager gets this controller and a callback. The callback forwards its
            // URI changes to CurrentUriChanged.
            m_playlistManager = new DLNAPlayToPlaylistManager(mediaServer, clientDevice, this, avTransport, dataProvider, PlaylistManager_UriChanged);
            // The queue gets a delegate rather than a string, so it reads the current DisplayName
            // every time.
            m_actionQueue = new DLNAControllerActionQueue(() => { return this.DisplayName; });

            INMUPnPLastChangeParserFactory lastChangeParserFactory = new NMUPnPLastChangeParserFactoryClass() as INMUPnPLastChangeParserFactory;
            m_lastChangeParserAVTransport = lastChangeParserFactory.CreateParser(UPNP_LASTCHANGE_PARSER_TYPE.NMUPNP_AVTRANSPORT_LAST_CHANGE_PARSER);
            m_lastChangeParserRenderingControl = lastChangeParserFactory.CreateParser(UPNP_LASTCHANGE_PARSER_TYPE.NMUPNP_RENDERINGCONTROL_LAST_CHANGE_PARSER);
            // The factory is only needed to create the two parsers, so it is released right away.
            if (Marshal.IsComObject(lastChangeParserFactory)) Marshal.ReleaseComObject(lastChangeParserFactory);

            // The controller subscribes itself first, so every error is recorded even when no one
            // else listens.
            ErrorHappened += self_ErrorHappened;

            m_eventQueue = new NMCFEventQueueClass();

            // Both subscriptions post into the same queue, each tagged with its own marker
            // context.
            m_eventSubscriptionAVTransport = m_avTransport.SubscribeForEvents(m_eventQueue, new AVTransportEventContext());

            if (m_renderingControl != null)
            {
                m_eventSubscriptionRenderingControl = m_renderingControl.SubscribeForEvents(m_eventQueue, new RenderingControlEventContext());
            }

            // An infinite due time creates each timer disarmed. The stored period takes effect
            // only once SetNextUpdateTimer calls Change.
            m_timerPeekStateEvents = new Timer(o => ProcessStateEvents(o), new WeakReference(this), TimeSpan.FromMilliseconds(Timeout.Infinite), m_timerPeekStateEventsPeriodPlaying);
            m_timerPeekPositionEvents = new Timer(o => ProcessPositionEvents(o), new WeakReference(this), TimeSpan.FromMilliseconds(Timeout.Infinite), m_timerPeekPositionEventsPeriodPlaying);

            // These are static events, so they hold this instance until Dispose removes the
            // handlers. Removal works because delegates for the same target and method compare
            // equal.
            UPnPFileItem.PlaybackStopped += new EventHandler<EventArgs>(UPnPFileItem_PlaybackStopped);
            UPnPFileItem.LicenseLimited += new EventHandler<DLNACheckLicenseEventArgs>(UPnPFileItem_LicenseLimited);
			// This must run before the first poll, because the polls check the m_isGet...Supported
			// flags it sets.
			InitializeSupportedFeatures();
            // From this point on, the DLNAPlayToDeviceController object will receive state change updates from the PlayTo device
            UpdatePlaybackStateByPolling();
        }

        /// <summary>
        /// Calls the disposing path and skips finalization. Later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the timers and waits for them, frees the wait handles and static hooks, then stops
        /// the device if it is playing or paused, releases the COM services and parsers,
        /// unsubscribes, and drops the event handlers. Errors from Stop and Unsubscribe are
        /// ignored, since the device may already be gone.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void Dispose(bool disposing)
        {
            // Makes a second call a no-op, so nothing is released twice.
            if (isDisposeCalled)
            {
                return;
            }
            isDisposeCalled = true;

            if (disposing)
            {
                WL("Disposing");
                if (m_timerPeekStateEvents != null)
                {
                    // Signalled before the timers are disposed, so a callback that is still
                    // running leaves at its next check.
                    if (m_eventStopTimer != null)
                    {
                        m_eventStopTimer.Set();
                    }
                    // Timer.Dispose(WaitHandle) signals once all queued callbacks have finished.
                    // The wait happens outside m_lockTimer, so a callback that reaches
                    // SetNextUpdateTimer can take the lock, find the field null and return.
                    var stateTimerDisposed = new ManualResetEvent(false);
                    lock (m_lockTimer)
                    {
                        m_timerPeekStateEvents.Dispose(stateTimerDisposed);
                        m_timerPeekStateEvents = null;
                    }
                    // After this wait no state callback can still use the services released below.
                    stateTimerDisposed.WaitOne();
                    stateTimerDisposed.Dispose();
                }
                if (m_timerPeekPositionEvents != null)
                {
                    var positionTimerDisposed = new ManualResetEvent(false);
                    lock (m_lockTimer)
                    {
                        m_timerPeekPositionEvents.Dispose(positionTimerDisposed);
                        m_timerPeekPositionEvents = null;
                    }
                    positionTimerDisposed.WaitOne();
                    positionTimerDisposed.Dispose();
                }
                if (m_eventStopTimer != null)
                {
                    m_eventStopTimer.Dispose();
                    m_eventStopTimer = null;
                }
                // These handles are freed only after both timers are gone, because the callbacks
                // use them.
                if (updatePlaybackStateEvent != null)
                {
                    updatePlaybackStateEvent.Dispose();
                    updatePlaybackStateEvent = null;
                }
                if (updatePlaybackPositionEvent != null)
                {
                    updatePlaybackPositionEvent.Dispose();
                    updatePlaybackPositionEvent = null;
                }
                // Uses new delegates of the same methods. They compare equal to the ones added in
                // the constructor, so the handlers are really removed.
                UPnPFileItem.PlaybackStopped -= new EventHandler<EventArgs>(UPnPFileItem_PlaybackStopped);
                UPnPFileItem.LicenseLimited -= new EventHandler<DLNACheckLicenseEventArgs>(UPnPFileItem_LicenseLimited);
            }

            // Each COM object is released only if it really is a COM object and is nulled
            // afterwards, so the checks that follow see it as gone.
            if (m_lastChangeParserAVTransport != null)
            {
                if (Marshal.IsComObject(m_lastChangeParserAVTransport)) Marshal.ReleaseComObject(m_lastChangeParserAVTransport);
                m_lastChangeParserAVTransport = null;
            }
            if (m_lastChangeParserRenderingControl != null)
            {
                if (Marshal.IsComObject(m_lastChangeParserRenderingControl)) Marshal.ReleaseComObject(m_lastChangeParserRenderingControl);
                m_lastChangeParserRenderingControl = null;
            }
            if (m_avTransport != null)
            {
                try
                {
                    // The device is told to stop only if it was playing or paused. Any error is
                    // ignored because the device may have disconnected.
                    if (IsPlaying || IsPaused)
                    {
                        m_avTransport.Stop();
                    }
                }
                catch (Exception)
                {
                }
                if (Marshal.IsComObject(m_avTransport)) Marshal.ReleaseComObject(m_avTransport);
                m_avTransport = null;
            }
            if (m_renderingControl != null)
            {
                if (Marshal.IsComObject(m_renderingControl)) Marshal.ReleaseComObject(m_renderingControl);
                m_renderingControl = null;
            }
            if (m_playlistManager != null)
            {
                m_playlistManager.Dispose();
                m_playlistManager = null;
            }
            // Unsubscribe errors are ignored so the COM object is still released.
            if (m_eventSubscriptionAVTransport != null)
            {
                try
                {
                    m_eventSubscriptionAVTransport.Unsubscribe();
                }
                catch (Exception)
                {
                }
                if (Marshal.IsComObject(m_eventSubscriptionAVTransport)) Marshal.ReleaseComObject(m_eventSubscriptionAVTransport);
                m_eventSubscriptionAVTransport = null;
            }
            if (m_eventSubscriptionRenderingControl != null)
            {
                try
                {
                    m_eventSubscriptionRenderingControl.Unsubscribe();
                }
                catch (Exception)
                {
                }
                if (Marshal.IsComObject(m_eventSubscriptionRenderingControl)) Marshal.ReleaseComObject(m_eventSubscriptionRenderingControl);
                m_eventSubscriptionRenderingControl = null;
            }
            if (patentActivationThread != null)
            {
                patentActivationThread.Close();
                patentActivationThread = null;
            }

            // Dropping these references makes DisplayName and DeviceId fall back to their cached
            // values.
            m_dataProvider = null;
            m_mediaServer = null;
            m_clientDevice = null;

            // Clearing the handler fields means no subscriber is called after Dispose.
            m_playbackStateChanged = null;
            m_currentUriChanged = null;
            m_errorHappened = null;
            m_AutoDetectPlayedAgain = null;

            // In HLS mode a running transcode is stopped, under the streaming lock that the other
            // HLS paths also use.
            if (CommonSettings.Instance.IsHLS)
            {
                lock (DLNAStreamHelper.StreamingLock)
                {
                    DLNAStreamHelper.StopHLSTranscode();
                }
            }
        }

        /// <summary>
        /// Builds a controller from the client device's media controller. Missing arguments, a
        /// device without a media controller, or any failure while getting the services returns
        /// null after Trace.Fail. AVTransport is required and RenderingControl is optional. The new
        /// controller owns the two services and is registered with the surveyor.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal static DLNAPlayToDeviceController CreateDeviceController(UPnPDataProvider dataProvider, INMMediaServer mediaServer, INMMSClientDevice clientDevice)
        {
            if (dataProvider == null || mediaServer == null || clientDevice == null)
            {
                Trace.Fail("Missing media server or client device");
                return null;
            }
            // A device without the UPnP media controller interface cannot be driven, so no
            // controller is made.
            if (!clientDevice.HasMediaController)
            {
                Trace.Fail("Device does not support the UPnP Media Controller interface");
                return null;
            }

            // Locals start as null so the finally block can tell what was obtained.
            INMUPnPMediaController mediaController = null;
            INMUPnPAVTransport avTransport = null;
            INMUPnPRenderingControl renderingControl = null;
            try
            {
                mediaController = clientDevice.GetMediaController();
                if (mediaController == null)
                {
                    Trace.Fail("Cannot get media controller");
                    return null;
                }
                avTransport = mediaController.GetAVTransport();
                if (avTransport == null)
                {
                    Trace.Fail("Cannot get av transport");
                    return null;
                }
                // May be null, and the controller then reports no volume and no mute.
                renderingControl = mediaController.GetRenderingControl();
            }
            catch (Exception ex)
            {
                Trace.Fail(ex.ToString());
                return null;
            }
            finally
            {
                // Only the services are kept, so the media controller is released on every path,
                // success or failure.
                if (mediaController != null)
                {
                    if (Marshal.IsComObject(mediaController)) Marshal.ReleaseComObject(mediaController);
                    mediaController = null;
                }
            }

            // From here on the controller owns avTransport and renderingControl and releases them
            // in Dispose.
            var controller = new DLNAPlayToDeviceController(dataProvider, mediaServer, clientDevice, avTransport, renderingControl);
            surveyor.AddCreated(controller);
            return controller;
        }

        /// <summary>
        /// Runs the action synchronously on the WPF dispatcher. When there is no Application or no
        /// dispatcher the action is simply not run, and TranscodeOptions then stays null.
        /// </summary>
        internal static void InvokeInUIThread(Action action)
        {
            var application = System.Windows.Application.Current;
            if (application != null)
            {
                var dispatcher = application.Dispatcher;
                if (dispatcher != null)
                {
                    dispatcher.Invoke(action);
                }
            }
        }

        /// <summary>
        /// Handler for a static event from the file items, so every live controller receives it. It
        /// marks the device stopped locally and raises PlaybackStateChanged on the thread pool.
        /// </summary>
        void UPnPFileItem_PlaybackStopped(object sender, EventArgs e)
        {
            IsStopped = true;
            EventHandler<DLNAPlaybackStateEventArgs> invocationList = null;
            lock (m_lockEvents)
            {
                // The delegate is copied under the lock and invoked outside it. Handlers added or
                // removed meanwhile do not affect this call, and a slow handler does not hold the
                // lock.
                invocationList = (m_playbackStateChanged != null) ? (EventHandler<DLNAPlaybackStateEventArgs>)m_playbackStateChanged.Clone() : null;
            }
            if (invocationList != null)
            {
                DLNAPlaybackStateEventArgs eventArgs = new DLNAPlaybackStateEventArgs(this);
                SimpleTaskThreadPool.QueueUserWorkItem("DLNAPlayToDeviceController.DLNAPlaybackState", () => invocationList(this, eventArgs));
            }
        }

        /// <summary>
        /// Handles a license-limited event for one item. It flags the license check, stops the
        /// polling timers, runs PatentActivation on the dedicated MTA thread, and then on the pool
        /// checks the transcode license. If the check reports a limit it stops playback and reports
        /// the state; if not, it rebuilds the M3U playlist file at the event's index and plays.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void UPnPFileItem_LicenseLimited(object sender, DLNACheckLicenseEventArgs e)
        {
            // The thread is made once and reused for later events. Dispose closes it.
            if (patentActivationThread == null)
            {
                patentActivationThread = new BackgroundThreadWithDispatcher("PatentActivation thread", ApartmentState.MTA);
            }
            this.IsLicenseChecking = true;
            // Disarms both timers so polling does not overwrite state while the check runs.
            SetNextUpdateTimer(false);
			
            // Any exception from PatentActivation is only traced.
            patentActivationThread.Invoke(() =>
            {
                try
                {
                    m_avTransport.PatentActivation(null);
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.Message);
                }
            });
            SimpleTaskThreadPool.QueueUserWorkItem(() =>
            {
                // True means limited. The stream type comes from the video or audio setting,
                // depending on the event.
                if (TranscodeLimitationCheckHelper.CheckTranscodeLicenseLimitation((e.IsVideo ? CommonSettings.Instance.DLNAVideoTranscodeStreamType.ToString() : CommonSettings.Instance.DLNAAudioTranscodeStreamType.ToString()), new List<Uri> { new Uri(e.FilePath) }, true))
                {
                    this.IsLicenseChecking = false;
                    this.Stop();
                    IsStopped = true;

                    // Here the state event is invoked directly on the pool thread, not queued
                    // again.
                    EventHandler<DLNAPlaybackStateEventArgs> invocationList = null;
                    lock (m_lockEvents)
                    {
                        invocationList = (m_playbackStateChanged != null) ? (EventHandler<DLNAPlaybackStateEventArgs>)m_playbackStateChanged.Clone() : null;
                    }
                    if (invocationList != null)
                    {
                        DLNAPlaybackStateEventArgs eventArgs = new DLNAPlaybackStateEventArgs(this);
                        invocationList(this, eventArgs);
                    }
                }else{
                    // Rebuilds the playlist file from the items saved by CreatePlaylistFile, then
                    // starts playback. IsLicenseChecking is cleared only after Play returns.
                    CreatePlaylistFile(files, e.Index);
                    this.Play();
                    this.IsLicenseChecking = false;
                }
                
            });
        }

        #region IPlayToDeviceController PlaybackStateChanged event

        /// <summary>
        /// The accessors take m_lockEvents so that the code raising the event can copy the delegate
        /// under the same lock.
        /// </summary>
        public event EventHandler<DLNAPlaybackStateEventArgs> PlaybackStateChanged
        {
            add
            {
                lock (m_lockEvents)
                {
                    m_playbackStateChanged += value;
                }
            }
            remove
            {
                lock (m_lockEvents)
                {
                    m_playbackStateChanged -= value;
                }
            }
        }

        #endregion

        #region IPlayToDeviceController CurrentUriChanged event

        public event EventHandler<DLNACurrentUriChangedEventArgs> CurrentUriChanged
        {
            add
            {
                lock (m_lockEvents)
                {
                    m_currentUriChanged += value;
                }
            }
            remove
            {
                lock (m_lockEvents)
                {
                    m_currentUriChanged -= value;
                }
            }
        }
        public event EventHandler<EventArgs> AutoDetectPlayedAgain
        {
            add
            {
                lock (m_lockEvents)
                {
                    m_AutoDetectPlayedAgain += value;
                }
            }
            remove
            {
                lock (m_lockEvents)
                {
                    m_AutoDetectPlayedAgain -= value;
                }
            }
        }

        /// <summary>
        /// Forwards the playlist manager's URI change to CurrentUriChanged on the thread pool,
        /// passing the same event args.
        /// </summary>
        private void PlaylistManager_UriChanged(object sender, DLNACurrentUriChangedEventArgs args)
        {
            EventHandler<DLNACurrentUriChangedEventArgs> invocationList = null;
            lock (m_lockEvents)
            {
                invocationList = (m_currentUriChanged != null) ? (EventHandler<DLNACurrentUriChangedEventArgs>)m_currentUriChanged.Clone() : null;
            }
            if (invocationList != null)
            {
                SimpleTaskThreadPool.QueueUserWorkItem("DLNAPlayToDeviceController.PlaylistManager_UriChanged", () => invocationList(this, args));
            }
        }

        #endregion
        #region IPlayToDeviceController ErrorHappened event

        public event EventHandler<DLNAPlayToErrorEventArgs> ErrorHappened
        {
            add
            {
                lock (m_lockEvents)
                {
                    m_errorHappened += value;
                }
            }
            remove
            {
                lock (m_lockEvents)
                {
                    m_errorHappened -= value;
                }
            }
        }
		#endregion

		#region Events & Timers

		/// <summary>
		/// Timer entry point. If the controller has already been collected the weak reference is
		/// empty and the tick does nothing.
		/// </summary>
		private static void ProcessStateEvents(object o)
		{
			WeakReference weakRef = o as WeakReference;
			if (weakRef != null)
			{
				DLNAPlayToDeviceController oThis = weakRef.Target as DLNAPlayToDeviceController;
				if (oThis != null)
				{
					oThis.ProcessStateEvents();
				}
			}
		}

		/// <summary>
		/// Runs on each state tick. It first drains the UPnP event queue into the state properties,
		/// then takes the poll token, polls the transport state, re-reads the capabilities when
		/// playback has just begun, returns the token, and raises PlaybackStateChanged. The stop
		/// signal is checked between steps so Dispose can cut a tick short.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void ProcessStateEvents()
		{
			// A thread's name can be set only once and pool threads are reused, so it is set only
			// when still empty.
			if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "DLNAPlayToDeviceController " + DebugHelper.DebugString(DisplayName) + ".ProcessPendingEvents";

			// Process pending UPnP events
			try
			{
				// Checking the stop signal on every pass lets Dispose end a long drain.
				while (m_eventQueue.HasEvents() && !m_eventStopTimer.WaitOne(0))
				{
					var cfEvent = m_eventQueue.PeekEvent();

					INMUPnPEventServiceStateChanged stateChangeEvent = cfEvent as INMUPnPEventServiceStateChanged;
					if (stateChangeEvent != null)
					{
						var context = cfEvent.GetContext();
						// The context class tells which service sent the event, and so which
						// parser and instance ID to use. RenderingControl events are skipped when
						// that service is absent.
						if (context is AVTransportEventContext)
						{
							try
							{
								var instanceId = m_avTransport.GetInstanceID();
								var lastChange = stateChangeEvent.GetStateVariables().GetValue(LastChangeStateVariableKey) as String;
								var propertyDictionary = ParseLastChangeXML(m_lastChangeParserAVTransport, instanceId, lastChange);
								UpdatePlaybackStateFromStateVariables(propertyDictionary);
							}
							catch (System.Exception)
							{
							}
						}
						else if ((context is RenderingControlEventContext) && (m_renderingControl != null))
						{
							try
							{
								var instanceId = m_renderingControl.GetInstanceID();
								var lastChange = stateChangeEvent.GetStateVariables().GetValue(LastChangeStateVariableKey) as String;
								var propertyDictionary = ParseLastChangeXML(m_lastChangeParserRenderingControl, instanceId, lastChange);
								UpdatePlaybackStateFromStateVariables(propertyDictionary);
							}
							catch (System.Exception)
							{
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Fail(ex.Message);
			}

			// If another tick holds the token, this one skips polling and raising.
			if (!updatePlaybackStateEvent.WaitOne(0))
			{
				// The state is currently polled by other code
				return;
			}
			if (m_eventStopTimer.WaitOne(0))
			{
				return;
			}

			// The previous state is saved so the code can detect the step from idle to playing or
			// paused.
			var wasPlaying = IsPlaying;
			var wasPaused = IsPaused;

			UpdateCurrentPlaybackStateByPolling();

			if (m_eventStopTimer.WaitOne(0))
			{
				return;
			}

			// Some devices do not report Play and Pause state: guess the capabilities by other means.
			if (!wasPlaying && !wasPaused && (IsPlaying || IsPaused))
			{
				// For example, a device that was stopped and now reports PLAYING gets its allowed
				// actions polled once, which refreshes CanPause and CanSeek.
				UpdateCurrentCapabilitiesByPolling();
			}
			// The token is returned before the event is raised, so the next tick can poll.
			updatePlaybackStateEvent.Set();

			if (m_eventStopTimer.WaitOne(0))
			{
				return;
			}

			// The copy is taken under the lock and invoked on the pool, as in the other raise
			// paths.
			EventHandler<DLNAPlaybackStateEventArgs> invocationList = null;
			lock (m_lockEvents)
			{
				invocationList = (m_playbackStateChanged != null) ? (EventHandler<DLNAPlaybackStateEventArgs>)m_playbackStateChanged.Clone() : null;
			}
			if (invocationList != null)
			{
				DLNAPlaybackStateEventArgs eventArgs = new DLNAPlaybackStateEventArgs(this);
				SimpleTaskThreadPool.QueueUserWorkItem("DLNAPlayToDeviceController.DLNAPlaybackState", () => invocationList(this, eventArgs));
			}
		}

		/// <summary>
		/// Timer entry point for position polling. It does nothing once the controller has been
		/// collected.
		/// </summary>
		private static void ProcessPositionEvents(object o)
		{
			WeakReference weakRef = o as WeakReference;
			if (weakRef != null)
			{
				DLNAPlayToDeviceController oThis = weakRef.Target as DLNAPlayToDeviceController;
				if (oThis != null)
				{
					oThis.ProcessPositionEvents();
				}
			}
		}

		/// <summary>
		/// Runs on each position tick. Under its own token it polls the position, or the media info
		/// for pictures, and then raises PlaybackStateChanged. It uses the same stop checks as the
		/// state tick.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void ProcessPositionEvents()
		{
			if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "DLNAPlayToDeviceController " + DebugHelper.DebugString(DisplayName) + ".ProcessPositionEvents";

			if (!updatePlaybackPositionEvent.WaitOne(0))
			{
				// The position is currently polled by other code
				return;
			}
			if (m_eventStopTimer.WaitOne(0))
			{
				return;
			}

			// Pictures have no play position, so GetMediaInfo is used to report the current URI to
			// the playlist manager instead.
			if (!isPicture)
			{
				UpdateCurrentPositionByPolling();
			}
			else
			{
				UpdateMediaInfoByPolling();
			}

			updatePlaybackPositionEvent.Set();

			if (m_eventStopTimer.WaitOne(0))
			{
				return;
			}

			EventHandler<DLNAPlaybackStateEventArgs> invocationList = null;
			lock (m_lockEvents)
			{
				invocationList = (m_playbackStateChanged != null) ? (EventHandler<DLNAPlaybackStateEventArgs>)m_playbackStateChanged.Clone() : null;
			}
			if (invocationList != null)
			{
				DLNAPlaybackStateEventArgs eventArgs = new DLNAPlaybackStateEventArgs(this);
				SimpleTaskThreadPool.QueueUserWorkItem("DLNAPlayToDeviceController.DLNAPlaybackState", () => invocationList(this, eventArgs));
			}
		}

		/// <summary>
		/// Parses a LastChange document and copies every variable of the given instance into a
		/// dictionary. A variable that fails to read is logged and left out, so the result may hold
		/// fewer names than the parser lists. If a name repeats, the later value replaces the
		/// earlier one.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private Dictionary<string, object> ParseLastChangeXML(INMUPnPLastChangeParser parser, uint instanceId, string lastChangeXml)
		{
			parser.Parse(lastChangeXml);

			INMCFConstStringList variables = parser.GetAllPropertyNames(instanceId);
			Dictionary<string, object> propertyDictionary = new Dictionary<string, object>();
			for (int i = 0; i < variables.GetCount(); i++)
			{
				var stateVariableName = variables.GetItem(i);
				// Removing a repeated name first keeps Add from throwing on it.
				if (propertyDictionary.ContainsKey(stateVariableName))
				{
					propertyDictionary.Remove(stateVariableName);
				}
				try
				{
					// Volume, VolumeDB, Mute and Loudness are kept per channel, so they are read
					// for the Master channel. All other variables have a single value.
					if ((stateVariableName == "Volume") || (stateVariableName == "VolumeDB") || (stateVariableName == "Mute") || (stateVariableName == "Loudness"))
					{
						propertyDictionary.Add(stateVariableName, parser.GetValue2(instanceId, stateVariableName, RenderingControlVolumeChannelMaster));
					}
					else
					{
						propertyDictionary.Add(stateVariableName, parser.GetValue(instanceId, stateVariableName));
					}
				}
				catch (Exception ex)
				{
					Trace.TraceError(ex.Message);
				}
			}
			return propertyDictionary;
		}

		#endregion

		///////////////////////////////////////////////////////////////////////////

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private static bool IsActionSupported(INMUPnPServiceProxyConfiguration serviceConfig, string actionString)
		{
			// Any exception counts as "not supported", so a broken service description just turns
			// that action off.
			try
			{
				return serviceConfig.IsActionSupported(actionString);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Turns a UPnP speed string into a number, defaulting to 1.0. For example "1/2" gives 0.5,
		/// "1\2" gives 0.5, "0.5" gives 0.5, "-2" gives -2, and "abc" gives 1. A zero denominator
		/// or a string with three parts such as "1/2/3" also gives 1.0, and a null string throws.
		/// </summary>
		private static double ConvertSpeedStringToDouble(string speedString)
		{
			double speed = 1.0;

			// playSpeed consists of a integer quotient of the form "Nominator/Denominator" or a decimal number
			if (speedString.Contains('/'))
			{
				// In the slash form, if either side fails to parse, both sides reset to 1, so
				// "x/4" gives 1.0.
				int nominator = 1;
				int denominator = 1;
				string[] parts = speedString.Split('/');
				if (parts.Count() == 2)
				{
					// Both sides must parse as integers after trimming, so " 1 / 2 " is read as
					// 0.5.
					if (!int.TryParse(parts[0].Trim(), out nominator) || !int.TryParse(parts[1].Trim(), out denominator))
					{
						nominator = 1;
						denominator = 1;
					}
					if (denominator != 0)
					{
						speed = (double)nominator / (double)denominator;
					}
				}
			}
			else if (speedString.Contains('\\'))
			{
				// In the backslash form each side falls back to 1 on its own, so "3\x" gives 3.0
				// and "x\4" gives 0.25.
				int nominator = 1;
				int denominator = 1;
				string[] parts = speedString.Split('\\');

				if (parts.Count() == 2)
				{
					if (!int.TryParse(parts[0].Trim(), out nominator))
						nominator = 1;
					if (!int.TryParse(parts[1].Trim(), out denominator))
						denominator = 1;
					if (denominator != 0)
						speed = (double)nominator / (double)denominator;
				}
			}
			else if (speedString.Contains('.'))
			{
				// Parsed with the invariant culture, so "0.5" works even where the comma is the
				// decimal separator.
				if (!Double.TryParse(speedString.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out speed))
				{
					speed = 1.0;
				}
			}
			else
			{
				// A bare integer such as "2" gives 2.0.
				int integralSpeed = 1;
				if (!int.TryParse(speedString.Trim(), out integralSpeed))
				{
					integralSpeed = 1;
				}
				speed = integralSpeed;
			}

			return speed;
		}

		///////////////////////////////////////////////////////////////////////////

		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "stepObj")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void InitializeSupportedFeatures()
        {
            // Reads the service descriptions once. If the AVTransport description cannot be read,
            // every action flag stays false and SupportedSpeeds stays empty. RenderingControl
            // decides HasVolume, CanSetVolume, HasIsMuted, CanMute and the volume range.
            INMUPnPServiceProxyConfiguration configuration = null;

            try
            {
                configuration = m_avTransport.GetServiceConfiguration();
            }
            catch (Exception)
            {
            }

            // Without a configuration none of the flags below are set, and they keep their false
            // defaults.
            if (configuration != null)
            {
                m_isPlaySupported = IsActionSupported(configuration, ActionStringPlay);
                m_isPauseSupported = IsActionSupported(configuration, ActionStringPause);
                m_isStopSupported = IsActionSupported(configuration, ActionStringStop);
                m_isNextSupported = IsActionSupported(configuration, ActionStringNext);
                m_isPreviousSupported = IsActionSupported(configuration, ActionStringPrevious);

                m_isGetMediaInfoSupported = IsActionSupported(configuration, ActionStringGetMediaInfo);
                m_isGetTransportInfoSupported = IsActionSupported(configuration, ActionStringGetTransportInfo);
                m_isGetCurrentTransportActionsSupported = IsActionSupported(configuration, ActionStringGetCurrentTransportActions);
                m_isGetPositionInfoSupported = IsActionSupported(configuration, ActionStringGetPositionInfo);

                // Speed Capabilities
                try
                {
                    // The allowed Speed values of Play, as the device lists them.
                    INMCFConstStringList speedValues = configuration.GetParameterValues(ActionStringPlay, ActionStringParameterSpeed);
                    List<string> supportedSpeedStrings = new List<string>();
                    for (Int32 index = 0; index < speedValues.GetCount(); index++)
                    {
                        supportedSpeedStrings.Add(speedValues.GetItem(index));
                    }
                    m_supportedSpeedStrings = supportedSpeedStrings;
                    // The speeds are distinct and sorted, so {"1","2","1/2","2"} becomes {0.5, 1,
                    // 2}.
                    SupportedSpeeds = m_supportedSpeedStrings.Select(speedString => ConvertSpeedStringToDouble(speedString)).Distinct().OrderBy(item => item);
                }
                catch (Exception)
                {
                    // Default
                    List<double> supportedSpeeds = new List<double>();
                    // If the device lists no speeds, normal speed is the only one offered.
                    supportedSpeeds.Add(1.0);
                    SupportedSpeeds = supportedSpeeds;
                }

                // Seek Capabilities
                if (IsActionSupported(configuration, ActionStringSeek))
                {
                    try
                    {
                        // The allowed Unit values of Seek.
                        INMCFConstStringList unitValues = configuration.GetParameterValues(ActionStringSeek, ActionStringParameterUnit);
                        HashSet<string> supportedUnitStrings = new HashSet<string>();
                        for (Int32 index = 0; index < unitValues.GetCount(); index++)
                        {
                            supportedUnitStrings.Add(unitValues.GetItem(index));
                        }
                        m_supportedUnitStrings = supportedUnitStrings;

                        // Seek counts as supported only with ABS_TIME or REL_TIME. A device that
                        // lists only byte units leaves it false, and CanSeek then stays false as
                        // well.
                        m_isSeekSupported = m_supportedUnitStrings.Contains(ActionStringSeekUnitValueAbsoluteTime);
                        if (!m_isSeekSupported)
                        {
                            m_isSeekSupported = m_supportedUnitStrings.Contains(ActionStringSeekUnitValueRelativeTime);
                        }
                    }
                    catch (Exception)
                    {
                        m_isSeekSupported = false;
                    }
                }
                else
                {
                    m_isSeekSupported = false;
                }
            }

            // The description is needed only here, so it is released at once.
            if (configuration != null)
            {
                if (Marshal.IsComObject(configuration)) Marshal.ReleaseComObject(configuration);
                configuration = null;
            }

            // Assume we never know if there is an EventVolume state available at the endpoint
            if (m_renderingControl != null)
            {
                // Read only when Volume can be read or written, to get the DesiredVolume range.
                INMUPnPServiceProxyConfiguration renderingConfiguration = null;

                try
                {
                    // These are set before the range is read, so a failure further down resets
                    // them to false in the catch.
                    HasVolume = m_renderingControl.IsStateVariableReadable("Volume");
                    CanSetVolume = m_renderingControl.IsStateVariableWritable("Volume");
                    if (m_renderingControl.IsStateVariableReadable("Volume") || m_renderingControl.IsStateVariableWritable("Volume"))
                    {
                        renderingConfiguration = m_renderingControl.GetServiceConfiguration();
                        object minVolumeObj = null, maxVolumeObj = null;
                        // The range comes back as boxed objects. The casts that follow throw if
                        // they are not uint, and the catch then turns volume support off.
                        renderingConfiguration.GetParameterRange("SetVolume", "DesiredVolume", out minVolumeObj, out maxVolumeObj);
                        // In case minVolume/maxVolume can not get data correctly
                        m_minVolume = (uint)minVolumeObj;
                        m_maxVolume = (uint)maxVolumeObj;
                        // Keeps the range at least one wide so the divisions in
                        // UpdateVolumeByPolling and SetVolume never divide by zero. A range of
                        // 0..0 becomes 0..1.
                        if (m_maxVolume <= m_minVolume)
                        {
                            m_maxVolume = m_minVolume + 1;
                        }
                    }

                    // Mute support is read separately from volume support. An exception before
                    // this point leaves both mute flags false.
                    HasIsMuted = m_renderingControl.IsStateVariableReadable("Mute");
                    CanMute = m_renderingControl.IsStateVariableWritable("Mute");
                }
                catch (Exception ex)
                {
                    // Mute flags that were not reached keep their false defaults.
                    Trace.Fail(ex.Message);
                    HasVolume = false;
                    CanSetVolume = false;
                }
                if (renderingConfiguration != null)
                {
                    if (Marshal.IsComObject(renderingConfiguration)) Marshal.ReleaseComObject(renderingConfiguration);
                    renderingConfiguration = null;
                }
            }
            else
            {
                // Without RenderingControl there is no volume at all.
                HasVolume = false;
                CanSetVolume = false;
            }
        }

        /// <summary>
        /// Sends one parsed LastChange dictionary through each updater. Each updater handles its
        /// own missing keys.
        /// </summary>
        private void UpdatePlaybackStateFromStateVariables(Dictionary<string, object> stateVariablesDictionary)
        {
            UpdateCurrentPlaybackStateFromStateVariables(stateVariablesDictionary);
            UpdateCurrentPlaybackSpeedFromStateVariables(stateVariablesDictionary);
            UpdateMediaDurationFromStateVariables(stateVariablesDictionary);
            UpdateVolumeFromStateVariables(stateVariablesDictionary);
            UpdateCurrentCapabilitiesFromStateVariables(stateVariablesDictionary);
        }

        /// <summary>
        /// Runs one full poll outside the timers: transport state, then position (or media info for
        /// pictures), then allowed actions. The stop signal is checked between steps.
        /// </summary>
        private void UpdatePlaybackStateByPolling()
        {
            // Set the state in response to actions using by polling: Just like the events.
            if (m_eventStopTimer.WaitOne(0))
            {
                return;
            }

            // Passing false lets disconnect errors count toward the three-failure limit in
            // UpdateCurrentPlaybackStateByPolling.
            UpdateCurrentPlaybackStateByPolling(false); // Overrides last poll if any, concentrate on state only, not error recovery

            if (m_eventStopTimer.WaitOne(0))
            {
                return;
            }

            // Pictures have no position, so media info is polled for them instead.
            if (!isPicture)
            {
                UpdateCurrentPositionByPolling();
            }
            else
            {
                UpdateMediaInfoByPolling();
            }

            if (m_eventStopTimer.WaitOne(0))
            {
                return;
            }

            UpdateCurrentCapabilitiesByPolling();
            WL("UPlayState/Poll");
        }

        /// <summary>
        /// Recomputes the Can flags when the event carries CurrentTransportActions. Errors, such as
        /// a missing or null value, are swallowed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateCurrentCapabilitiesFromStateVariables(Dictionary<string, object> stateVariablesDictionary)
        {
            // The logging action is enqueued and ended even when nothing is read.
            var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentCapabilities));

            try
            {
                object value = null;
                // Set supported capabilities
                if (stateVariablesDictionary.TryGetValue("CurrentTransportActions", out value))
                {
                    // A null value makes ParseActionsString throw, and the catch below absorbs it.
                    SetNewTransportActions(value as string);
                }
            }
            catch (Exception)
            {
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Polls the allowed actions while polling is on and the device supports
        /// GetCurrentTransportActions. Any exception is recorded on the action and not reported.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateCurrentCapabilitiesByPolling()
        {
			// Nothing is polled while UPnP is shutting down.
			if (DLNAStreamHelper.IsUPnPShutdown)
				return;
			
            var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentCapabilities));

            try
            {
                // Update capabilities when using backing off polling
                if (m_bNeedsTransportActionsPolling && m_isGetCurrentTransportActionsSupported)
                {
                    SetNewTransportActions(m_avTransport.GetCurrentTransportActionsAsString());
                }
            }
            catch (Exception ex)
            {
                action.Exception = ex;
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Turns the comma list of allowed actions into the Can flags and the speeds. For example
        /// "Play,Stop,Pause,Seek,X_DLNA_SeekTime,X_DLNA_PS=1/2\,1\,2" gives CanPlay, CanStop,
        /// CanPause, time seeking, speeds {0.5, 1, 2} and CanSetSpeed true. A null list throws.
        /// </summary>
        private void SetNewTransportActions(string transportActions)
        {
            List<string> actions = ParseActionsString(transportActions);

            // Each Can flag needs both the static description and the live list to agree.
            CanPlay = m_isPlaySupported && actions.Contains(ActionStringPlay);
            CanStop = m_isStopSupported && actions.Contains(ActionStringStop);
            CanPause = m_isPauseSupported && actions.Contains(ActionStringPause);
            CanNext = m_isNextSupported && actions.Contains(ActionStringNext) && !isSlideshow;
            CanPrevious = m_isPreviousSupported && actions.Contains(ActionStringPrevious) && !isSlideshow;
            // CanSeek also needs a DLNA time-seek or byte-seek entry in the list, not just Seek.
            CanSeek = m_isSeekSupported && actions.Contains(ActionStringSeek) && (actions.Contains(ActionStringSeekTime) || actions.Contains(ActionStringSeekByte));
            if (actions.Contains(ActionStringSeekTime)) isSupportTimeSeek = true;
            else isSupportTimeSeek = false;
            List<double> supportedSpeeds = new List<double>();

            // Only the first entry starting with X_DLNA_PS counts, and it must have exactly one
            // '='. Its speeds are separated by commas, which the device escaped so they stay
            // inside one entry.
            string playbackSpeedsString = actions.Find(item => { return item.StartsWith(ActionStringPlaybackSpeeds, StringComparison.Ordinal); });
            if (!string.IsNullOrEmpty(playbackSpeedsString))
            {
                var speedsPair = playbackSpeedsString.Split('=');
                if (speedsPair.Count() == 2)
                {
                    playbackSpeedsString = speedsPair[1];
                    var speeds = playbackSpeedsString.Split(',');
                    supportedSpeeds.AddRange(speeds.Select(speedString => ConvertSpeedStringToDouble(speedString)).Distinct().OrderBy(item => item));
                }
            }
            // 1.0 is always added so normal speed can be chosen, and sorting keeps the order.
            // {0.5, 2} becomes {0.5, 1, 2}.
            if (!supportedSpeeds.Contains(1.0))
            {
                supportedSpeeds.Add(1.0);
                supportedSpeeds.Sort();
            }
            SupportedSpeeds = supportedSpeeds;
            // Speed control is offered only when Play is allowed and there is at least one speed
            // besides 1.0.
            CanSetSpeed = CanPlay && (SupportedSpeeds.Count() > 1);
        }

        /// <summary>
        /// Splits on commas, where a backslash escapes the next character. So "A\,B,C" gives "A,B"
        /// and "C". Items are trimmed, so "Play, Stop" gives "Play" and "Stop", and "Play,,Stop"
        /// keeps an empty middle item. A trailing empty item is dropped.
        /// </summary>
        private static List<string> ParseActionsString(string allActions)
        {
            List<string> result = new List<string>();
            string currentItem = "";
            for (int i = 0; i < allActions.Length; i++)
            {
                // A backslash at the very end has nothing to escape, so it is kept as a normal
                // character.
                if ((allActions[i] == '\\') && (i + 1 < allActions.Length))
                {
                    i++;
                    currentItem += allActions[i];
                }
                else if (allActions[i] != ',')
                {
                    currentItem += allActions[i];
                }
                else
                {
                    // The comma itself never goes into an item.
                    result.Add(currentItem.Trim());
                    currentItem = "";
                }
            }
            // Unlike the middle items, an empty last item is not added.
            currentItem = currentItem.Trim();
            if (!string.IsNullOrEmpty(currentItem))
            {
                result.Add(currentItem);
            }

            return result;
        }

        /// <summary>
        /// Takes the speed from TransportPlaySpeed when the event has it. When the event has none
        /// and the device is playing with speed 0, 1.0 is assumed. HasCurrentSpeed is set whenever
        /// no exception occurs.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateCurrentPlaybackSpeedFromStateVariables(Dictionary<string, object> stateVariablesDictionary)
        {
            var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentPlaybackSpeed));

            try
            {
                object value = null;
                // A null value makes the conversion throw, and the exception is recorded on the
                // action.
                if (stateVariablesDictionary.TryGetValue("TransportPlaySpeed", out value))
                {
                    CurrentSpeed = ConvertSpeedStringToDouble(value as string);
                }
                else
                {
                    // Playback speed is not provided, check if we should assume current speed
                    if (IsPlaying && (CurrentSpeed == 0))
                    {
                        // Only assume CurrentSpeed in a couple of unkown cases: Speed is not part of the event.
	                    CurrentSpeed = 1.0; // Assume default speed
                    }
                }

                // This is reached even when the event had no speed and no guess was made, so the
                // current value is then marked as known.
                HasCurrentSpeed = true;
            }
            catch (Exception ex)
            {
                action.Exception = ex;
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Tries each exact format on absTime and then on relTime, and stops at the first success,
        /// so a valid absolute time wins. For example absTime "NOT_IMPLEMENTED" with relTime
        /// "0:00:42" gives 42 seconds. After that it falls back to culture-sensitive
        /// TimeSpan.TryParse. Failed attempts write TimeSpan.Zero into result, so on total failure
        /// result is zero, not the caller's value.
        /// </summary>
        internal static bool TryParseTime(ref TimeSpan result, string absTime, string relTime = "")
        {
            bool ret = false;
            foreach (var format in UPnPMediaTimeFormatString)
            {
                // A null or empty input simply fails to parse and the next candidate is tried.
                ret = TimeSpan.TryParseExact(absTime, format, null, out result);
                if (!ret)
                {
                    ret = TimeSpan.TryParseExact(relTime, format, null, out result);
                }
                if (ret) { break; }
            }

            // The culture-sensitive fallback also accepts forms the exact formats reject, such as
            // a days part.
            if (!ret)
            {
                ret = TimeSpan.TryParse(absTime, out result);
            }
            if (!ret)
            {
                ret = TimeSpan.TryParse(relTime, out result);
            }

            return ret;
        }

        /// <summary>
        /// The position is polled only while the device reports playing.
        /// </summary>
        private bool IsNeedingUpdateCurrentPosition
        {
            get
            {
                return IsPlaying;
            }
        }

        /// <summary>
        /// Polls GetPositionInfo and updates the position, the duration and the playlist manager's
        /// current track. While a URI switch is in progress, nothing is written to the properties.
        /// After three disconnect errors in a row HandleError is called; any other error is only
        /// recorded, and success resets the count.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "absCount")]
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateCurrentPositionByPolling()
        {
            // When not playing, the error count is cleared and no call is made.
            if (!IsNeedingUpdateCurrentPosition)
            {
                this.UpdateCurrentPositionErrorTimes = 0;
                return;
            }
			// Nothing is polled while UPnP is shutting down.
			if (DLNAStreamHelper.IsUPnPShutdown)
				return;
			
            bool isErrorRecovery = false;
            var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentPosition));

            try
            {
                // Update properties using backing off polling to support UPnP devices that don't support updates using events
                if (m_isGetPositionInfoSupported)
                {
                    UInt32 trackByServer;
                    String trackDurationByDevice, metaData, trackUriByServer;
                    String playTime, absTime;
                    Int32 trackByDevice;
                    // The call returns absolute and relative time, track duration and the track
                    // URI in one go.
                    m_avTransport.GetPositionInfo(out trackByServer, out trackDurationByDevice, out metaData, out trackUriByServer, out playTime, out absTime, out trackByDevice);

                    if (m_playlistManager != null)
                    {
                        // The track URI is reported even during a switch, so the playlist manager
                        // can follow the device.
                        m_playlistManager.ReportCurrentTrackFromMediaServer(trackUriByServer);
                    }

                    TimeSpan position = defaultPosition;
                    // The absolute time is preferred over the relative time, as in TryParseTime.
                    HasCurrentPosition = TryParseTime(ref position, absTime, playTime);
                    // Many devices in television mode support the GetPositionInfo service returning 00:00:00 all the time
                    if (HasCurrentPosition && !m_isSwitchingUri)
                    {
                        // A zero position is accepted only when not paused and Pause was not just
                        // sent. For example a paused device that reports 00:00:00 leaves
                        // CurrentPosition at 0:05:10.
                        if (position != zeroTimeSpan || (!IsPaused && !isPauseCalled))
                        {
                            CurrentPosition = position;
                        }
                    }

                    TimeSpan duration = defaultPosition;
                    // The duration is rejected when it is zero, or when it differs from the DIDL
                    // duration by more than 10 seconds, except in mobile M3U mode. With a DIDL
                    // duration of 0:30:00, 0:29:55 is accepted but 0:10:00 is rejected. A rejected
                    // value leaves Duration unchanged.
                    if (TryParseTime(ref duration, trackDurationByDevice))
                    {
                        // In M3U mode on a mobile receiver the device cannot detect the file duration out of the TS file
                        if (duration == TimeSpan.Zero || (didlDuration != TimeSpan.MinValue && didlDuration != TimeSpan.Zero && Math.Abs((duration - didlDuration).TotalSeconds) > maxAllowedDurationDiffInSec && (!DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType) || !CommonSettings.Instance.IsM3UPlaylist)))
                        {
                            // Only the flag is cleared here; the previous Duration value stays.
                            this.HasDuration = false;
                        }
                        else if (!m_isSwitchingUri)
                        {
                            Duration = duration;
                            this.HasDuration = true;
                        }
                    }
                    else if (!HasDuration)
                    {
                        // If the polled duration time is NotSet, we will try to use 
                        // the duration time provided by DIDL as a fallback candidate
                        if (didlDuration != TimeSpan.MinValue && didlDuration != TimeSpan.Zero)
                        {
                            // If the device's duration cannot be parsed and none is known, the
                            // DIDL duration is used as a fallback.
                            if (!m_isSwitchingUri)
                            {
                                HasDuration = true;
                                Duration = didlDuration;
                            }
                        }
                        else if (!m_isSwitchingUri)
                        {
                            HasDuration = false;
                            Duration = defaultDuration;
                        }
                    }
                }
                else if (!m_isSwitchingUri)
                {
                    // A device without GetPositionInfo never has a position.
                    HasCurrentPosition = false;
                    CurrentPosition = defaultPosition;
                }
            }
            catch (Exception ex)
            {
                action.Exception = ex;
                // Only disconnect errors count toward recovery. Other errors just stay on the
                // action and reset the count.
                if (IsErrorDisconnected(ex))
                {
                    isErrorRecovery = true;
                    UpdateCurrentPositionErrorTimes++;
                    // The third disconnect in a row reports the error, and the count starts again
                    // from zero.
                    if (UpdateCurrentPositionErrorTimes >= 3)
                    {
                        UpdateCurrentPositionErrorTimes = 0;
                        HandleError(action, ex);
                    }
                }
            }
            // Any run that is not a counted disconnect clears the count.
            if (!isErrorRecovery)
            {
                UpdateCurrentPositionErrorTimes = 0;
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Takes CurrentMediaDuration from an event and turns off duration polling, since events
        /// now supply it. An error is reported only while playing or when it is a disconnect.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateMediaDurationFromStateVariables(Dictionary<string, object> stateVariablesDictionary)
        {
            var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentDuration));

            try
            {
                object value = null;
                if (stateVariablesDictionary.TryGetValue("CurrentMediaDuration", out value))
                {
                    // After the first evented duration, UpdateMediaDurationByPolling no longer
                    // calls GetMediaInfo.
                    m_bNeedsMediaDurationPolling = false;
                    SetMediaDuration(value as string);
                }
            }
            catch (Exception ex)
            {
                // Errors while idle that are not disconnects are only recorded.
                action.Exception = ex;
                // Need to recover since the above UPnP call is obligatory. 
				if (IsPlaying || IsErrorDisconnected(ex))
				{
                    HandleError(action, ex);
				}
            }
            ActionEnded(action);
        }

        /// <summary>
        /// First applies the DIDL fallback, then, while duration polling is still on and
        /// GetMediaInfo exists, reads the duration from GetMediaInfo through SetMediaDuration.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "writeStatus")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateMediaDurationByPolling()
        {
            CheckAndSetDidlDuration();
            if (m_bNeedsMediaDurationPolling && m_isGetMediaInfoSupported)
            {
                var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentDuration));

                try
                {
                    // The same test is repeated inside the try after the action has been enqueued.
                    if (m_bNeedsMediaDurationPolling && m_isGetMediaInfoSupported)
                    {
                        UInt32 numberOfTrackers;
                        String mediaDuration, currentUri, currentUriMetaData, nextUri, nextUriMetadata, playMedium, writeStatus;
                        m_avTransport.GetMediaInfo(out numberOfTrackers, out mediaDuration, out currentUri, out currentUriMetaData, out nextUri, out nextUriMetadata, out playMedium, out writeStatus);
                        SetMediaDuration(mediaDuration);
                    }
                }
                catch (Exception ex)
                {
                    action.Exception = ex;
					if (IsPlaying || IsErrorDisconnected(ex))
					{
                        HandleError(action, ex);
					}
                }

                ActionEnded(action);
            }
        }

        /// <summary>
        /// Counts consecutive counted failures of UpdateMediaInfoByPolling.
        /// </summary>
        private Int32 updateMediaInfoErrorCount = 0;


        /// <summary>
        /// Used in place of position polling for pictures. It reads GetMediaInfo only to report the
        /// current URI. Errors while playing, or disconnects, are counted; the third in a row calls
        /// HandleError and resets the count.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "writeStatus")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateMediaInfoByPolling()
        {
            bool isErrorRecovery = false;
            // Without GetMediaInfo nothing is polled and the count is cleared.
            if (m_isGetMediaInfoSupported)
            {
                var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogMediaInfo));

                try
                {
                    UInt32 numberOfTrackers;
                    String mediaDuration, currentUri, currentUriMetaData, nextUri, nextUriMetadata, playMedium, writeStatus;
                    m_avTransport.GetMediaInfo(out numberOfTrackers, out mediaDuration, out currentUri, out currentUriMetaData, out nextUri, out nextUriMetadata, out playMedium, out writeStatus);
                    if (m_playlistManager != null)
                    {
                        // Keeps the playlist manager in step with what the device shows.
                        m_playlistManager.ReportCurrentTrackFromMediaServer(currentUri);
                    }
                }
                catch (Exception ex)
                {
                    action.Exception = ex;
					// Other errors clear the count through the check at the end.
					if (IsPlaying || IsErrorDisconnected(ex))
					{
                        isErrorRecovery = true;
                        updateMediaInfoErrorCount++;
						if (updateMediaInfoErrorCount >= 3)
						{
                            updateMediaInfoErrorCount = 0;
                            HandleError(action, ex);
						}
					}
                }

                ActionEnded(action);
            }
            if (!isErrorRecovery)
            {
                updateMediaInfoErrorCount = 0;
            }
        }

        /// <summary>
        /// Volume is not taken from events. Volume and mute come from UpdateVolumeByPolling, which
        /// Play runs on the pool.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "stateVariablesDictionary")]
        private void UpdateVolumeFromStateVariables(Dictionary<string, object> stateVariablesDictionary)
        {
        }

        /// <summary>
        /// Reads the Master volume and mute state and normalises the volume to the device range.
        /// With a range of 10..110, a device value of 60 gives 0.5. Errors are only traced.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateVolumeByPolling()
        {
            var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogVolume));

            try
            {
                // Update properties using backing off polling to support UPnP devices that don't support updates using events
                if (m_bNeedsVolumePolling && m_renderingControl != null)
                {
                    // The range is at least one wide (see InitializeSupportedFeatures), so the
                    // divisor is never zero.
                    Volume = (double)(m_renderingControl.get_Volume("Master") - m_minVolume) / (double)(m_maxVolume - m_minVolume);
                    IsMuted = m_renderingControl.get_Mute("Master");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.Message);
            }

            ActionEnded(action);
        }

        /// <summary>
        /// Applies a duration string from an event or from GetMediaInfo. A null or empty string
        /// changes nothing. Otherwise the same 10-second DIDL rule applies as in position polling,
        /// but without the mobile M3U exception.
        /// </summary>
        private void SetMediaDuration(string mediaDuration)
        {
            if (string.IsNullOrEmpty(mediaDuration))
            {
                return;
            }

            var duration = defaultDuration;
            // A string that fails to parse leaves duration at zero, so the next check clears
            // HasDuration.
            this.HasDuration = TryParseTime(ref duration, mediaDuration);
            // A zero duration, or a gap of more than 10 seconds from a known DIDL duration, is
            // rejected. With DIDL 0:20:00, a device value of 0:20:08 passes and 0:25:00 fails.
            if (duration == TimeSpan.Zero || (didlDuration != TimeSpan.MinValue && didlDuration != TimeSpan.Zero && Math.Abs((duration - didlDuration).TotalSeconds) > maxAllowedDurationDiffInSec))
            {
                this.HasDuration = false;
            }
            else if (!m_isSwitchingUri)
            {
                Duration = duration;
                this.HasDuration = true;
            }
        }

        /// <summary>
        /// Used only when no duration is known. It takes the DIDL duration when that is set and
        /// non-zero, and otherwise clears Duration to zero. Nothing is written during a URI switch.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private void CheckAndSetDidlDuration()
        {
            // An already known duration is never replaced here.
            if (!HasDuration)
            {
                // If the polled duration time is NotSet, we will try to use 
                // the duration time provided by DIDL as a fallback candidate
                if (didlDuration != TimeSpan.MinValue && didlDuration != TimeSpan.Zero)
                {
                    if (!m_isSwitchingUri)
                    {
                        HasDuration = true;
                        Duration = didlDuration;
                    }
                }
                else if (!m_isSwitchingUri)
                {
                    HasDuration = false;
                    Duration = defaultDuration;
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////////

        private int updateCurrentPlaybackStateErrorCount = 0;
        /// <summary>
        /// Largest gap, in seconds, allowed between a device duration and the DIDL duration.
        /// </summary>
        private const int maxAllowedDurationDiffInSec = 10;
        /// <summary>
        /// Counts debug lines that were not written. WL and WLShort share it, and every hundredth
        /// unchanged line is still written.
        /// </summary>
        private int nIgnored = 0;

        /// <summary>
        /// While the device is in NO_MEDIA_PRESENT or TRANSITIONING, UpdateStateVariables leaves
        /// IsPlaying, IsPaused and IsStopped as they were.
        /// </summary>
        private static NMUPNP_AVTRANSPORT_STATE[] s_ignoredStates = new NMUPNP_AVTRANSPORT_STATE[] { NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT, NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_TRANSITIONING };
        #endregion
        #region Action handling

        /// <summary>
        /// Enqueues the action and switches polling by its type. Play arms both timers for an
        /// immediate first tick; Stop and Exit disarm them. Every other type leaves the timers
        /// alone.
        /// </summary>
        private IDLNAControllerAction StartAction(IDLNAControllerAction action)
        {
            m_actionQueue.Enqueue(action);
            // Polling stops on Stop, so the local state set by Stop is not overwritten right away.
            if (action.Type == DLNAControllerActionType.Exit || action.Type == DLNAControllerActionType.Stop)
            {
                SetNextUpdateTimer(false);
            }
            else if (action.Type == DLNAControllerActionType.Play)
            {
                SetNextUpdateTimer(true);
            }
            return action;
        }

        /// <summary>
        /// Marks the action as finished in the queue. Every method pairs this with its enqueue.
        /// </summary>
        private void ActionEnded(IDLNAControllerAction action)
        {
            m_actionQueue.ActionEnded(action);
        }

        /// <summary>
        /// Builds a one-line state summary and writes it to the debug output on the pool. It writes
        /// when forced, when the line changed, or on the first and then every hundredth unchanged
        /// call. The line has no timestamp, so an unchanged state gives an equal string.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "d")]
        private void WL(string s, bool isForced = false)
        {
            DateTime now = DateTime.Now;
            String d = now.ToLongTimeString() + "\"" + (now.Millisecond / 100);
            string str = " ";
            // Each pair prints the Is flag and then the Can flag.
            str += " icPlay:" + DebugHelper.DebugString(IsPlaying) + DebugHelper.DebugString(CanPlay) + " icPause:" + DebugHelper.DebugString(IsPaused) + DebugHelper.DebugString(CanPause);
            str += " icStop:" + DebugHelper.DebugString(IsStopped) + DebugHelper.DebugString(CanStop) + " cSeek:" + DebugHelper.DebugString(CanSeek);
            str += " Pos:" + WLForValue(HasCurrentPosition, CurrentPosition);
            str += " iEx:" + DebugHelper.DebugString(m_actionQueue.IsExited) + " i#:" + DebugHelper.DebugString(m_actionQueue.IsDead);
            str += " iSwi:" + DebugHelper.DebugString(m_isSwitchingUri);
            str += " Dur:" + WLForValue(HasDuration, Duration);
            str += " Speed:" + WLForValue(HasCurrentSpeed, CurrentSpeed);
            var file = DebugHelper.DebugString(m_playlistManager);
            str += " File:" + DebugHelper.DebugString(file);
            str = " " + this.DisplayName + " " + s + str;
            // nIgnored grows only when the line is unchanged and not forced, because of
            // short-circuit evaluation.
            if (isForced || !str.Equals(lastDebugString) || nIgnored++ % 100 == 0)
            {
                lastDebugString = str;
                SimpleTaskThreadPool.QueueUserWorkItem(() => System.Diagnostics.Debug.WriteLine(str));
            }
        }

        /// <summary>
        /// Prints F when the value is not valid, and the value otherwise.
        /// </summary>
        private static string WLForValue<T>(bool hasValue, T value)
        {
            if (!hasValue) return "F";

            return DebugHelper.DebugString(value);
        }

        /// <summary>
        /// A shorter form of WL that also prints the instance number. It shares lastDebugString and
        /// nIgnored with WL.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "d")]
        internal void WLShort(string s, bool isForced = false)
        {
            DateTime now = DateTime.Now;
            String d = now.ToLongTimeString() + "\"" + (now.Millisecond / 100);
            // Starting with m_Id tells apart lines of controllers that have the same display name.
            string str = " " + DebugHelper.DebugString(m_Id) + " ";
            str += " icPlay:" + DebugHelper.DebugString(IsPlaying) + DebugHelper.DebugString(CanPlay) + " iPause:" + DebugHelper.DebugString(IsPaused);
            str += " iStop:" + DebugHelper.DebugString(IsStopped);
            str += " Pos:" + DebugHelper.DebugString(CurrentPosition);
            str += " iSwi:" + DebugHelper.DebugString(m_isSwitchingUri);
            var file = DebugHelper.DebugString(m_playlistManager);
            str += " File:" + DebugHelper.DebugString(file);
            str = " " + this.DisplayName + " " + s + str;
            if (isForced || !str.Equals(lastDebugString) || nIgnored++ % 100 == 0)
            {
                lastDebugString = str;
                SimpleTaskThreadPool.QueueUserWorkItem(() => System.Diagnostics.Debug.WriteLine(str));
            }
        }

        /// <summary>
        /// Short text for a URI list: "(null)", "()", the single URI, or "(first, ...)" for two or
        /// more.
        /// </summary>
        public static string DebugString(IEnumerable<Uri> someUris)
        {
            string result;
            if (someUris == null)
            {
                result = @"(null)";
            }
            else if (!someUris.Any())
            {
                result = @"()";
            }
            else if (someUris.Count() == 1)
            {
                result = DebugHelper.DebugString(someUris.First());
            }
            else
            {
                result = @"(" + DebugHelper.DebugString(someUris.First()) + @", ...)";
            }
            return result;
        }

        /// <summary>
        /// Reads the name from the device. When the device reference is gone or throws, it returns
        /// the last name it saw, which starts as "(null)", so logging after Dispose still shows a
        /// name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // The field is copied to a local, so a concurrent Dispose nulling it cannot cause
                // a null dereference here.
                var clientDevice = m_clientDevice;
                string displayName = null;
                if (clientDevice != null)
                {
                    try
                    {
                        displayName = clientDevice.DisplayName;
                    }
                    catch (System.Exception)
                    {
                    }
                }
                // A failed read falls back to the cached value, and a new value replaces the
                // cache.
                if (displayName == null)
                {
                    displayName = this.lastDisplayName;
                }
                else if (displayName != lastDisplayName)
                {
                    lastDisplayName = displayName;
                }
                return displayName;
            }
        }

        /// <summary>
        /// Same caching as DisplayName, for the device ID.
        /// </summary>
        public string DeviceId
        {
            get
            {
                var clientDevice = m_clientDevice;
                string deviceId = null;
                if (clientDevice != null)
                {
                    try
                    {
                        deviceId = clientDevice.DeviceId;
                    }
                    catch (System.Exception)
                    {
                    }
                }
                if (deviceId == null)
                {
                    deviceId = this.lastDeviceId;
                }
                else if (deviceId != lastDeviceId)
                {
                    lastDeviceId = deviceId;
                }
                return deviceId;
            }
        }

        /// <summary>
        /// Reads and writes a static flag on the stream helper, so every controller sees the same
        /// value.
        /// </summary>
        public bool IsTerminate
        {
			get { return DLNAStreamHelper.IsError; }
			set { DLNAStreamHelper.IsError = value; }
        }

        private bool isLimited = false;

        /// <summary>
        /// Set by PlayItem(index, ...) and SetTimeline from the license checks, and reset at the
        /// start of Play, PlayPlaylistItem and SetTimeline.
        /// </summary>
        public bool IsLimited
        {
            get 
            {
                return this.isLimited;
            }
            set
            {
                if (this.isLimited != value)
                {
                    this.isLimited = value;
                }
            }
        }

        /// <summary>
        /// True while the license-limited handler is checking.
        /// </summary>
        public bool IsLicenseChecking { get; set; }

        #endregion

        #region Implementation of IPlayToDeviceState

        #region State variables: Be the primary source of truth

        /// <summary>
        /// The transport state is taken from polling, not from this event hook.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void UpdateCurrentPlaybackStateFromStateVariables(Dictionary<string, object> stateVariablesDictionary)
        {
        }

        /// <summary>
        /// Maps the status string to the enum. Anything besides OK and ERROR_OCCURRED maps to
        /// UNKNOWN.
        /// </summary>
        private static NMUPNP_AVTRANSPORT_STATUS CurrentTransportStatusFromString(string currentPlaybackStatus)
        {
            switch (currentPlaybackStatus)
            {
                case AVTransportStatusStringOk:
                    return NMUPNP_AVTRANSPORT_STATUS.NMUPNPAVTS_STATUS_OK;
                case AVTransportStatusStringErrorOccurred:
                    return NMUPNP_AVTRANSPORT_STATUS.NMUPNPAVTS_STATUS_ERROR_OCCURRED;
                default:
                    return NMUPNP_AVTRANSPORT_STATUS.NMUPNPAVTS_STATUS_UNKNOWN;
            }
        }

        /// <summary>
        /// Maps a transport state string to the enum. Unknown strings give UNKNOWN, which
        /// UpdateStateVariables treats as neither playing, paused nor stopped.
        /// </summary>
        private static NMUPNP_AVTRANSPORT_STATE CurrentTransportStateFromString(string currentPlaybackState)
        {
            switch (currentPlaybackState)
            {
                case AVTransportStateStringPlaying:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING;
                case AVTransportStateStringStopped:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED;
                case AVTransportStateStringTransitioning:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_TRANSITIONING;
                case AVTransportStateStringPausedPlayback:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PAUSED_PLAYBACK;
                case AVTransportStateStringPausedRecording:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PAUSED_RECORDING;
                case AVTransportStateStringRecording:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_RECORDING;
                case AVTransportStateStringNoMediaPresent:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT;
                default:
                    return NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_UNKNOWN;
            }
        }
		#endregion

		#region State variables: By polling as fallback others have been found inconsistent.

		/// <summary>
		/// Polls GetTransportInfo into the state fields and then either sets the Is flags or, on a
		/// device error in auto-transcode mode, retries once with transcoding toggled. With
		/// shallIgnoreException true, as IsOkNow passes, disconnect errors are only recorded. This
		/// keeps HandleError from being entered again through IsOkNow.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		private void UpdateCurrentPlaybackStateByPolling(bool shallIgnoreException = false)
		{
            // Nothing is polled while UPnP is shutting down.
            if (DLNAStreamHelper.IsUPnPShutdown)
                return;
			
			bool isErrorRecovery = false;
			// The action is ended on every path, since the outer catch swallows everything.
			var action = m_actionQueue.Enqueue(new DLNAControllerAction(DLNAControllerActionType.LogCurrentPlaybackState));

			try
			{
				// Update properties using backing off polling to support UPnP devices that don't support updates using events
				if (m_bNeedsTransportStatePolling && m_isGetTransportInfoSupported)
				{
					try
					{
						// The state and status are written straight into the fields through out
						// parameters. The returned string is the play speed.
						CurrentSpeed = ConvertSpeedStringToDouble(m_avTransport.GetTransportInfo(out m_currentTransportState, out m_currentTransportStatus));
                        Trace.TraceInformation("UpdateCurrentCapabilitiesByPolling {0} {1}", m_currentTransportState.ToString(), m_currentTransportStatus.ToString());
					}
					catch (System.Exception ex)
					{
						// Disconnect errors count toward three in a row, unless they are to be
						// ignored.
						if (IsErrorDisconnected(ex) && !shallIgnoreException)
						{
							isErrorRecovery = true;
							updateCurrentPlaybackStateErrorCount++;
							// The third disconnect in a row reports the error and resets the
							// count.
							if (updateCurrentPlaybackStateErrorCount >= 3)
							{
								updateCurrentPlaybackStateErrorCount = 0;
								HandleError(action, ex);
							}
						}
						else
						{
							// Other errors, and ignored disconnects, stay on the action only.
							action.Exception = ex;
						}
					}
				}
				// Auto-detect retry. It fires when the device reports ERROR_OCCURRED in
				// auto-transcode mode and fewer than two attempts have been made. Play sets the
				// count to 1, so the first error retries and moves it to 2, and a second error
				// falls through to UpdateStateVariables.
				if ((DLNAStreamHelper.AutoDetectPlayingTimes < 2) && (m_currentTransportStatus == NMUPNP_AVTRANSPORT_STATUS.NMUPNPAVTS_STATUS_ERROR_OCCURRED) && DLNAStreamHelper.DLNATranscodeType == Elnolin.Plugins.DLNA.ViewModels.TranscodeType.Auto)
				{
					Trace.TraceInformation("Update Current Playback State By pollsing avts Error, auto detect true autodetect playing times {0}", DLNAStreamHelper.AutoDetectPlayingTimes);
					// Toggles transcoding, so a failed direct stream is retried transcoded and a
					// failed transcoded one is retried direct.
					DLNAStreamHelper.IsDLNATranscoding = !DLNAStreamHelper.IsDLNATranscoding;
					DLNAStreamHelper.IsAutoDetectPlayingAgain = true;
					DLNAStreamHelper.AutoDetectPlayingTimes++;
					DLNAStreamHelper.IsForceGetMetadata = true;

					// Remove "virtual resources" use "real resources" instead
					var dataProvider = CompositionHelper.Default.Container.GetExportedValue<IUPnPManager>();
					if (dataProvider != null)
					{
						dataProvider.ResetHttpCacheInfo();
					}

					Trace.TraceInformation("Update Current Playback State By pollsing avts Error, auto detect true");
					// Sets the last file URI again with up to four attempts, then plays. The retry
					// flag set above keeps Play from resetting the attempt count.
					SetFileUri(transcodeFileUri, 4);
					Play();
					EventHandler<EventArgs> eventAutoDetctPlayedAgain = null;
					lock (m_lockEvents)
					{
						eventAutoDetctPlayedAgain = (m_AutoDetectPlayedAgain != null) ? (EventHandler<EventArgs>)m_AutoDetectPlayedAgain.Clone() : null;
					}
					if (eventAutoDetctPlayedAgain != null)
					{
						SimpleTaskThreadPool.QueueUserWorkItem("DLNAPlayToDeviceController.AutoDetectPlayedAgain", () => eventAutoDetctPlayedAgain(this, new EventArgs()));
					}

				}
				else
				{
					// With no error to retry, the Is flags come from the polled state.
					UpdateStateVariables();
				}
			}
			catch (System.Exception)
			{
			}

			// A poll that was not a counted disconnect clears the count.
			if (!isErrorRecovery)
			{
				updateCurrentPlaybackStateErrorCount = 0;
			}

			ActionEnded(action);
		}

		/// <summary>
		/// Sets the Is flags from the polled state, and sets the Has flags from whether the status
		/// is OK. PLAYING gives IsPlaying true and IsPaused false; STOPPED gives IsStopped true.
		/// </summary>
		private void UpdateStateVariables()
		{
			// With a status of ERROR_OCCURRED or UNKNOWN, the three flags below are marked as not
			// valid.
			bool isStatusOk = (m_currentTransportStatus == NMUPNP_AVTRANSPORT_STATUS.NMUPNPAVTS_STATUS_OK);

			HasIsPlaying = isStatusOk;
			HasIsStopped = isStatusOk;
			HasIsPaused = isStatusOk;

			// Ignored states leave all three Is flags unchanged.
			if (Array.IndexOf(s_ignoredStates, m_currentTransportState) < 0)
			{
				IsPlaying = m_currentTransportState == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING;

				IsPaused = m_currentTransportState == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PAUSED_PLAYBACK;

				// In mobile M3U mode, each poll that sees STOPPED raises the static
				// playbackStopped event synchronously.
				if (DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType) && CommonSettings.Instance.IsM3UPlaylist)
				{
					IsStopped = m_currentTransportState == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED;
					if (IsStopped)
					{
						if (playbackStopped != null)
						{
							playbackStopped(this, new EventArgs());
						}
					}
				}
				else
				{
					// In all other modes, NO_MEDIA_PRESENT is also treated as stopped.
					IsStopped = m_currentTransportState == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED
						|| m_currentTransportState == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT;
				}
			}
		}

		#endregion

		///////////////////////////////////////////////////////////////////////////
		#endregion

		#region Implementation of IPlayToDeviceCapabilities

		public bool CanPlay { get; private set; }

        /// <summary>
        /// Like CanPlay, these are set only by SetNewTransportActions. Each needs both the service
        /// description and the device's current action list.
        /// </summary>
        public bool CanPause { get; private set; }

        public bool CanNext { get; private set; }

        public bool CanPrevious { get; private set; }

        public bool CanStop { get; private set; }

        public bool CanSeek { get; private set; }

        public bool CanSetSpeed { get; private set; }

        
        private IEnumerable<double> supportedSpeeds;
        /// <summary>
        /// Never returns null. It gives an empty array until speeds are set.
        /// </summary>
        public IEnumerable<double> SupportedSpeeds
        {
            get
            {
                // Created on first read, so callers can enumerate without checking for null.
                if (supportedSpeeds == null)
                {
                    supportedSpeeds = new double[] { };
                }
                return supportedSpeeds;
            }
            private set { supportedSpeeds = value; }
        }

        #endregion

        #region Implementation of IPlayToClientDeviceCapabilities

        /// <summary>
        /// Asks the device customizer about one capability. Any failure, including a missing
        /// customizer, gives false.
        /// </summary>
        public bool HasClientDeviceCapability(ClientDeviceCapability capability)
        {
            bool parsed = false;
            // The enum is cast by its numeric value to the COM enum, so both must keep the same
            // values.
            var clientDeviceCapability = (NMMediaServerLib.CLIENTDEVICE_CAPABILITIES)capability;
            try
            {
                // Checks one capability. The result comes back through parsed.
                CustomizerCapabilities.CheckCapabilities(ref clientDeviceCapability, 1, ref parsed);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
            
            return parsed;
        }

        #endregion

        #region Implementation of ISwitchableControl: HasXXX

        /// <summary>
        /// Each Has flag tells whether the matching value is valid. UpdateStateVariables sets the
        /// play, pause and stop ones from the transport status.
        /// </summary>
        public bool HasIsPlaying { get; private set; }

        public bool HasIsPaused { get; private set; }

        public bool HasIsStopped { get; private set; }

        public bool HasCurrentSpeed { get; private set; }

        public bool HasCurrentPosition { get; private set; }

        public bool HasDuration { get; private set; }

        #endregion

        #region Implementation of ISwitchableControl: Properties

        /// <summary>
        /// These are set by polling, by events, and by Stop and the stop handlers, which write them
        /// directly.
        /// </summary>
        public bool IsPlaying { get; private set; }

        public bool IsPaused { get; private set; }

        public bool IsStopped { get; private set; }

        public double CurrentSpeed { get; private set; }

        public TimeSpan CurrentPosition { get; private set; }

        public TimeSpan Duration { get; private set; }

        #endregion

        /// <summary>
        /// Only in mobile M3U mode: it finds the first item whose file exists on disk, sets it on
        /// the device to learn the server's resource URI, and writes the playlist file with that
        /// server and the current index. It then saves the items and makes the next Play start a
        /// new list.
        /// </summary>
        public void CreatePlaylistFile(IEnumerable<IUIMediaItem> mediaItems, int currentIndex)
        {
            var dlnaServer = string.Empty;

            // In every other mode it does nothing.
            if (DLNAStreamHelper.IsMobileReceiver(CommonSettings.Instance.DLNACurrentDeviceType) && CommonSettings.Instance.IsM3UPlaylist)
            {
                if (m_playlistManager != null && mediaItems != null)
                {
                    foreach (var mediaItem in mediaItems)
                    {
                        // Only the first existing local file is used, and only to find the server
                        // URI.
                        if (System.IO.File.Exists(mediaItem.Uri.LocalPath))
                        {
                            SetFileUri(mediaItem.Uri, 4);
                            dlnaServer = m_playlistManager.GetResourceUri();
                            break;
                        }
                    }
                }
                // The playlist file is written even when no local file was found.
                DLNAPlaylistFile.CreatePlaylistFile(mediaItems, dlnaServer, currentIndex);
                // The license-limited handler uses these items to rebuild the file.
                this.files = mediaItems;
                this.startNewPlaylist = true;
            }
        }

        /// <summary>
        /// Saves the URI for later retries and sets it on the device. On failure it sleeps 100,
        /// 200, 300 ms and so on between attempts, so four failed attempts take 1000 ms in total.
        /// An attempt count of 0 or less still tries once.
        /// </summary>
        public bool SetFileUri(Uri localFileUri, int numberOfAttempts)
        {
            // The URI is saved before any attempt, so the auto-detect retries can use it even if
            // this call fails.
            transcodeFileUri = localFileUri;
            int attempt = 0;
            bool ret;
            // Breaks on the first success. Otherwise it repeats while attempts remain.
            do
            {

				ret = SetFileUri(localFileUri);
                if (!ret)
                {
                    attempt += 100;
                    Thread.Sleep(attempt);
                }
                if (ret)
                {
                    break;
                }

            } while (--numberOfAttempts > 0);
            return ret;
        }

        /// <summary>
        /// Same retry scheme as SetFileUri, for a list. Errors are not reported to the playlist
        /// manager.
        /// </summary>
        public bool SetPlaylist(IEnumerable<Uri> localFileUris, int numberOfAttempts)
        {
            int attempt = 0;
            bool ret;
            do
            {
                ret = SetFileUris(localFileUris, false);
                if (!ret)
                {
                    attempt += 100;
                    Thread.Sleep(attempt);
                }
                if (ret)
                {
                    break;
                }

            } while (--numberOfAttempts > 0);
            return ret;
        }

        /// <summary>
        /// Static, so it is shared by all controllers. PlayItem(index, ...) sets it after its
        /// license checks pass; Play, PlayPlaylistItem and Stop clear it.
        /// </summary>
        public static bool IsLicenseChecked { get; set; }

        /// <summary>
        /// Prepares the item at index. It moves the playlist manager there, adopts the DIDL
        /// duration, finds the media kind from metadata, checks the license limits, and sets up HLS
        /// streaming when needed. canPlayback goes false on a license limit or a failed HLS setup;
        /// needSetItemToDevice says whether the item still has to be sent to the device.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void PlayItem(int index, out bool canPlayback, out bool needSetItemToDevice)
        {
            canPlayback = true;
            needSetItemToDevice = false;
            if (m_playlistManager != null)
            {
                // MoveTo reports whether the device still has to be given this item.
                needSetItemToDevice = m_playlistManager.MoveTo(index);
				
            	// Update timeline support
            	TimeSpan itemDidlDuration = m_playlistManager.CurrentItemDidlDuration;
				// MinValue means the item has no DIDL duration. A zero duration is stored but does
				// not replace Duration.
				if (itemDidlDuration != TimeSpan.MinValue)
				{
                    this.didlDuration = itemDidlDuration;
                    if (didlDuration != TimeSpan.MinValue && didlDuration != TimeSpan.Zero)
                    {
                        this.Duration = didlDuration;
                    }
				}


				// Detect Image/Audio/Video
                if (m_playlistManager.CurrentItem != null && m_playlistManager.CurrentItem.FileUri.AbsoluteUri != null)
                {
                    // The file's write time lets the metadata store refresh stale data.
                    DateTime lastUpdate = System.IO.File.GetLastWriteTimeUtc(m_playlistManager.CurrentItem.FileUri.LocalPath);
                    var fileProperties = new IPropertyKey[]{
					   PropertyKeyFactory.Create(PredefinedPropertyKey.General_DerivedKind)
					};
                    try
                    {
                        // Only the derived kind is asked for here.
                        IObjectMetadata file = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(new Ellemex.Framework.SmmBasics.MediaPath(m_playlistManager.CurrentItem.FileUri, false), fileProperties, lastUpdate, GmdsUpdate.GMDSU_UPDATE_IF_NEEDED);
                        if (file != null)
                        {
                            object o = file.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.General_DerivedKind));
                            var kind = MediaKind.all;
                            if (o != null)
                            {
                                var s = o as string;
                                if (s != null)
                                {
                                    // Matched by substring in a fixed order, so "Video" counts as
                                    // video before any check for audio. A kind with no match
                                    // leaves the flags from the previous item.
                                    if (s.ToUpper(CultureInfo.InvariantCulture).Contains("VIDEO"))
                                    {
                                        this.isVideo = true;
                                        this.isMusic = false;
                                        this.isPicture = false;
                                        kind = MediaKind.video;
                                    }
                                    else if (s.ToUpper(CultureInfo.InvariantCulture).Contains("AUDIO"))
                                    {
                                        this.isMusic = true;
                                        this.isVideo = false;
                                        this.isPicture = false;
                                        kind = MediaKind.music;
                                    }
                                    else if (s.ToUpper(CultureInfo.InvariantCulture).Contains("IMAGE"))
                                    {
                                        this.isPicture = true;
                                        this.isMusic = false;
                                        this.isVideo = false;
                                        kind = MediaKind.image;
                                    }
                                }
                            }

							// The transcode type is reset from the saved settings before
							// auto-detection runs for this item.
							DLNAStreamHelper.DLNATranscodeType = Elnolin.Plugins.DLNA.Properties.Settings.Default.TranscodeType;
							// Runs even when the kind is unknown, with MediaKind.all.
							UPnPFileItem.AutoDetectTranscode(file, kind);
                        }
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);
                    }
                }

                // Passed to StartHLSTranscode, and stays 0 when no video stream gives a value.
                double durationDetermined = 0;
                // Only video items get the stream scan and the resolution license check.
                if (this.isVideo && m_playlistManager.CurrentItem != null && m_playlistManager.CurrentItem.FileUri != null)
                {
                    DateTime lastUpdate = System.IO.File.GetLastWriteTimeUtc(m_playlistManager.CurrentItem.FileUri.LocalPath);
                    var fileProperties = new IPropertyKey[]{
					   PropertyKeyFactory.Create(PredefinedPropertyKey.Stream_DerivedKind),
					   PropertyKeyFactory.Create(PredefinedPropertyKey.Video_Resolution),
					   PropertyKeyFactory.Create(ExtendedPropertyKey.Video_DurationDetermined)
					};
                    try
                    {
                        // Asks for the stream kind, the resolution and the determined duration of
                        // every stream.
                        IObjectMetadata file = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(new Ellemex.Framework.SmmBasics.MediaPath(m_playlistManager.CurrentItem.FileUri, false), fileProperties, lastUpdate, GmdsUpdate.GMDSU_UPDATE_IF_NEEDED);

                        if (file != null)
                        {
                            for (int i = 0; i < file.StreamCount; i++)
                            {
                                IPropertyContainer videoStream = file.GetStreamMetadata(i);
                                var kindstring = videoStream.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.Stream_DerivedKind)) as string;
                                // A stream without a kind string throws here, and the catch below
                                // ends the scan.
                                if (kindstring.Equals("VIDEO", StringComparison.OrdinalIgnoreCase))
                                {
                                    var durationDeterminedObject = videoStream.TryGetObject(PropertyKeyFactory.Create(ExtendedPropertyKey.Video_DurationDetermined));
                                    if (durationDeterminedObject != null)
                                    {
                                        // With several video streams, the last one that has a
                                        // value wins.
                                        durationDetermined = (double)durationDeterminedObject;
                                    }

                                    Dimension? resolution = videoStream.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.Video_Resolution)) as Dimension?;
                                    // Both dimensions must be larger, so 3840x2160 is checked but
                                    // 1920x1080 and 2560x1080 are not.
                                    if (resolution.HasValue &&
                                        resolution.Value.Width > 1920 &&
                                        resolution.Value.Height > 1080)
                                    {
                                        try
                                        {
                                            // The license query runs inside a session wrapper. A
                                            // timeout is only traced and leaves isLimited
                                            // unchanged.
                                            using (var sw = AdvertisingSessionWrapper.Create())
                                            {
                                                sw.PrepareOnRetry(null)
                                                .Monitor(() =>
                                                        {
                                                            // GetLimitation false means the feature is not
                                                            // licensed, which makes the item limited.
                                                            this.isLimited = !LicenseHelper.GetLimitation(LicenseLimitationId.MPDLNA_1080PVideo);
                                                        });

                                            }
                                        }
                                        catch (TimeoutException ex)
                                        {
                                            Trace.TraceWarning("Timeout in AdvertisingSessionWrapper: {0}", ex.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                    // A limited high-resolution video cannot be played.
                    if (this.isLimited)
                    {
                        canPlayback = false;
                        return;
                    }
                }

                // While transcoding, the license is checked for the video or audio stream type;
                // true means limited.
                if (this.isVideo && DLNAStreamHelper.IsDLNATranscoding)
                {
                    this.isLimited = TranscodeLimitationCheckHelper.
                        CheckTranscodeLicenseLimitation(CommonSettings.Instance.DLNAVideoTranscodeStreamType.ToString(), new List<Uri> { m_playlistManager.CurrentItem.FileUri }, true);
                }
                else if (this.isMusic && DLNAStreamHelper.IsDLNATranscoding)
                {
                    this.isLimited = TranscodeLimitationCheckHelper.
                        CheckTranscodeLicenseLimitation(CommonSettings.Instance.DLNAAudioTranscodeStreamType.ToString(), new List<Uri> { m_playlistManager.CurrentItem.FileUri }, true);
                }

				// Any limit found above stops playback preparation here.
				if (this.isLimited)
				{
					if (m_playlistManager.CurrentItem != null)
					{
                    Trace.TraceInformation("PlayItem check license failed URI = {0}", m_playlistManager.CurrentItem.FileUri.AbsolutePath);
					}
					canPlayback = false;
					return;
				}
			
				// All license checks passed.
				IsLicenseChecked = true;
				// HLS without an M3U playlist: any running transcode is stopped, a temp folder
				// named after the file is reset, and a new transcode is started.
				if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, this.isMusic, DLNAStreamHelper.IsDLNATranscoding, this.isVideo, DLNAStreamHelper.IsDLNATranscoding) && !CommonSettings.Instance.IsM3UPlaylist)
				{
					// Stopping and starting happen under the shared streaming lock, so Stop and
					// Dispose cannot run in between.
					lock (DLNAStreamHelper.StreamingLock)
					{
						DLNAStreamHelper.StopHLSTranscode();
						var currentfilename = string.Empty;
						if (m_playlistManager.CurrentItem != null && m_playlistManager.CurrentItem.FileUri != null)
						{
							var localpath = m_playlistManager.CurrentItem.FileUri.LocalPath;
							// The name is the text between the last backslash and the last dot: a
							// path ending in \clip.final.mp4 gives "clip.final", and \clip gives
							// "clip". A path without a backslash skips the folder reset but still
							// starts the transcode.
							var beginindex = localpath.LastIndexOf("\\", StringComparison.OrdinalIgnoreCase);
							if (beginindex >= 0)
							{
								var endindex = localpath.Length;
								endindex = localpath.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
								// A dot before the last backslash, or no dot, means there is no
								// extension, so the name runs to the end.
								if (endindex <= beginindex) endindex = localpath.Length;
								currentfilename = localpath.Substring(beginindex + 1, endindex - beginindex - 1);
								if (!currentfilename.IsNullOrEmpty())
								{
									// The folder reset also takes the DIDL duration. If it fails,
									// nothing can be played.
									if (!DLNAStreamHelper.ResetStreamingTempFolder(currentfilename, m_playlistManager.CurrentItemDidlDuration))
                                    {
										canPlayback = false;
									}
								}
							}
						}
						if (canPlayback)
						{
							// Starts from offset 0 with the current Duration and the determined
							// duration.
							DLNAStreamHelper.StartHLSTranscode(m_playlistManager.CurrentItem.FileUri, DLNAStreamHelper.DLNATranscodeResolution, this.isVideo, Duration,
								0, durationDetermined);
						}
					}
				}
				else if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, this.isMusic, DLNAStreamHelper.IsDLNATranscoding, this.isVideo, DLNAStreamHelper.IsDLNATranscoding) && CommonSettings.Instance.IsM3UPlaylist)
				{
					// HLS with an M3U playlist only needs enough disk space for the item's DIDL
					// duration.
					if (!DLNAStreamHelper.IsEnoughSpace(m_playlistManager.CurrentItemDidlDuration))
					{
						canPlayback = false;
					}
				}
			}
		}

        /// <summary>
        /// Plays one playlist item. It resets the shared flags, prepares the item, sends it to the
        /// device, and plays. If sending fails it sets the last URI again, prepares the item again,
        /// sends it once more without checking, and raises AutoDetectPlayedAgain. If preparation
        /// says no, it marks stopped and raises PlaybackStateChanged. m_isSwitchingUri is always
        /// cleared at the end.
        /// </summary>
        public void PlayPlaylistItem(int index)
        {
            // These static flags are shared, so a new start clears the shutdown and stopped
            // markers for every controller.
            DLNAStreamHelper.IsPlaybackStopped = false;
            DLNAStreamHelper.IsUPnPShutdown = false;
            isLimited = false;
            isSlideshow = false;
            IsLicenseChecked = false;
            var action = StartAction(new PlayPlaylistItemAction(index));
            try
            {
				bool canPlayback = true;
                bool needSetItemToDevice;
                // canPlayback and needSetItemToDevice come back from the preparation step.
                PlayItem(index, out canPlayback, out needSetItemToDevice);

                if (canPlayback)
                {
                    // SetItemToDevice returns false when the device refuses the item, which starts
                    // the auto-detect retry.
                    if (needSetItemToDevice && !m_playlistManager.SetItemToDevice())
                    {
						//auto re-detect transcode
						SetFileUri(transcodeFileUri, 4);
                        PlayItem(index, out canPlayback, out needSetItemToDevice);
                        if (canPlayback)
                        {
                            if (needSetItemToDevice)
                            {
                                m_playlistManager.SetItemToDevice();
                            }
                        }
                        // Subscribers learn that playback was retried.
                        EventHandler<EventArgs> eventPlayedAgain = null;
                        lock (m_lockEvents)
                        {
                            eventPlayedAgain = (m_AutoDetectPlayedAgain != null) ? (EventHandler<EventArgs>)m_AutoDetectPlayedAgain.Clone() : null;
                        }
                        if (eventPlayedAgain != null)
                        {
                            SimpleTaskThreadPool.QueueUserWorkItem("DLNAPlayToDeviceController.AutoDetectPlayedAgain", () => eventPlayedAgain(this, new EventArgs()));
                        }
                    }
                    // Sends Play. PlayItem() waits up to its timeout for CanPlay.
                    PlayItem();
                }
                else
                {
                    // Marked stopped locally and reported, since the device was never asked to
                    // play.
                    IsStopped = true;

                    EventHandler<DLNAPlaybackStateEventArgs> invocationList = null;
                    lock (m_lockEvents)
                    {
                        invocationList = (m_playbackStateChanged != null) ? (EventHandler<DLNAPlaybackStateEventArgs>)m_playbackStateChanged.Clone() : null;
                    }
                    if (invocationList != null)
                    {
                        DLNAPlaybackStateEventArgs eventArgs = new DLNAPlaybackStateEventArgs(this);
                        SimpleTaskThreadPool.QueueUserWorkItem("DLNAPlayToDeviceController.DLNAPlaybackState", () => invocationList(this, eventArgs));
                    }
                }
            }
            catch (System.Exception e)
            {
                HandleError(action, e);
            }
            finally
            {
                // Clears the switching flag that SetFileUris set, so position and duration polling
                // resume.
                m_isSwitchingUri = false;
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Wraps one URI as a one-element list, with errors reported.
        /// </summary>
        private bool SetFileUri(Uri localFileUri)
        {
            return SetFileUris(new Uri[] { localFileUri }, true);
        }

        /// <summary>
        /// Loads URIs into the playlist manager and starts a URI switch. A null list returns false
        /// and changes nothing. The same URIs as last time are not reloaded, unless an auto-detect
        /// retry is in progress.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool SetFileUris(IEnumerable<Uri> localFileUris, bool isReportError)
        {
            var action = StartAction(new SetFileUriAction(localFileUris));
            // Set even when the list is null or unchanged. It is cleared only in PlayPlaylistItem.
            this.m_isSwitchingUri = true;
            // Only a null list fails. An empty list succeeds.
            bool result = (localFileUris != null);
            if (result)
            {
                // Reloading the same list would lose the state, so it is skipped unless a retry
                // needs fresh resources.
                if (!m_playlistManager.AreSameUrisAsLastTime(localFileUris) || DLNAStreamHelper.IsAutoDetectPlayingAgain)
                {
					// Old speed, position and duration must not apply to the new list.
					ClearCurrentState();
					m_playlistManager.ClearAndAddRange(localFileUris.Select(u => new FileUri(u)), isReportError);
                }
            }

            ActionEnded(action);
            return result;
        }

		/// <summary>
		/// Resets to normal speed only, with position and duration zero and not valid.
		/// </summary>
		private void ClearCurrentState()
		{
			SupportedSpeeds = new double[] { 1.0 };
			HasCurrentSpeed = false;

			CurrentPosition = defaultPosition;
			HasCurrentPosition = false;

			Duration = defaultDuration;
			HasDuration = false;
		}

        /// <summary>
        /// Gets the device's media controller and playlist editor through the out parameters. Both
        /// stay null when they are not available, and any exception goes to HandleError. The caller
        /// owns the returned COM objects, since this method does not release them.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal void GetPlaylistEditor(out INMUPnPMediaController mediaController, out INMUPnPMediaControlPlayListEditor playlistEditor)
        {
            var action = m_actionQueue.Enqueue(new GetPlaylistEditorAction());
            mediaController = null;
            playlistEditor = null;
            try
            {
                // Each missing step fails a trace but does not throw.
                if (m_clientDevice.HasMediaController)
                {
                    mediaController = m_clientDevice.GetMediaController();
                    if (mediaController != null)
                    {
                        playlistEditor = mediaController.GetPlayListEditor();
                        if (playlistEditor == null)
                        {
                            Trace.Fail("Could not get the playlist editor interface");
                        }
                    }
                    else
                    {
                        Trace.Fail("Could not get the UPnP Media Controller interface");
                    }
                }
                else
                {
                    Trace.Fail("The client device does not support the UPnP Media Controller interface");
                }
            }
            catch (Exception ex)
            {
                HandleError(action, ex);
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Conditional on DEBUG, so calls are removed from release builds. It walks the playlist
        /// and collects each title that the regex can read from the DIDL metadata.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugWritePlaylist(INMUPnPMediaControlPlayListEditor pe)
        {
            // Only titles made of word characters match. Any other title shows as "?".
            Regex regEx = new Regex(@"\<dc\:title\>(\w+)\<\/dc\:title\>");
            string info = "";
            // do/while(false) lets a null editor or playlist leave early with break.
            do
            {
                if (pe == null) { info = "playlistEditor: (null)"; break; }
                var pl = pe.GetPlayList();
                if (pl == null) { info = "playlist: (null)"; break; }
                info = "playlist: (";
                while (pl.MoveNext())
                {
                    var item = pl.GetCurrent();
                    if (item == null)
                    {
                        info += "null, ";
                        continue;
                    }
                    var metadata = item.GetMetaData();
                    string title = "?";
                    if (!string.IsNullOrWhiteSpace(metadata))
                    {
                        var m = regEx.Match(metadata);
                        if (m.Success)
                        {
                            title = m.Groups[1].Value;
                        }
                    }
                    info += title + ", ";
                }
                info += ")";
            } while (false);
        }

        /// <summary>
        /// The customizer's capability object, or null when the device has none or the call throws.
        /// </summary>
        private INMMSClientDeviceCapabilities CustomizerCapabilities
        {
            get
            {
                INMMSClientDeviceCapabilities capabilities = null;
                try
                {
                    // A missing customizer throws here and is traced, which gives null.
                    capabilities = m_clientDevice.GetCustomizer().GetCapabilities();
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
                return capabilities;
            }
        }

        /// <summary>
        /// Sends Stop before a playlist change, but only when the device needs that, is playing,
        /// and the call is not just setting the next item. Errors are ignored.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "ex")]
        internal void IssueStopCommandBeforeApplyPlaylist(bool shallOnlySetNext)
        {
            // shallOnlySetNext true always skips the stop.
            if (!shallOnlySetNext && HasClientDeviceCapability(ClientDeviceCapability.StopBeforePlaylistChange) && IsPlaying)
            {
                try
                {
                    m_avTransport.Stop(); //CLIENTDEVICE_CAPABILITY_STOP_BEFORE_PLAYLIST_CHANGE
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Puts a virtual URI on the device as a one-item playlist. It binds the URI to the media
        /// server to get a DIDL item, keeps only the resource that best suits the device,
        /// serializes it, takes the DIDL duration, appends it to the device playlist (clearing
        /// first if asked) and applies it if asked. It returns true only after the append succeeds,
        /// and releases every COM object in the finally block.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool SetVirtualUri(Uri virtualUri, bool shallReportError, bool shallClear, bool shallApply)
        {
            bool result = false;
            var action = StartAction(new SetVirtualUriAction(virtualUri));
            INMUPnPDidlObjectFactory didlObjectFactory = null;
            INMUPnPMediaController mediaController = null;
            INMUPnPMediaControlPlayListEditor playlistEditor = null;
            INMUPnPDidlObject item = null;
            INMUPnPDidlObjectResource didlObjectResource = null;
            WLShort("SVU, VirUri:" + DebugHelper.DebugString(virtualUri));
            try
            {
                // BindMediaToServer when the files/server are not on the local file system
                // Reason: Always give a real http mediaserver media source streaming endpoint to the PlayToManager
                IssueStopCommandBeforeApplyPlaylist(false);
                // Binding gives the device a real HTTP streaming endpoint on the media server.
                m_mediaServer.BindMediaToServer(virtualUri.AbsoluteUri, m_clientDevice.GetCustomizer(), out item);

                // The choice of resource depends on the device and the transcode options. No match
                // means nothing is sent and the result stays false.
                didlObjectResource = DidlHelper.FindBestDidlObjectResourceForDevice(item, m_clientDevice, TranscodeOptions);
                if (didlObjectResource != null)
                {
                    // 
                    // Remove all resources from DIDL Object String
                    while (item.GetResourceCount() > 0)
                    {
                        // Index 0 is removed until no resources are left.
                        item.RemoveResource(item.GetResource(0));
                    }

                    // 
                    // Set resource into DIDL Object String
                    item.AddResource(didlObjectResource);

                    // This URI is what the device is told to play.
                    string uriText = didlObjectResource.GetResourceUri();

                    // 
                    // Serialize DOM to text XML String
                    didlObjectFactory = new NMUPnPDidlObjectFactoryClass() as INMUPnPDidlObjectFactory;
                    INMUPnPDidlObjectList didlObjectList = didlObjectFactory.CreateDidlObjectList();
                    didlObjectList.PushBack(item);
                    // The serialized DIDL-Lite now carries only the chosen resource. The "*"
                    // filter keeps all properties.
                    String metaDataWithoutResources = didlObjectFactory.SerializeDidlObjectsToXml(didlObjectList.GetEnumerator(), "*");

                    // Try to set DIDL-Lite resource element "duration" attribute
                    didlDuration = DidlHelper.GetDuration(item);
                    if (didlDuration != TimeSpan.MinValue && didlDuration != TimeSpan.Zero)
                    {
                        // A known, non-zero DIDL duration becomes Duration before playback starts.
                        Duration = didlDuration;
                    }

                    // This step checks the media controller again and gets a fresh one, which is
                    // released in the finally block.
                    if (m_clientDevice.HasMediaController)
                    {
                        mediaController = m_clientDevice.GetMediaController();
                        if (mediaController != null)
                        {
                            playlistEditor = mediaController.GetPlayListEditor();
                            if (playlistEditor != null)
                            {
                                // shallClear replaces the device playlist; otherwise the item is
                                // added to it.
                                if (shallClear)
                                {
                                    playlistEditor.Clear();
                                }
                                string uri = uriText;
                                // In HLS mode the device is given the playlist form of the stream,
                                // with ".m3u8" added to the resource URI.
                                if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, true))
                                {
                                    uri = uriText + ".m3u8";
                                }
                                playlistEditor.Append(uri, metaDataWithoutResources, null);
                                // shallApply makes the device take the edited playlist.
                                if (shallApply)
                                {
                                    mediaController.ApplyPlayList(3u);
                                }

                                // Success is set only after the append, so a missing editor or
                                // controller returns false.
                                result = true;
                            }
                            else
                            {
                                Trace.Fail("Could not get the playlist editor interface");
                            }
                        }
                        else
                        {
                            Trace.Fail("Could not get the UPnP Media Controller interface");
                        }
                    }
                    else
                    {
                        Trace.Fail("The client device does not support the UPnP Media Controller interface");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to HandleError only when the caller asked for them to be reported.
                if (shallReportError)
                {
                    HandleError(action, ex);
                }
            }
            finally
            {
                // Each COM object is released whether or not an error occurred.
                if (mediaController != null)
                {
                    if (Marshal.IsComObject(mediaController)) Marshal.ReleaseComObject(mediaController);
                    mediaController = null;
                }
                if (playlistEditor != null)
                {
                    if (Marshal.IsComObject(playlistEditor)) Marshal.ReleaseComObject(playlistEditor);
                    playlistEditor = null;
                }
                if (didlObjectFactory != null)
                {
                    if (Marshal.IsComObject(didlObjectFactory)) Marshal.ReleaseComObject(didlObjectFactory);
                    didlObjectFactory = null;
                }
                if (item != null)
                {
                    if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                    item = null;
                }
                if (didlObjectResource != null)
                {
                    if (Marshal.IsComObject(didlObjectResource)) Marshal.ReleaseComObject(didlObjectResource);
                    didlObjectResource = null;
                }
            }
            // The action is ended after cleanup on every path, since errors are caught.
            ActionEnded(action);
            return result;
        }

		#region PlayTo timeline support

		/// <summary>
		/// Looked up from the composition container on first use and then cached.
		/// </summary>
		private static IDLNAOptions dlnaOptions;

		/// <summary>
		/// Resolved lazily on the UI thread. It stays null when there is no application dispatcher,
		/// and is then looked up again on the next read.
		/// </summary>
		public static IDLNAOptions TranscodeOptions
		{
			get
			{
				// Once a value is found it is kept for all controllers.
				if (dlnaOptions == null)
				{
					try
					{
						// The lookup runs synchronously on the UI dispatcher.
						InvokeInUIThread(new Action(() =>
						{
							dlnaOptions = CompositionHelper.Default.Container.GetExportedValue<IDLNAOptions>();
						})
						);
					}
					catch (FileNotFoundException)
					{
						// No WPF in this runtime (Mono): no application to ask, as when Application.Current is null.
					}
				}
				return dlnaOptions;
			}
		}

        /// <summary>
        /// Plays a timeline or slideshow object as one streamed item. It builds the item, checks
        /// the license for the transcode stream type, prepares HLS segments when needed, registers
        /// the item as a temporary resource, clears the playlist and sends the virtual URI to the
        /// device. It returns false on a license limit or when no URI is produced.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        public bool SetTimeline(object timeline, string name)
        {
            // Cleared first so only this call's license check decides.
            isLimited = false;
            long fileDuration = 0;
            IUPnPMediaItem slideShow = null;
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.SetSlideShow));

            // The duration comes from the timeline, or from the slideshow's SlideDuration when
            // that is set. It is a tick count, because it is later read with TimeSpan.FromTicks.
            if (timeline is NEE.INeTimeline)
            {
                slideShow = new UPnPSlideshowItem(timeline as INeTimeline, name);
                fileDuration = (timeline as INeTimeline).Duration;
            }
            else if (timeline is Slideshow)
            {
                // Slideshows are built against the local media library.
                slideShow = new UPnPSlideshowItem(timeline as Slideshow, name, MediaLibraries.LocalLibrary);
                var ss = timeline as Slideshow;
                // A missing SlideDuration gives 0 ticks.
                fileDuration = ss.SlideDuration.HasValue ? ss.SlideDuration.Value : 0;
            }
            try
            {
                // A timeout of the license query is only traced and leaves isLimited false.
                using (var sw = AdvertisingSessionWrapper.Create())
                {
                    sw.PrepareOnRetry(null)
                    .Monitor(() =>
                    {
                        // For Blu-ray output the check is TRANSCODEBLURAY or TRIALMODE; for every
                        // other type it is LOWDLNA or TRIALMODE. isLimited is the negation of the
                        // result.
                        switch (CommonSettings.Instance.DLNAVideoTranscodeStreamType)
                        {
                            case DLNAVideoTranscodeStreamType.DLNA_BLURAY_VIDEO:
                                this.isLimited = !LicenseHelper.GetMultipleLimitations(new[] { LicenseLimitationId.TRANSCODEBLURAY, LicenseLimitationId.TRIALMODE }, MultipleLimitationCombination_Flag.Or, GetLimitation_Flag.GMD_PERSISTENCIES_OR_MD_FIELD);
                                break;
                            case DLNAVideoTranscodeStreamType.DLNA_2048_VIDEO:
                            case DLNAVideoTranscodeStreamType.DLNA_8192_VIDEO:
                            default:
                                this.isLimited = !LicenseHelper.GetMultipleLimitations(new[] { LicenseLimitationId.LOWDLNA, LicenseLimitationId.TRIALMODE }, MultipleLimitationCombination_Flag.Or, GetLimitation_Flag.GMD_PERSISTENCIES_OR_MD_FIELD);
                                break;
                        }
                    });
                }
            }
            catch (TimeoutException ex)
            {
                Trace.TraceWarning("Timeout in AdvertisingSessionWrapper: {0}", ex.ToString());
            }
            // A limited license ends the call here.
            if (this.isLimited)
            {
                return false;
            }
            if (slideShow != null)
            {
                // In HLS mode the slideshow stream is cut into segments ahead of time, under the
                // streaming lock.
                if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, true))
                {
                    lock (DLNAStreamHelper.StreamingLock)
                    {
                        DLNAStreamHelper.StopHLSTranscode();
                        // A fresh GUID names the temp folder, because a slideshow has no file
                        // name. The folder reset uses the current playlist item's DIDL duration.
                        if (DLNAStreamHelper.ResetStreamingTempFolder(System.Guid.NewGuid().ToString(), m_playlistManager.CurrentItemDidlDuration))
                        {
                            Duration = TimeSpan.FromTicks(fileDuration);
                            int contentType = -1;
                            // FromTicks turns the stored tick count into Duration, so 600000000
                            // ticks give 60 seconds. The stream is opened at offset 0.
                            DLNAStreamHelper.StartCreateSegment(slideShow.OpenResourceAsStream(0, null, out contentType), Duration);
                        }
                    }
                }
                // The data provider serves the slideshow under a temporary URI. A null or empty
                // URI ends the call.
                var uri = m_dataProvider.AddTemporaryItem(slideShow);
                if ((null == uri) || string.IsNullOrEmpty(uri.AbsoluteUri))
                {
                    return false;
                }
                // The file playlist is cleared and the virtual URI replaces the device playlist,
                // with errors reported.
                m_playlistManager.Clear();
                SetVirtualUri(uri, true, true, true);
            }
            ActionEnded(action);
            return true;
        }
        #endregion

        /// <summary>
        /// True when the local flags match the target. Any other target state gives false.
        /// </summary>
        private bool IsCurrentStateLike(MediaPlayerState state)
        {
            switch (state)
            {
                case MediaPlayerState.Play:
                    return IsPlaying;
                case MediaPlayerState.Stop:
                    return IsStopped;
                case MediaPlayerState.Pause:
                    return IsPaused;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a failed Play, Stop or Pause did reach its target anyway. If the action
        /// took 10 seconds or less, it polls the state every 500 ms for up to about 4 seconds. For
        /// example, a Pause that threw but whose next poll shows PAUSED_PLAYBACK gives true. Other
        /// targets, or a slower action, give false.
        /// </summary>
        private bool IsOkNow(IDLNAControllerAction action)
        {
            var isMakeSense = false;

            //Must not make sense if the action takes too long time to be started
            if (action.TimeNeeded <= TimeSpan.FromSeconds(10))
            {
                // Only these three targets can be checked against the Is flags.
                switch (action.TargetState)
                {
                    case MediaPlayerState.Play:
                    case MediaPlayerState.Stop:
                    case MediaPlayerState.Pause:
                        // The stopwatch limits the checks to roughly 4 seconds plus one last poll.
                        Stopwatch watch = Stopwatch.StartNew();
                        do
                        {
                            // Passing true keeps these polls from calling HandleError again.
                            UpdateCurrentPlaybackStateByPolling(true);
                            isMakeSense = IsCurrentStateLike(action.TargetState);
                            if (!isMakeSense)
                            { Thread.Sleep(500); }
                        } while (!isMakeSense && watch.Elapsed < TimeSpan.FromSeconds(4));
                        break;
                    default:
                        isMakeSense = false;
                        break;
                }
            }
            return isMakeSense;
        }

        /// <summary>
        /// Records the exception on the action and traces it. If the error is a disconnect, or the
        /// target state was not reached, it raises ErrorHappened on the pool and clears the
        /// playlist. Errors whose target was reached after all are only recorded.
        /// </summary>
        private void HandleError(IDLNAControllerAction action, System.Exception exception)
        {
            action.Exception = exception;
            System.Diagnostics.Trace.TraceInformation("HandleError action = {0} exception = {1}\r\n", action.ToString(), exception.ToString());
            // A COM error with this code gets an extra failing trace that names it.
            if (exception is COMException)
            {
                COMException ce = exception as COMException;
                if (ce.ErrorCode == -2147221044)
                {
                    System.Diagnostics.Trace.Fail("Error NMUPNP_E_GENERAL_PARENT_NULL. MediaServer is probably in invalid state. Should try to restart MediaServer.");
                }
            }

            // For a disconnect, short-circuit evaluation skips IsOkNow and its wait of up to 4
            // seconds.
            if (this.IsErrorDisconnected(exception) || !IsOkNow(action))
            {
                // The args carry a copy of the file URIs, taken before the playlist is cleared
                // below.
                var args = new DLNAPlayToErrorEventArgs(action, exception, m_playlistManager.CopyFileUris());
                WL(args.ToString());
                EventHandler<DLNAPlayToErrorEventArgs> invocationList = null;
                lock (m_lockEvents)
                {
                    invocationList = (m_errorHappened != null) ? (EventHandler<DLNAPlayToErrorEventArgs>)m_errorHappened.Clone() : null;
                }
                if (invocationList != null)
                {
                    SimpleTaskThreadPool.QueueUserWorkItem(() => invocationList(this, args));
                }
                // After a reported error the playlist is emptied.
                m_playlistManager.Clear();
            }
        }

        /// <summary>
        /// True only for a COM exception whose code, cast to unsigned, is in disconnectErrors. The
        /// cast lets negative HRESULT integers match the unsigned list; any other exception gives
        /// false.
        /// </summary>
        private bool IsErrorDisconnected(System.Exception ex)
        {
            COMException coex = ex as COMException;
            bool result = false;
            if (coex != null)
            {
                // The cast to uint only reinterprets the bits and does not check for overflow in
                // this context, so negative codes compare correctly.
                if (disconnectErrors.Contains((uint)coex.ErrorCode))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Records each error raised by this controller. Null args are ignored.
        /// </summary>
        private void self_ErrorHappened(object sender, DLNAPlayToErrorEventArgs args)
        {
            if (args != null)
            {
                errors.Enqueue(args);
                // Keeps at most 100 entries by dropping the oldest.
                while (errors.Count > 100)
                {
                    errors.Dequeue();
                }
            }
        }

        /// <summary>
        /// Runs an external command between StartAction and ActionEnded, so a command of type Play
        /// arms the timers. The command must also be an IDLNAControllerAction, or an
        /// ArgumentException is thrown.
        /// </summary>
        public void Execute(IControllerCommand<IPlayToDeviceController> command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            // The command's action type drives the timer switching in StartAction.
            IDLNAControllerAction action = command as IDLNAControllerAction;
            if (action == null)
                throw new ArgumentException("command is not an IDLNAControllerAction.");

            // The command runs synchronously on the caller's thread.
            StartAction(action);
            command.Execute(this);
            ActionEnded(action);
        }

        /// <summary>
        /// true arms both timers for an immediate tick, then every 3 seconds (state) and every 2
        /// seconds (position). false disarms both with an infinite due time and period.
        /// </summary>
        private void SetNextUpdateTimer(bool isCalledFromStartAction)
        {
            // A due time of zero makes the first tick right after arming.
            TimeSpan dueStateEvents = TimeSpan.FromMilliseconds(0);
            TimeSpan dueStateEventsPeriodPlaying = m_timerPeekStateEventsPeriodPlaying;
            TimeSpan dueStateEventsPeriodStopped = TimeSpan.FromMilliseconds(Timeout.Infinite);

            TimeSpan duePositionEvents = TimeSpan.FromMilliseconds(0);
            TimeSpan duePositionEventsPeriodPlaying = m_timerPeekPositionEventsPeriodPlaying;
            TimeSpan duePositionEventsPeriodStopped = TimeSpan.FromMilliseconds(Timeout.Infinite);

            // The lock and null checks skip timers that Dispose has already released.
            lock (m_lockTimer)
            {
                if (m_timerPeekStateEvents != null) 
                {
                    // Change replaces both the due time and the period at once.
                    if (isCalledFromStartAction)
                        m_timerPeekStateEvents.Change(dueStateEvents, dueStateEventsPeriodPlaying);
                    else
                        m_timerPeekStateEvents.Change(dueStateEventsPeriodStopped, dueStateEventsPeriodStopped);
                }

                if (m_timerPeekPositionEvents != null)
                {
                    if (isCalledFromStartAction)
                        m_timerPeekPositionEvents.Change(duePositionEvents, duePositionEventsPeriodPlaying);
                    else
                        m_timerPeekPositionEvents.Change(duePositionEventsPeriodStopped, duePositionEventsPeriodStopped);
                }
            }
        }


        /// <summary>
        /// Starts or resumes playback. It resets the license and stop markers and sets the
        /// auto-detect count to 1 unless a retry is in progress. A paused device with no new
        /// playlist is simply resumed. Otherwise item 0 of the list is played, or, if the list is
        /// empty, whatever the device holds, which is then treated as a slideshow. Volume is read
        /// on the pool and the cached file size is cleared.
        /// </summary>
        public void Play()
        {
            System.Diagnostics.Trace.TraceInformation("Play Time = {0}", DateTime.Now.ToString(CultureInfo.InvariantCulture));
			DLNAStreamHelper.IsPlaybackStopped = false;
			DLNAStreamHelper.IsUPnPShutdown = false;
            isLimited = false;
            IsLicenseChecked = false;
			// During an auto-detect retry the count is kept, so the retry limit still applies.
			if (!DLNAStreamHelper.IsAutoDetectPlayingAgain)
			{
				DLNAStreamHelper.AutoDetectPlayingTimes = 1;
			}
            // Resuming skips item preparation and keeps the device's current item.
            if (this.IsPaused && !startNewPlaylist)
            {
                PlayItem();
            }
            else
            {
                startNewPlaylist = false;
                // A non-empty list always restarts from its first item.
                if (m_playlistManager != null && m_playlistManager.Any())
                {
                    this.PlayPlaylistItem(0);
                }
                else
                {
                    // With no list, the device plays its own playlist, such as the one from
                    // SetTimeline.
                    this.PlayItem();
                    // Set after the Play call, so the next capability update hides Next and
                    // Previous.
                    this.isSlideshow = true;
                }
                // The volume is read in the background so Play does not wait on RenderingControl.
                SimpleTaskThreadPool.QueueUserWorkItem(() =>
                {
                    UpdateVolumeByPolling();
                });
                // The next byte seek reloads the file size for the new item.
                fileSize = 0;
            }
        }

        /// <summary>
        /// Sends Play at the supported speed closest to 1.0. It waits first, because some devices
        /// allow Play only a while after an item is set.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void PlayItem()
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.Play, MediaPlayerState.Play));
            try
            {
                WLShort("Play 1.0 ");
                // Clears the local pause marker, so polled positions are accepted again.
                this.isPauseCalled = false;

                // Some devices take a while before the play action becomes available.
                string speed = GetSpeedString(1.0);
                // CanPlay is updated on other threads by events and polling. The wait ends as soon
                // as it turns true, and when it never does, Play is sent anyway at the timeout.
                var watch = Stopwatch.StartNew();
                // Devices with the slow play speed capability get 60 seconds; all others get 3.
                int timeOut = this.HasClientDeviceCapability(ClientDeviceCapability.HasSlowPlaySpeedSupport) ? 60 : 3;
                while (!this.CanPlay && (watch.Elapsed < TimeSpan.FromSeconds(timeOut)))
                    System.Threading.Thread.Sleep(100);
                // The action type Play armed the timers in StartAction, so polling runs during and
                // after this call.
                m_avTransport.Play(speed);

            }
            catch (Exception ex)
            {
                // An error while the device already reports playing is ignored, unless it is a
                // disconnect.
                if (!this.IsPlaying || IsErrorDisconnected(ex))
				{
                    HandleError(action, ex);
                }
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Sends Stop, stops any HLS transcode, raises the static playbackStopped event
        /// synchronously, and clears IsPlaying and IsPaused locally. An error is reported only
        /// while playing, or when it is a disconnect.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Stop()
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.Stop, MediaPlayerState.Stop));
            try
            {
                WLShort("Stop 1.0 ");
                m_avTransport.Stop();
            }
            catch (Exception ex)
            {
                // Stopping a device that is not playing may fail harmlessly, so such errors are
                // only recorded.
                if (this.IsPlaying || IsErrorDisconnected(ex))
				{
                    HandleError(action, ex);
                }
            }
            ActionEnded(action);
			// Stopping the transcode happens under the streaming lock, like every other HLS start
			// and stop.
			if (DLNAStreamHelper.IsHLS(CommonSettings.Instance.DLNACurrentDeviceType, false, false, true, true))
			{
				lock (DLNAStreamHelper.StreamingLock)
				{
					DLNAStreamHelper.IsPlaybackStopped = true;
					DLNAStreamHelper.StopHLSTranscode();
					Trace.TraceInformation("Stop HLS transcode");
				}
			}
            // Static event, so handlers of every controller run here, on the caller's thread.
            if (playbackStopped != null)
            {
                playbackStopped(this, new EventArgs());
            }
            // Set locally because polling was just disarmed by the Stop action. IsStopped is not
            // changed here.
            IsPlaying = false;
            IsPaused = false;
            IsLicenseChecked = false;
        }

        /// <summary>
        /// Stops the device for good and disarms polling. It does nothing once the queue is exited
        /// or dead, and Stop errors are ignored.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Exit()
        {
            // Calling it twice has no further effect.
            if (m_actionQueue.IsExited || m_actionQueue.IsDead) 
                return;
            // The Exit action type disarms both timers.
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.Exit));
            try
            {
                WLShort("Exit 1.0 ");
                m_avTransport.Stop();
            }
            catch (Exception)
            {
            }
            ActionEnded(action);
        }


        /// <summary>
        /// Sends Pause only when CanPause is true. Otherwise the action is recorded and nothing is
        /// sent.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Pause()
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.Pause, MediaPlayerState.Pause));
            try
            {
                WL("Pause 1.0 ");
                // The local pause marker is set before the call, so a position of zero polled
                // meanwhile is ignored.
                if (this.CanPause)
                {
                    // The IsPaused state seems to be reported late by some devices, so we record it earlier locally here
                    this.isPauseCalled = true;
                    m_avTransport.Pause();
                }
            }
            catch (Exception ex)
            {
                // A failed Pause clears the marker and goes to HandleError, whose IsOkNow check
                // may still find the device paused.
                this.isPauseCalled = false;
                HandleError(action, ex);
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Returns the last debug line, or the display name before any line has been written.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(lastDebugString) ? this.DisplayName : lastDebugString;
        }

        /// <summary>
        /// Sends Play with the supported speed string closest to the request. For example, with
        /// {"1","2","1/2"}, a request of 1.8 sends "2" and a request of 0.6 sends "1/2". Errors go
        /// to HandleError.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetSpeed(double speed)
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.SetSpeed));
            try
            {
				WL("SetSpeed 1.0 " + DebugHelper.DebugString(speed));
                // Speed is changed by sending Play again with the new speed string.
                m_avTransport.Play(GetSpeedString(speed));
            }
            catch (Exception ex)
            {
                HandleError(action, ex);
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Picks the device speed string closest to the given speed. On a tie the first in the
        /// device's order wins, since OrderBy is stable. With no strings it returns "1".
        /// </summary>
        private string GetSpeedString(double speed)
		{
			// Each candidate is converted with ConvertSpeedStringToDouble, so "1/2" counts as 0.5.
			string speedString = m_supportedSpeedStrings.OrderBy(s => Math.Abs(ConvertSpeedStringToDouble(s) - speed)).FirstOrDefault();
			if (!string.IsNullOrEmpty(speedString))
				return speedString;
			// A device that lists no speeds gets normal speed.
			return "1";
		}

        /// <summary>
        /// Seeks only when CanSeek is true, and resumes a paused device first, ignoring errors from
        /// that. Time seeks send the target in format 0, preferring REL_TIME. Byte seeks scale the
        /// target by file size over duration, preferring X_DLNA_REL_BYTE. When the duration or size
        /// is unknown, no seek is sent and nothing is reported.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Seek(TimeSpan newPosition)
		{
            // Without CanSeek the call does nothing and no action is recorded.
            if (this.CanSeek)
            {
                // The paused device is told to play at normal speed before the seek.
                if (this.IsPaused)
                {
                    string speed = GetSpeedString(1.0);
                    try
                    {
                        m_avTransport.Play(speed);
                    }
                    catch (Exception)
                    {
                    }
                }

				var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.Seek));
				WL("Seek 1.0 " + DebugHelper.DebugString(newPosition));
				try
				{
					// isSupportTimeSeek comes from X_DLNA_SeekTime in the allowed actions.
					if (isSupportTimeSeek)
					{
						Trace.TraceInformation("DLNA Seek by time.");
						// With neither time unit listed, nothing is sent.
						if (m_supportedUnitStrings.Contains(ActionStringSeekUnitValueRelativeTime))
						{
							m_avTransport.Seek(ActionStringSeekUnitValueRelativeTime, newPosition.ToString(UPnPMediaTimeFormatString[0], CultureInfo.InvariantCulture));
						}
						else if (m_supportedUnitStrings.Contains(ActionStringSeekUnitValueAbsoluteTime))
						{
							m_avTransport.Seek(ActionStringSeekUnitValueAbsoluteTime, newPosition.ToString(UPnPMediaTimeFormatString[0], CultureInfo.InvariantCulture));
						}
					}
					else
					{
						Trace.TraceInformation("DLNA Seek by byte.");
						// For mkv get original file size
						if (fileSize <= 0 && m_playlistManager != null && m_playlistManager.CurrentItem != null && m_playlistManager.CurrentItem.FileUri != null)
						{
							// The size is fetched only while fileSize is 0 or less, so once per
							// playback start.
							var fileUri = m_playlistManager.CurrentItem.FileUri;
							if (fileUri != null)
							{
								DateTime lastUpdate = System.IO.File.GetLastWriteTimeUtc(fileUri.LocalPath);
								var fileProperties = new IPropertyKey[] { 
								PropertyKeyFactory.Create(PredefinedPropertyKey.File_Size)
							};
								try
								{
									IObjectMetadata file = Ellemex.MediaLibrary.SmmComponents.GlobalMetadataProvider.GetMetadata(
										new MediaPath(fileUri, false),
											   fileProperties,
											   lastUpdate,
											   GmdsUpdate.GMDSU_UPDATE_IF_NEEDED);
									if (file != null)
									{
										object o = file.GeneralMetadata.TryGetObject(PropertyKeyFactory.Create(PredefinedPropertyKey.File_Size));
										if (o != null)
										{
											// The cast throws if the size is not a boxed long, and
											// the catch leaves fileSize at 0.
											fileSize = (long)o;
										}

									}
								}
								catch (Exception ex)
								{

								}
							}
						}
						// Byte offset = target / duration × size. With a duration of 1:00:00, a
						// size of 1,200,000,000 bytes and a target of 0:15:00, the offset is
						// 300,000,000.
						if (m_supportedUnitStrings.Contains(ActionStringSeekUnitValueRelativeByte))
						{
							if (this.Duration.Ticks > 0 && fileSize > 0)
							{
								// The offset is computed in double and truncated to long. It is
								// sent as invariant text.
								long seekPos = (long)((double)newPosition.Ticks / (double)this.Duration.Ticks * fileSize);
								m_avTransport.Seek(ActionStringSeekUnitValueRelativeByte, seekPos.ToString(CultureInfo.InvariantCulture));
							}
						}
						else if (m_supportedUnitStrings.Contains(ActionStringSeekUnitValueAbsoluteByte))
						{
							if (this.Duration.Ticks > 0 && fileSize > 0)
							{
								long seekPos = (long)((double)newPosition.Ticks / (double)this.Duration.Ticks * fileSize);
								m_avTransport.Seek(ActionStringSeekUnitValueAbsoluteByte, seekPos.ToString(CultureInfo.InvariantCulture));
							}
						}
					}
				}
				catch (Exception ex)
				{
					HandleError(action, ex);
				}
				ActionEnded(action);
            }
        }

        /// <summary>
        /// Set from RenderingControl's Volume variable in InitializeSupportedFeatures, and false
        /// without that service.
        /// </summary>
        public bool HasVolume { get; private set; }

        public bool CanSetVolume { get; private set; }

        /// <summary>
        /// The volume normalised to the device range, 0 at the minimum and 1 at the maximum, as
        /// read by UpdateVolumeByPolling.
        /// </summary>
        public double Volume { get; private set; }

        /// <summary>
        /// Maps 0..1 onto the device range and sets the Master volume. With a range of 10..110,
        /// 0.25 sends 35; 0.333 on 0..100 sends 33, since the fraction is truncated. Errors are
        /// only traced, and nothing happens without RenderingControl.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetVolume(double dblVolume)
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.SetVolume));
            try
            {
                if (m_renderingControl != null)
                {
                    // Volume is not updated locally. It changes only when UpdateVolumeByPolling
                    // reads it.
                    m_renderingControl.set_Volume("Master", m_minVolume + (uint)(dblVolume * (m_maxVolume - m_minVolume)));
                }
            }
            catch (Exception ex)
            {
                // Volume errors never reach HandleError or ErrorHappened.
                System.Diagnostics.Trace.TraceError(ex.Message);
            }

            ActionEnded(action);
        }

        // Only soft mute support needed
        public bool CanMute { get; private set; }

        /// <summary>
        /// Set from RenderingControl's Mute variable in InitializeSupportedFeatures.
        /// </summary>
        public bool HasIsMuted { get; private set; }

        public bool IsMuted { get; private set; }

        /// <summary>
        /// Sets Master mute on RenderingControl. Errors are only traced, and IsMuted changes only
        /// when volume is polled.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetMute(bool mute)
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.SetMute));
            try
            {
                if (m_renderingControl != null)
                {
                    // Mute applies to the Master channel only.
                    m_renderingControl.set_Mute("Master", mute);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.Message);
            }
            ActionEnded(action);

        }

        /// <summary>
        /// Asks the device for the previous track. Errors are only traced and never reported.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Previous()
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.Previous));
            try
            {
                m_avTransport.Previous();
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.Message);
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Asks the device for the next track. Errors are only traced and never reported.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Next()
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.Next));
            try
            {
                m_avTransport.Next();
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.Message);
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Passes the play mode string to the device unchanged. Errors are only traced.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void SetPlayMode(string playMode)
        {
            var action = StartAction(new DLNAControllerAction(DLNAControllerActionType.SetPlayMode));
            try
            {
                // set shuffle and repeat
                m_avTransport.SetPlayMode(playMode);
            }
            catch (Exception ex)
            {
                Trace.TraceInformation(ex.Message);
            }
            ActionEnded(action);
        }

        /// <summary>
        /// Empty marker classes used as subscription contexts. ProcessStateEvents tests an event's
        /// context type to pick the AVTransport or RenderingControl parser.
        /// </summary>
        private class AVTransportEventContext : INMCFEventContext
        {
        }

        private class RenderingControlEventContext : INMCFEventContext
        {
        }
    }
}
