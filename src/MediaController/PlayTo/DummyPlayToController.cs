using Ellemex.MediaLibrary;
using Elnolin.Plugins.DLNA;
using Olymp.Sdk.Helper;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace MediaController.PlayTo
{
  /// <summary>
  /// Every Can and Has flag is false, and the command methods are virtual no-ops that a subclass
  /// can override.
  /// </summary>
  public class DeadDummyPlayToController : DispatcherObject, IPlayToDeviceController, IPlayToDeviceState, IPlayToClientDeviceCapabilities
  {
    #region INotifyPropertyChanged Members

    /// <summary>
    /// The empty accessors drop every handler, so nothing subscribed here is ever called;
    /// DummyPlayToController overrides three of these four events with real storage, leaving
    /// CurrentUriChanged as is.
    /// </summary>
    public virtual event EventHandler<DLNAPlaybackStateEventArgs> PlaybackStateChanged {add{} remove{}}

    public virtual event EventHandler<DLNACurrentUriChangedEventArgs> CurrentUriChanged {add{} remove{}}

    public virtual event EventHandler<DLNAPlayToErrorEventArgs> ErrorHappened {add{} remove{}}

    public virtual event EventHandler<EventArgs> AutoDetectPlayedAgain {add{} remove{}}

    #endregion

    #region IDLNAPlayerState Members

    public bool CanPlay
    {
      get { return false; }
    }

    public bool CanPause
    {
      get { return false; }
    }

    public bool CanNext
    {
      get { return false; }
    }

    public bool CanPrevious
    {
      get { return false; }
    }

    public bool CanStop
    {
      get { return false; }
    }

    public bool CanSeek
    {
      get { return false; }
    }

    public bool CanSetSpeed
    {
      get { return false; }
    }

    public System.Collections.Generic.IEnumerable<double> SupportedSpeeds
    {
      get { return new System.Collections.Generic.List<double>(); }
    }

    public bool HasClientDeviceCapability(ClientDeviceCapability capability)
    {
        return false;
    }

    public bool CanSetVolume
    {
      get { return false; }
    }

    public bool CanMute
    {
      get { return false; }
    }

    public bool HasIsPlaying
    {
      get { return false; }
    }

    public bool HasIsPaused
    {
      get { return false; }
    }

    public bool HasIsStopped
    {
      get { return false; }
    }

    public bool HasCurrentSpeed
    {
      get { return false; }
    }

    public bool HasCurrentPosition
    {
      get { return false; }
    }

    public bool HasDuration
    {
      get { return false; }
    }

    public bool HasVolume
    {
      get { return false; }
    }

    public bool HasIsMuted
    {
      get { return false; }
    }

    /// <summary>
    /// These flags read the protected state field directly; it starts at Stopped, the enum's zero
    /// value, so a new controller reports stopped.
    /// </summary>
    public bool IsPlaying
    {
      get { return state == PlayerState.Playing; }
    }

    public bool IsPaused
    {
      get { return state == PlayerState.Paused; }
    }

    public bool IsStopped
    {
      get { return state == PlayerState.Stopped; }
    }

    public double CurrentSpeed
    {
      get { return 1.0; }
    }

    public TimeSpan CurrentPosition
    {
      get { return TimeSpan.Zero; }
    }

    public TimeSpan Duration
    {
      // Fixed at 141 seconds whatever file is set, while CurrentPosition stays at zero.
      get { return TimeSpan.FromSeconds(141.0); }
    }

    public double Volume
    {
      get { return 0; }
    }

    public bool IsMuted
    {
      get { return false; }
    }

    #endregion

    #region Members

    /// <summary>
    /// Both fields are protected so the subclass can drive them; file is set only by SetFileUri and
    /// read only to label the simulated playback.
    /// </summary>
    protected PlayerState state;
    protected Uri file;

    public bool SetPlaylist(System.Collections.Generic.IEnumerable<Uri> localFileUris, int numberOfAttempts)
    {
      return true;
    }

    /// <summary>
    /// Stores the URI for Play's window text and always reports success, whatever the attempt
    /// count.
    /// </summary>
    public bool SetFileUri(Uri localFileUri, int numberOfAttempts)
    {
      file = localFileUri;
        return true;
    }

    public virtual bool SetTimeline(object timeline, string name)
    {
        return false;
    }

    public void CreatePlaylistFile(System.Collections.Generic.IEnumerable<IUIMediaItem> mediaItems, int currentIndex)
    {        
    }

    public virtual void PlayPlaylistItem(int index)
    {
    }

    public virtual void Play()
    {
    }

    public virtual void Stop()
    {        
    }

    public virtual void Exit()
    {
    }

    public virtual void Pause()
    {
    }

    public virtual void Seek(TimeSpan newPosition)
    {        
    }

    public virtual void SetSpeed(double speed)
    {
    }

    public virtual void SetMute(bool mute)
    {        
    }

    public virtual void SetVolume(double volume)
    {        
    }

    public virtual void Next()
    {
    }

    public virtual void Previous()
    {        
    }

    public virtual void SetPlayMode(string playMode)
    {        
    }

    public virtual void Execute(IControllerCommand<IPlayToDeviceController> command)
    {            
    }

    #endregion

    #region IControllerState Members

    public string DisplayName
    {
        // Uses the runtime type, so an instance of the subclass shows DummyPlayToController.
        get { return this.GetType().Name; }
    }

    public string DeviceId
    {
        get { return "Du.mm.y.Device"; }
    }

    #endregion

    #region IDLNAController Members

    /// <summary>
    /// Plain auto-properties; nothing in these classes reads them.
    /// </summary>
    public bool IsTerminate { get; set; }

    public bool IsLimited { get; set; }

    public bool IsLicenseChecking { get; set; }

    #endregion

    #region PlayerState enum
    /// <summary>
    /// Stopped is value zero, which makes it the default of the state field.
    /// </summary>
    protected enum PlayerState
    {
      Stopped,
      Playing,
      Paused
    }

    #endregion
  }

  /// <summary>
  /// The timer's Elapsed runs on a thread-pool thread, so window updates and Stop are marshalled to
  /// the Dispatcher of the thread that created this object. WPF lets only the creating thread touch
  /// a window, so Play must run on that same thread.
  /// </summary>
  public sealed class DummyPlayToController : DeadDummyPlayToController, IDisposable
  {
    #region INotifyPropertyChanged Members
    /// <summary>
    /// Guards the three backing delegates below; add, remove and the Notify methods all take this
    /// lock, so a subscription can't race a raise.
    /// </summary>
    private object eventLock = new object();
    private event EventHandler<DLNAPlaybackStateEventArgs> playbackStateChanged;

    /// <summary>
    /// Stores handlers in playbackStateChanged instead of discarding them as the base does, which
    /// is what lets NotifyPlaybackStateChanged reach subscribers.
    /// </summary>
    public override event EventHandler<DLNAPlaybackStateEventArgs> PlaybackStateChanged
    {
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Event code")]
      add
      {
        lock (eventLock)
        {
          playbackStateChanged += value;
        }
      }

      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Event code")]
      remove
      {
        lock (eventLock)
        {
          playbackStateChanged -= value;
        }
      }
    }

    private event EventHandler<DLNAPlayToErrorEventArgs> errorHappened;

    public override event EventHandler<DLNAPlayToErrorEventArgs> ErrorHappened
    {
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Event code")]
      add
      {
        lock (eventLock)
        {
          errorHappened += value;
        }
      }

      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Event code")]
      remove
      {
        lock (eventLock)
        {
          errorHappened -= value;
        }
      }
    }

    private event EventHandler<EventArgs> autoDetectPlayedAgain;

    public override event EventHandler<EventArgs> AutoDetectPlayedAgain
    {
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Event code")]
        add
        {
            lock (eventLock)
            {
                autoDetectPlayedAgain += value;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Event code")]
        remove
        {
            lock (eventLock)
            {
                autoDetectPlayedAgain -= value;
            }
        }
    }
    #endregion

    /// <summary>
    /// Number of one-second ticks before the simulated playback stops itself; the window text also
    /// shows it.
    /// </summary>
    private readonly int runningTime = 10; //s
    /// <summary>
    /// The setter raises PlaybackStateChanged only when the value changes, and does so while
    /// holding stateLock, so handlers run under that lock and setting Playing twice raises the
    /// event once.
    /// </summary>
    private PlayerState State
    {
      get
      {
        lock (stateLock)
        {
          return state; 
        }
      }
      set
      {
        lock (stateLock) 
        {
          if (state != value)
          {
            state = value;
            NotifyPlaybackStateChanged();
          }
        }
      }
    }

    private object stateLock = new object();

    [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", Justification = "Mock-up code only")]
    public override void Play()
    {
      // Each Play creates a fresh timer and window; the old timer is disposed and the old window
      // closed first, so only the latest timer ticks and Dispose reaches it.
      if (timer != null)
      {
        timer.Dispose();
      }
      if (window != null)
      {
        window.Close();
      }
      // A one-second interval with AutoReset keeps it ticking until Stop disables it or a later
      // Play disposes it.
      timer = new Timer();
      timer.Interval = 1000.0;
      timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
      timer.AutoReset = true;
      // Reset so the window starts at 0s and the countdown to runningTime starts over.
      ticker = 0;

      TextBlock textBlock = new TextBlock();
      textBlock.Text = "Simulating " + runningTime + "s playback of: " + file + " (" + ticker + "s)";
      
      window = new Window();
      window.Title = "DLNAFakeDeviceController";
      window.Width = 640;
      window.Height = 120;
      window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
      window.Content = textBlock;

      window.Show();

      // Set before the timer is enabled, so subscribers see Playing before the first tick.
      this.State = PlayerState.Playing;
      timer.Enabled = true;
    }

    /// <summary>
    /// Disables rather than disposes the timer, so the next Play still disposes it first; window is
    /// nulled so later tick callbacks skip the text update.
    /// </summary>
    public override void Stop()
    {
        if (timer != null)
        {
            timer.Enabled = false;
        }
        if (window != null)
        {
            window.Close();
        }
      window = null;            
      this.State = PlayerState.Stopped;
    }

    private Window window;

    #region IDisposable Members

      /// <summary>
      /// Releases only the timer; a window left open by Play is not closed here.
      /// </summary>
      public void Dispose()
    {
      if (timer != null)
      {
        timer.Dispose();
      }
    }
    #endregion

    private Timer timer;
    /// <summary>
    /// Counts elapsed seconds since the last Play; it is written on the timer thread and read
    /// inside the dispatcher callback.
    /// </summary>
    private int ticker;
    [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", Justification = "Mock-up code only")]
    private void timer_Elapsed(object sender, EventArgs e)
    {
      // After Play, ticks bring ticker to 1 through 9, and each one updates the window to show
      // that many seconds; the tenth tick reaches runningTime and stops instead.
      ticker++;

      if (ticker >= runningTime)
      {
        // Dispatcher.Invoke blocks the timer thread until Stop has run on the owning thread, where
        // it closes the window and sets State.
        Dispatcher.Invoke(new Action(()=>Stop()));
        return;
      }

      this.Dispatcher.Invoke(new Action(() =>
      {
          // Checked inside the dispatcher callback because Stop may already have cleared the
          // window by the time the callback runs.
          if (window != null)
          {
              (window.Content as TextBlock).Text = "Simulating " + runningTime + "s playback of: " + file + " (" + ticker + "s)";
          }
      }));
    }

      /// <summary>
      /// Copies the delegate under eventLock and invokes the copy outside it, so a concurrent
      /// remove can't null it between the check and the call, and handlers run without eventLock
      /// held.
      /// </summary>
      private void NotifyPlaybackStateChanged()
    {
        EventHandler<DLNAPlaybackStateEventArgs> handler = null;

        lock (eventLock)
        {
            handler = playbackStateChanged;
        }

        if (handler != null)
        {
            handler(this, new DLNAPlaybackStateEventArgs(this));
        }
    }

      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    private void NotifyErrorHappened()
    {
        // Same copy-then-invoke pattern as NotifyPlaybackStateChanged; the error arguments carry
        // two nulls.
        EventHandler<DLNAPlayToErrorEventArgs> handler = null;

        lock (eventLock)
        {
            handler = errorHappened;
        }

        if (handler != null)
        {
            handler(this, new DLNAPlayToErrorEventArgs(null, null));
        }
    }

      [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
      private void NotifyAutoDetectPlayedAgain()
      {
          // Same copy-then-invoke pattern, passing empty EventArgs.
          EventHandler<EventArgs> handler = null;

          lock (eventLock)
          {
              handler = autoDetectPlayedAgain;
          }

          if (handler != null)
          {
              handler(this, new EventArgs());
          }
      }
  }
}
