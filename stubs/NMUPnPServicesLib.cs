// Stand-in for the media server engine's UPnP services COM library (NMUPnPServicesLib): a DLNA
// renderer (media controller, AVTransport, RenderingControl, playlist editor) that keeps what the calls
// set as a device would (refusing media of a MIME type its sink protocolInfo does not list) and sends
// LastChange events, the LastChange parser, service configurations, and DIDL-Lite objects with their XML.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using NMCoFoundationLib;
using NMMediaServerLib;

namespace NMUPnPServicesLib
{
    public enum NMUPNP_AVTRANSPORT_STATE
    {
        NMUPNPAVTS_NO_MEDIA_PRESENT,
        NMUPNPAVTS_STOPPED,
        NMUPNPAVTS_PLAYING,
        NMUPNPAVTS_TRANSITIONING,
        NMUPNPAVTS_PAUSED_PLAYBACK,
        NMUPNPAVTS_PAUSED_RECORDING,
        NMUPNPAVTS_RECORDING,
        NMUPNPAVTS_UNKNOWN,
    }

    public enum NMUPNP_AVTRANSPORT_STATUS
    {
        NMUPNPAVTS_STATUS_OK,
        NMUPNPAVTS_STATUS_ERROR_OCCURRED,
        NMUPNPAVTS_STATUS_UNKNOWN,
    }

    public enum UPNP_LASTCHANGE_PARSER_TYPE
    {
        NMUPNP_AVTRANSPORT_LAST_CHANGE_PARSER,
        NMUPNP_RENDERINGCONTROL_LAST_CHANGE_PARSER,
    }

    public interface INMUPnPServiceProxyConfiguration
    {
        bool IsActionSupported(string action);
        INMCFConstStringList GetParameterValues(string action, string parameter);
        void GetParameterRange(string action, string parameter, out object minimum, out object maximum);
    }

    public interface INMUPnPAVTransport
    {
        INMCFEventSubscription SubscribeForEvents(INMCFEventQueue eventQueue, INMCFEventContext context);
        uint GetInstanceID();
        INMUPnPServiceProxyConfiguration GetServiceConfiguration();
        void Stop();
        void Play(string speed);
        void Pause();
        void Next();
        void Previous();
        void Seek(string unit, string target);
        void SetPlayMode(string playMode);
        string GetCurrentTransportActionsAsString();
        void GetPositionInfo(out uint track, out string trackDuration, out string trackMetaData, out string trackUri, out string relTime, out string absTime, out int relCount);
        void GetMediaInfo(out uint nrTracks, out string mediaDuration, out string currentUri, out string currentUriMetaData, out string nextUri, out string nextUriMetaData, out string playMedium, out string writeStatus);

        /// <summary>Returns the play speed.</summary>
        string GetTransportInfo(out NMUPNP_AVTRANSPORT_STATE state, out NMUPNP_AVTRANSPORT_STATUS status);

        void PatentActivation(object reserved);
    }

    public interface INMUPnPRenderingControl
    {
        INMCFEventSubscription SubscribeForEvents(INMCFEventQueue eventQueue, INMCFEventContext context);
        uint GetInstanceID();
        INMUPnPServiceProxyConfiguration GetServiceConfiguration();
        bool IsStateVariableReadable(string name);
        bool IsStateVariableWritable(string name);
        uint get_Volume(string channel);
        void set_Volume(string channel, uint volume);
        bool get_Mute(string channel);
        void set_Mute(string channel, bool mute);
    }

    public interface INMUPnPEventServiceStateChanged : INMCFEvent
    {
        INMCFStringVariantDictionary GetStateVariables();
    }

    public interface INMUPnPLastChangeParserFactory
    {
        INMUPnPLastChangeParser CreateParser(UPNP_LASTCHANGE_PARSER_TYPE type);
    }

    public interface INMUPnPLastChangeParser
    {
        void Parse(string lastChangeXml);
        INMCFConstStringList GetAllPropertyNames(uint instanceId);
        object GetValue(uint instanceId, string name);
        object GetValue2(uint instanceId, string name, string channel);
    }

    public interface INMUPnPMediaControlPlayListItem
    {
        string GetUri();
        string GetMetaData();
    }

    public interface INMUPnPMediaControlPlayListEnumerator
    {
        bool MoveNext();
        INMUPnPMediaControlPlayListItem GetCurrent();
    }

    public interface INMUPnPMediaControlPlayListEditor
    {
        void Clear();
        void Append(string uri, string metaData, object reserved);
        INMUPnPMediaControlPlayListEnumerator GetPlayList();
    }

    public interface INMUPnPDidlObjectResource
    {
        string GetResourceUri();
        int GetAttributeCount();
        void GetAttribute(int index, out string id, out string value);

        /// <summary>Ids are "res@name"; a missing attribute throws COMException.</summary>
        string GetAttributeById(string id);
    }

    public interface INMUPnPDidlObject
    {
        int GetPropertyCount();
        void GetProperty(int index, out string id, out string value);

        /// <summary>Ids are "prefix:name", or "@name" for the object's attributes; a missing one throws COMException.</summary>
        string GetPropertyById(string id);

        int GetResourceCount();
        INMUPnPDidlObjectResource GetResource(int index);
        void RemoveResource(INMUPnPDidlObjectResource resource);
        void AddResource(INMUPnPDidlObjectResource resource);
    }

    public interface INMUPnPDidlObjectEnumerator
    {
        bool MoveNext();
        INMUPnPDidlObject GetCurrent();
    }

    public interface INMUPnPDidlObjectList
    {
        void PushBack(INMUPnPDidlObject didlObject);
        INMUPnPDidlObjectEnumerator GetEnumerator();
    }

    public interface INMUPnPDidlObjectFactory
    {
        INMUPnPDidlObjectList CreateDidlObjectList();

        /// <summary>DIDL-Lite XML of the objects; the filter is "*" or a comma-separated list of property ids.</summary>
        string SerializeDidlObjectsToXml(INMUPnPDidlObjectEnumerator didlObjects, string filter);
    }

    /// <summary>A renderer: its services and the playlist that ApplyPlayList hands to its transport.</summary>
    public class NMUPnPMediaControllerClass : INMUPnPMediaController
    {
        public string SinkProtocolInfo { get; set; } =
            "http-get:*:video/mp4:*,http-get:*:video/mpeg:*,http-get:*:audio/mpeg:DLNA.ORG_PN=MP3,http-get:*:audio/L16:*,http-get:*:image/jpeg:*";

        public NMUPnPAVTransportClass AVTransport { get; } = new NMUPnPAVTransportClass();

        public NMUPnPRenderingControlClass RenderingControl { get; } = new NMUPnPRenderingControlClass();

        public NMUPnPMediaControlPlayListEditorClass PlayListEditor { get; } = new NMUPnPMediaControlPlayListEditorClass();

        public string GetSinkProtocolInfo()
        {
            return SinkProtocolInfo;
        }

        public INMUPnPAVTransport GetAVTransport()
        {
            return AVTransport;
        }

        public INMUPnPRenderingControl GetRenderingControl()
        {
            return RenderingControl;
        }

        public INMUPnPMediaControlPlayListEditor GetPlayListEditor()
        {
            return PlayListEditor;
        }

        /// <summary>
        /// 0x8: the second entry becomes the next track; otherwise the first entry the current one and the second the next.
        /// An entry whose MIME type the sink protocolInfo does not list is refused, as UPnP error 714 (Illegal MIME-type).
        /// </summary>
        public void ApplyPlayList(uint flags)
        {
            var items = PlayListEditor.Items;
            var first = items.ElementAtOrDefault(0);
            var second = items.ElementAtOrDefault(1);
            foreach (var item in new[] { first, second }.Where(i => i != null && !Accepts(i)))
            {
                throw new COMException("Illegal MIME-type: " + item.Uri, unchecked((int)0x800402CA));
            }
            if ((flags & 0x8) != 0)
            {
                AVTransport.SetNext(second ?? first);
            }
            else
            {
                AVTransport.SetCurrent(first, second);
            }
        }

        /// <summary>Whether a sink protocolInfo entry has the MIME type of the entry's first res (or "*"); an entry naming none is taken.</summary>
        private bool Accepts(NMUPnPMediaControlPlayListItemClass item)
        {
            string mimeType = MimeType(NMUPnPAVTransportClass.ResourceAttribute(item, "protocolInfo"));
            return mimeType == null || mimeType == "*" || (SinkProtocolInfo ?? string.Empty).Split(',')
                .Select(MimeType)
                .Any(sink => sink == "*" || string.Equals(sink, mimeType, StringComparison.OrdinalIgnoreCase));
        }

        private static string MimeType(string protocolInfo)
        {
            var fields = (protocolInfo ?? string.Empty).Split(':');
            return fields.Length >= 3 ? fields[2].Trim() : null;
        }
    }

    public class NMUPnPMediaControlPlayListItemClass : INMUPnPMediaControlPlayListItem
    {
        public NMUPnPMediaControlPlayListItemClass(string uri, string metaData)
        {
            Uri = uri;
            MetaData = metaData;
        }

        public string Uri { get; }

        public string MetaData { get; }

        public string GetUri()
        {
            return Uri;
        }

        public string GetMetaData()
        {
            return MetaData;
        }
    }

    public class NMUPnPMediaControlPlayListEditorClass : INMUPnPMediaControlPlayListEditor
    {
        private readonly List<NMUPnPMediaControlPlayListItemClass> items = new List<NMUPnPMediaControlPlayListItemClass>();

        internal List<NMUPnPMediaControlPlayListItemClass> Items
        {
            get { lock (items) { return new List<NMUPnPMediaControlPlayListItemClass>(items); } }
        }

        public void Clear()
        {
            lock (items)
            {
                items.Clear();
            }
        }

        public void Append(string uri, string metaData, object reserved)
        {
            lock (items)
            {
                items.Add(new NMUPnPMediaControlPlayListItemClass(uri, metaData));
            }
        }

        public INMUPnPMediaControlPlayListEnumerator GetPlayList()
        {
            return new PlayListEnumerator(Items);
        }

        private sealed class PlayListEnumerator : INMUPnPMediaControlPlayListEnumerator
        {
            private readonly IEnumerator<NMUPnPMediaControlPlayListItemClass> items;

            public PlayListEnumerator(List<NMUPnPMediaControlPlayListItemClass> items)
            {
                this.items = items.GetEnumerator();
            }

            public bool MoveNext()
            {
                return items.MoveNext();
            }

            public INMUPnPMediaControlPlayListItem GetCurrent()
            {
                return items.Current;
            }
        }
    }

    /// <summary>
    /// A renderer's AVTransport (instance 0). It keeps the state, the current and next URI with their
    /// metadata, the speed, the play mode and the position, which runs on while playing. At the end of a
    /// track whose DIDL-Lite (or the media, MediaDuration) gives a duration it moves to the next track, or stops. Each change is sent
    /// to the subscribers as LastChange.
    /// </summary>
    public class NMUPnPAVTransportClass : INMUPnPAVTransport
    {
        private const string EventNamespace = "urn:schemas-upnp-org:metadata-1-0/AVT/";

        private readonly object lockObject = new object();
        private readonly EventSubscribers subscribers = new EventSubscribers();
        private readonly Stopwatch clock = new Stopwatch();
        private NMUPNP_AVTRANSPORT_STATE state = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT;
        private string speed = "1";
        private string playMode = "NORMAL";
        private NMUPnPMediaControlPlayListItemClass current;
        private NMUPnPMediaControlPlayListItemClass next;
        private TimeSpan startPosition;

        public NMUPnPServiceProxyConfigurationClass Configuration { get; } = new NMUPnPServiceProxyConfigurationClass(
            "Play", "Stop", "Pause", "Next", "Previous", "Seek", "SetPlayMode", "SetAVTransportURI", "SetNextAVTransportURI",
            "GetMediaInfo", "GetTransportInfo", "GetPositionInfo", "GetCurrentTransportActions");

        public NMUPnPAVTransportClass()
        {
            Configuration.SetParameterValues("Play", "Speed", "1");
            Configuration.SetParameterValues("Seek", "Unit", "ABS_TIME", "REL_TIME");
        }

        public string PlayMode
        {
            get { lock (lockObject) { return playMode; } }
        }

        public INMCFEventSubscription SubscribeForEvents(INMCFEventQueue eventQueue, INMCFEventContext context)
        {
            return subscribers.Subscribe(eventQueue, context);
        }

        public uint GetInstanceID()
        {
            return 0;
        }

        public INMUPnPServiceProxyConfiguration GetServiceConfiguration()
        {
            return Configuration;
        }

        public void Stop()
        {
            Change(() =>
            {
                if (current != null)
                {
                    state = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED;
                    MoveTo(TimeSpan.Zero);
                }
            });
        }

        public void Play(string speed)
        {
            Change(() =>
            {
                if (current != null)
                {
                    var position = Position;
                    this.speed = speed;
                    state = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING;
                    MoveTo(position);
                }
            });
        }

        public void Pause()
        {
            Change(() =>
            {
                if (state == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING)
                {
                    var position = Position;
                    state = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PAUSED_PLAYBACK;
                    MoveTo(position);
                }
            });
        }

        public void Next()
        {
            Change(() =>
            {
                if (next != null)
                {
                    current = next;
                    next = null;
                    MoveTo(TimeSpan.Zero);
                }
            });
        }

        /// <summary>Only the current track is kept, so this goes back to its start.</summary>
        public void Previous()
        {
            Change(() => MoveTo(TimeSpan.Zero));
        }

        /// <summary>
        /// Time units move the position; the byte units have no position to move here. The time is read as
        /// H+:MM:SS with an optional fraction, which may be empty ("0:00:10.").
        /// </summary>
        public void Seek(string unit, string target)
        {
            Change(() =>
            {
                if ((unit == "ABS_TIME" || unit == "REL_TIME") && TimeSpan.TryParse((target ?? string.Empty).TrimEnd('.'), CultureInfo.InvariantCulture, out TimeSpan position))
                {
                    MoveTo(position);
                }
            });
        }

        public void SetPlayMode(string playMode)
        {
            lock (lockObject)
            {
                this.playMode = playMode;
            }
        }

        public string GetCurrentTransportActionsAsString()
        {
            lock (lockObject)
            {
                Update();
                return CurrentTransportActions();
            }
        }

        public void GetPositionInfo(out uint track, out string trackDuration, out string trackMetaData, out string trackUri, out string relTime, out string absTime, out int relCount)
        {
            lock (lockObject)
            {
                Update();
                // This stub keeps one track per media, so the track number is only 0 (no media) or
                // 1. The real proxy reports the renderer's own track number.
                track = current == null ? 0u : 1u;
                trackDuration = FormatTime(DurationOf(current) ?? TimeSpan.Zero);
                trackMetaData = current?.MetaData ?? string.Empty;
                trackUri = current?.Uri ?? string.Empty;
                relTime = FormatTime(Position);
                absTime = relTime;
                // A fixed value here. In the UPnP AVTransport service, 2147483647 means the
                // renderer does not implement the relative counter, whereas the real proxy passes
                // on the renderer's counter.
                relCount = int.MaxValue;
            }
        }

        public void GetMediaInfo(out uint nrTracks, out string mediaDuration, out string currentUri, out string currentUriMetaData, out string nextUri, out string nextUriMetaData, out string playMedium, out string writeStatus)
        {
            lock (lockObject)
            {
                Update();
                nrTracks = current == null ? 0u : 1u;
                mediaDuration = FormatTime(DurationOf(current) ?? TimeSpan.Zero);
                currentUri = current?.Uri ?? string.Empty;
                currentUriMetaData = current?.MetaData ?? string.Empty;
                nextUri = next?.Uri ?? string.Empty;
                nextUriMetaData = next?.MetaData ?? string.Empty;
                playMedium = current == null ? "NONE" : "NETWORK";
                writeStatus = "NOT_IMPLEMENTED";
            }
        }

        public string GetTransportInfo(out NMUPNP_AVTRANSPORT_STATE state, out NMUPNP_AVTRANSPORT_STATUS status)
        {
            lock (lockObject)
            {
                Update();
                state = this.state;
                // The status is always OK in this stub, whereas the real proxy passes on the
                // status the renderer reports, which can be ERROR_OCCURRED.
                status = NMUPNP_AVTRANSPORT_STATUS.NMUPNPAVTS_STATUS_OK;
                return speed;
            }
        }

        public void PatentActivation(object reserved)
        {
        }

        /// <summary>SetAVTransportURI and SetNextAVTransportURI in one: no current track means no media.</summary>
        internal void SetCurrent(NMUPnPMediaControlPlayListItemClass currentTrack, NMUPnPMediaControlPlayListItemClass nextTrack)
        {
            Change(() =>
            {
                current = currentTrack;
                next = nextTrack;
                if (current == null)
                {
                    state = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT;
                }
                else if (state == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT)
                {
                    state = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED;
                }
                MoveTo(TimeSpan.Zero);
            });
        }

        internal void SetNext(NMUPnPMediaControlPlayListItemClass nextTrack)
        {
            Change(() => next = nextTrack);
        }

        private TimeSpan Position
        {
            get
            {
                if (state != NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING)
                {
                    return startPosition;
                }
                return startPosition + TimeSpan.FromTicks((long)(clock.Elapsed.Ticks * SpeedFactor(speed)));
            }
        }

        private void MoveTo(TimeSpan position)
        {
            startPosition = position;
            clock.Restart();
        }

        /// <summary>Runs a change under the lock and sends LastChange to the subscribers.</summary>
        private void Change(Action change)
        {
            string lastChange;
            lock (lockObject)
            {
                Update();
                change();
                lastChange = LastChange();
            }
            PostLastChange(lastChange);
        }

        /// <summary>Plays past the end of the current track into the next one, or stops.</summary>
        private void Update()
        {
            TimeSpan? duration = DurationOf(current);
            if (state == NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING && duration > TimeSpan.Zero && Position >= duration.Value)
            {
                if (next != null)
                {
                    current = next;
                    next = null;
                }
                else
                {
                    state = NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED;
                }
                MoveTo(TimeSpan.Zero);
                PostLastChange(LastChange());
            }
        }

        private string CurrentTransportActions()
        {
            var actions = new List<string>();
            switch (state)
            {
                case NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_STOPPED:
                    actions.AddRange(new[] { "Play", "Seek" });
                    break;
                case NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PLAYING:
                    actions.AddRange(new[] { "Stop", "Pause", "Seek", "Previous" });
                    break;
                case NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_PAUSED_PLAYBACK:
                    actions.AddRange(new[] { "Play", "Stop", "Seek" });
                    break;
            }
            if (next != null && state != NMUPNP_AVTRANSPORT_STATE.NMUPNPAVTS_NO_MEDIA_PRESENT)
            {
                actions.Add("Next");
            }
            actions = actions.Where(Configuration.IsActionSupported).ToList();
            if (actions.Contains("Seek"))
            {
                actions.Add("X_DLNA_SeekTime");
            }
            return string.Join(",", actions);
        }

        private string LastChange()
        {
            XNamespace ns = EventNamespace;
            string duration = FormatTime(DurationOf(current) ?? TimeSpan.Zero);
            var variables = new Dictionary<string, string>
            {
                { "TransportState", StateName(state) },
                { "TransportStatus", "OK" },
                { "TransportPlaySpeed", speed },
                { "CurrentPlayMode", playMode },
                { "CurrentTransportActions", CurrentTransportActions() },
                { "AVTransportURI", current?.Uri ?? string.Empty },
                { "AVTransportURIMetaData", current?.MetaData ?? string.Empty },
                { "CurrentTrackURI", current?.Uri ?? string.Empty },
                { "NextAVTransportURI", next?.Uri ?? string.Empty },
                { "CurrentMediaDuration", duration },
                { "CurrentTrackDuration", duration },
            };
            return new XElement(ns + "Event",
                new XElement(ns + "InstanceID", new XAttribute("val", GetInstanceID()),
                    variables.Select(v => new XElement(ns + v.Key, new XAttribute("val", v.Value))))).ToString(SaveOptions.DisableFormatting);
        }

        private void PostLastChange(string lastChange)
        {
            subscribers.Post(context => new NMUPnPEventServiceStateChangedClass(context, "LastChange", lastChange));
        }

        private static string StateName(NMUPNP_AVTRANSPORT_STATE state)
        {
            return state.ToString().Substring("NMUPNPAVTS_".Length);
        }

        private static double SpeedFactor(string speed)
        {
            var parts = (speed ?? "1").Split('/');
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator))
            {
                if (parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator) && denominator != 0)
                {
                    return numerator / denominator;
                }
                return numerator;
            }
            return 1.0;
        }

        /// <summary>The duration the renderer finds in the media itself, for a track whose DIDL-Lite gives none (null: it finds none).</summary>
        public TimeSpan? MediaDuration { get; set; }

        /// <summary>The duration attribute of the first res in the track's DIDL-Lite that has one, else MediaDuration.</summary>
        private TimeSpan? DurationOf(NMUPnPMediaControlPlayListItemClass track)
        {
            string text = ResourceAttribute(track, "duration");
            if (text != null && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan duration))
            {
                return duration;
            }
            return track == null ? null : MediaDuration;
        }

        /// <summary>The attribute of the first res in the track's DIDL-Lite that has it; null when none has or there is no DIDL-Lite.</summary>
        internal static string ResourceAttribute(NMUPnPMediaControlPlayListItemClass track, string name)
        {
            if (string.IsNullOrEmpty(track?.MetaData))
            {
                return null;
            }
            try
            {
                return XDocument.Parse(track.MetaData).Descendants()
                    .Where(e => e.Name.LocalName == "res")
                    .Select(e => (string)e.Attribute(name))
                    .FirstOrDefault(d => !string.IsNullOrEmpty(d));
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        internal static string FormatTime(TimeSpan time)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
        }
    }

    /// <summary>A renderer's RenderingControl (instance 0): volume (0 to 100) and mute per channel, sent as LastChange.</summary>
    public class NMUPnPRenderingControlClass : INMUPnPRenderingControl
    {
        private const string EventNamespace = "urn:schemas-upnp-org:metadata-1-0/RCS/";
        private const uint DefaultVolume = 50;

        private readonly Dictionary<string, uint> volumes = new Dictionary<string, uint>();
        private readonly Dictionary<string, bool> mutes = new Dictionary<string, bool>();
        private readonly EventSubscribers subscribers = new EventSubscribers();

        public NMUPnPServiceProxyConfigurationClass Configuration { get; } =
            new NMUPnPServiceProxyConfigurationClass("GetVolume", "SetVolume", "GetMute", "SetMute");

        public HashSet<string> ReadableStateVariables { get; } = new HashSet<string> { "Volume", "Mute" };

        public HashSet<string> WritableStateVariables { get; } = new HashSet<string> { "Volume", "Mute" };

        public NMUPnPRenderingControlClass()
        {
            Configuration.SetParameterRange("SetVolume", "DesiredVolume", 0u, 100u);
        }

        public INMCFEventSubscription SubscribeForEvents(INMCFEventQueue eventQueue, INMCFEventContext context)
        {
            return subscribers.Subscribe(eventQueue, context);
        }

        public uint GetInstanceID()
        {
            return 0;
        }

        public INMUPnPServiceProxyConfiguration GetServiceConfiguration()
        {
            return Configuration;
        }

        public bool IsStateVariableReadable(string name)
        {
            return ReadableStateVariables.Contains(name);
        }

        public bool IsStateVariableWritable(string name)
        {
            return WritableStateVariables.Contains(name);
        }

        public uint get_Volume(string channel)
        {
            lock (volumes)
            {
                return volumes.TryGetValue(channel, out uint volume) ? volume : DefaultVolume;
            }
        }

        public void set_Volume(string channel, uint volume)
        {
            lock (volumes)
            {
                volumes[channel] = volume;
            }
            PostLastChange("Volume", channel, volume.ToString(CultureInfo.InvariantCulture));
        }

        public bool get_Mute(string channel)
        {
            lock (mutes)
            {
                return mutes.TryGetValue(channel, out bool mute) && mute;
            }
        }

        public void set_Mute(string channel, bool mute)
        {
            lock (mutes)
            {
                mutes[channel] = mute;
            }
            PostLastChange("Mute", channel, mute ? "1" : "0");
        }

        private void PostLastChange(string name, string channel, string value)
        {
            XNamespace ns = EventNamespace;
            string lastChange = new XElement(ns + "Event",
                new XElement(ns + "InstanceID", new XAttribute("val", GetInstanceID()),
                    new XElement(ns + name, new XAttribute("channel", channel), new XAttribute("val", value)))).ToString(SaveOptions.DisableFormatting);
            subscribers.Post(context => new NMUPnPEventServiceStateChangedClass(context, "LastChange", lastChange));
        }
    }

    /// <summary>What a service offers: its actions, the allowed values and the ranges of their parameters.</summary>
    public class NMUPnPServiceProxyConfigurationClass : INMUPnPServiceProxyConfiguration
    {
        private readonly Dictionary<string, string[]> parameterValues = new Dictionary<string, string[]>();
        private readonly Dictionary<string, object[]> parameterRanges = new Dictionary<string, object[]>();

        public NMUPnPServiceProxyConfigurationClass(params string[] actions)
        {
            SupportedActions = new HashSet<string>(actions);
        }

        public HashSet<string> SupportedActions { get; }

        public void SetParameterValues(string action, string parameter, params string[] values)
        {
            parameterValues[action + "/" + parameter] = values;
        }

        public void SetParameterRange(string action, string parameter, object minimum, object maximum)
        {
            parameterRanges[action + "/" + parameter] = new[] { minimum, maximum };
        }

        public bool IsActionSupported(string action)
        {
            return SupportedActions.Contains(action);
        }

        public INMCFConstStringList GetParameterValues(string action, string parameter)
        {
            if (!parameterValues.TryGetValue(action + "/" + parameter, out string[] values))
            {
                throw new COMException("No allowed values for " + action + "/" + parameter, unchecked((int)0x80004005));
            }
            return new NMCFConstStringListClass(values);
        }

        public void GetParameterRange(string action, string parameter, out object minimum, out object maximum)
        {
            if (!parameterRanges.TryGetValue(action + "/" + parameter, out object[] range))
            {
                throw new COMException("No range for " + action + "/" + parameter, unchecked((int)0x80004005));
            }
            minimum = range[0];
            maximum = range[1];
        }
    }

    public class NMUPnPEventServiceStateChangedClass : INMUPnPEventServiceStateChanged, INMCFStringVariantDictionary
    {
        private readonly object context;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public NMUPnPEventServiceStateChangedClass(object context, string name, object value)
        {
            this.context = context;
            variables[name] = value;
        }

        public object GetContext()
        {
            return context;
        }

        public INMCFStringVariantDictionary GetStateVariables()
        {
            return this;
        }

        public object GetValue(string key)
        {
            variables.TryGetValue(key, out object value);
            return value;
        }
    }

    public class NMUPnPLastChangeParserFactoryClass : INMUPnPLastChangeParserFactory
    {
        /// <summary>Both services send the same Event/InstanceID form, so one parser reads both.</summary>
        public INMUPnPLastChangeParser CreateParser(UPNP_LASTCHANGE_PARSER_TYPE type)
        {
            return new NMUPnPLastChangeParserClass();
        }
    }

    /// <summary>Reads &lt;Event&gt;&lt;InstanceID val=".."&gt;&lt;Name [channel=".."] val=".."/&gt;...&lt;/InstanceID&gt;&lt;/Event&gt;.</summary>
    public class NMUPnPLastChangeParserClass : INMUPnPLastChangeParser
    {
        private readonly Dictionary<uint, List<XElement>> instances = new Dictionary<uint, List<XElement>>();

        public void Parse(string lastChangeXml)
        {
            instances.Clear();
            foreach (var instance in XDocument.Parse(lastChangeXml).Root.Elements().Where(e => e.Name.LocalName == "InstanceID"))
            {
                uint id = uint.Parse((string)instance.Attribute("val"), CultureInfo.InvariantCulture);
                if (!instances.TryGetValue(id, out List<XElement> variables))
                {
                    instances[id] = variables = new List<XElement>();
                }
                variables.AddRange(instance.Elements());
            }
        }

        public INMCFConstStringList GetAllPropertyNames(uint instanceId)
        {
            return new NMCFConstStringListClass(Variables(instanceId).Select(v => v.Name.LocalName).Distinct());
        }

        public object GetValue(uint instanceId, string name)
        {
            return Find(Variables(instanceId).Where(v => v.Name.LocalName == name), name);
        }

        public object GetValue2(uint instanceId, string name, string channel)
        {
            return Find(Variables(instanceId).Where(v => v.Name.LocalName == name && (string)v.Attribute("channel") == channel), name);
        }

        private IEnumerable<XElement> Variables(uint instanceId)
        {
            return instances.TryGetValue(instanceId, out List<XElement> variables) ? variables : Enumerable.Empty<XElement>();
        }

        private static string Find(IEnumerable<XElement> variables, string name)
        {
            var variable = variables.FirstOrDefault();
            if (variable == null)
            {
                throw new COMException("No state variable " + name, unchecked((int)0x80004005));
            }
            return (string)variable.Attribute("val");
        }
    }

    public class NMUPnPDidlObjectResourceClass : INMUPnPDidlObjectResource
    {
        private readonly List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();
        private readonly string uri;

        public NMUPnPDidlObjectResourceClass(string uri)
        {
            this.uri = uri;
        }

        public void SetAttribute(string id, string value)
        {
            attributes.RemoveAll(a => a.Key == id);
            attributes.Add(new KeyValuePair<string, string>(id, value));
        }

        public string GetResourceUri()
        {
            return uri;
        }

        public int GetAttributeCount()
        {
            return attributes.Count;
        }

        public void GetAttribute(int index, out string id, out string value)
        {
            id = attributes[index].Key;
            value = attributes[index].Value;
        }

        public string GetAttributeById(string id)
        {
            return DidlValue(attributes, id);
        }

        internal static string DidlValue(List<KeyValuePair<string, string>> values, string id)
        {
            foreach (var value in values)
            {
                if (value.Key == id)
                {
                    return value.Value;
                }
            }
            throw new COMException("No DIDL-Lite value " + id, unchecked((int)0x80004005));
        }
    }

    public class NMUPnPDidlObjectClass : INMUPnPDidlObject
    {
        private readonly List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();
        private readonly List<INMUPnPDidlObjectResource> resources = new List<INMUPnPDidlObjectResource>();

        public void SetProperty(string id, string value)
        {
            properties.RemoveAll(p => p.Key == id);
            properties.Add(new KeyValuePair<string, string>(id, value));
        }

        public int GetPropertyCount()
        {
            return properties.Count;
        }

        public void GetProperty(int index, out string id, out string value)
        {
            id = properties[index].Key;
            value = properties[index].Value;
        }

        public string GetPropertyById(string id)
        {
            return NMUPnPDidlObjectResourceClass.DidlValue(properties, id);
        }

        public int GetResourceCount()
        {
            return resources.Count;
        }

        public INMUPnPDidlObjectResource GetResource(int index)
        {
            return resources[index];
        }

        public void RemoveResource(INMUPnPDidlObjectResource resource)
        {
            resources.Remove(resource);
        }

        public void AddResource(INMUPnPDidlObjectResource resource)
        {
            resources.Add(resource);
        }
    }

    public class NMUPnPDidlObjectListClass : INMUPnPDidlObjectList
    {
        private readonly List<INMUPnPDidlObject> objects = new List<INMUPnPDidlObject>();

        public void PushBack(INMUPnPDidlObject didlObject)
        {
            objects.Add(didlObject);
        }

        public INMUPnPDidlObjectEnumerator GetEnumerator()
        {
            return new Enumerator(objects.ToList());
        }

        private sealed class Enumerator : INMUPnPDidlObjectEnumerator
        {
            private readonly IEnumerator<INMUPnPDidlObject> objects;

            public Enumerator(List<INMUPnPDidlObject> objects)
            {
                this.objects = objects.GetEnumerator();
            }

            public bool MoveNext()
            {
                return objects.MoveNext();
            }

            public INMUPnPDidlObject GetCurrent()
            {
                return objects.Current;
            }
        }
    }

    /// <summary>
    /// Writes DIDL-Lite: one item (or container, by upnp:class) per object; "@name" properties are its
    /// attributes, "dc:", "upnp:" and "dlna:" properties its elements, and each resource a res element with
    /// its "res@name" attributes. @id, @parentID, @restricted, dc:title, upnp:class and
    /// res@protocolInfo are always written; other values when the filter is "*" or names them.
    /// </summary>
    public class NMUPnPDidlObjectFactoryClass : INMUPnPDidlObjectFactory
    {
        private static readonly XNamespace Didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";

        private static readonly Dictionary<string, XNamespace> Prefixes = new Dictionary<string, XNamespace>
        {
            { "dc", "http://purl.org/dc/elements/1.1/" },
            { "upnp", "urn:schemas-upnp-org:metadata-1-0/upnp/" },
            { "dlna", "urn:schemas-dlna-org:metadata-1-0/" },
        };

        private static readonly string[] Required = { "@id", "@parentID", "@restricted", "dc:title", "upnp:class", "res@protocolInfo" };

        public INMUPnPDidlObjectList CreateDidlObjectList()
        {
            return new NMUPnPDidlObjectListClass();
        }

        public string SerializeDidlObjectsToXml(INMUPnPDidlObjectEnumerator didlObjects, string filter)
        {
            var names = new HashSet<string>((filter ?? string.Empty).Split(',').Select(n => n.Trim()));
            bool all = names.Contains("*");
            Func<string, bool> wanted = id => all || Required.Contains(id) || names.Contains(id);

            var root = new XElement(Didl + "DIDL-Lite", Prefixes.Select(p => new XAttribute(XNamespace.Xmlns + p.Key, p.Value)));
            while (didlObjects.MoveNext())
            {
                var didlObject = didlObjects.GetCurrent();
                var element = new XElement(Didl + "item");
                for (int i = 0; i < didlObject.GetPropertyCount(); i++)
                {
                    didlObject.GetProperty(i, out string id, out string value);
                    if (id == "upnp:class" && value != null && value.StartsWith("object.container", StringComparison.Ordinal))
                    {
                        element.Name = Didl + "container";
                    }
                    if (!wanted(id) || value == null)
                    {
                        continue;
                    }
                    if (id.StartsWith("@", StringComparison.Ordinal))
                    {
                        element.SetAttributeValue(id.Substring(1), value);
                    }
                    else if (QualifiedName(id) is XName name)
                    {
                        element.Add(new XElement(name, value));
                    }
                }
                if (all || names.Contains("res") || names.Any(n => n.StartsWith("res@", StringComparison.Ordinal)))
                {
                    for (int i = 0; i < didlObject.GetResourceCount(); i++)
                    {
                        var resource = didlObject.GetResource(i);
                        var res = new XElement(Didl + "res", resource.GetResourceUri());
                        for (int j = 0; j < resource.GetAttributeCount(); j++)
                        {
                            resource.GetAttribute(j, out string id, out string value);
                            string attribute = id.StartsWith("res@", StringComparison.Ordinal) ? id.Substring(4) : id;
                            if (wanted(id) && value != null && (attribute.Contains(":") ? QualifiedName(attribute) : attribute) is XName name)
                            {
                                res.SetAttributeValue(name, value);
                            }
                        }
                        element.Add(res);
                    }
                }
                root.Add(element);
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>"prefix:name" in its namespace; null for an unknown prefix or no prefix.</summary>
        private static XName QualifiedName(string id)
        {
            int colon = id.IndexOf(':');
            if (colon <= 0 || id.IndexOf('@') >= 0 || !Prefixes.TryGetValue(id.Substring(0, colon), out XNamespace ns))
            {
                return null;
            }
            return ns + id.Substring(colon + 1);
        }
    }
}
