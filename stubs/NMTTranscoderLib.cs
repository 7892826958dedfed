// Stand-in for the media server engine's transcoder COM library (NMTTranscoderLib): profiles that keep
// what is set on them, and a real-time session that hands back its source's bytes (a file's bytes; for a
// timeline, the timeline's XML) instead of transcoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using NEE;
using NMCoFoundationLib;

namespace NMTTranscoderLib
{
    public interface INMRTAc3CodingCallback
    {
        object AcquireAc3CodingToken();
    }

    public interface INMTranscoderProfileFactory
    {
        object CreateProfile(string profileType, string profileName);
    }

    public interface INMTranscoderProfileRealTime
    {
        void SetProfileName(string name);
        void SetTvFormat(string tvFormat);
        void SetUseConstantBitrate(bool useConstantBitrate);
        void SetResolutionX(int width);
        void SetResolutionY(int height);
        void SetVideoFrameRate(double frameRate);
        void SetQuality(double quality);
        void SetVideoBitrate(int bitrate);
        void SetAudioSamplerate(int sampleRate);
        void SetAudioChannels(int channels);
        void SetAudioBitrate(int bitrate);
        void SetKeepAspectRatio(bool keepAspectRatio);
        void SetVideoDeinterlace(bool deinterlace);
        int GetResolutionX();
        int GetResolutionY();
        double GetVideoFrameRate();
        int GetAudioSamplerate();
        int GetAudioChannels();
        int GetVideoBitrate();
        int GetAudioBitrate();

        /// <summary>The extension with the id ("NMT.ProfileExtension.Video..." or "...TsMuxer..."), or null.</summary>
        object GetProfileExtension(string extensionId);
    }

    public interface INMTranscoderProfileExtensionVideo
    {
        void SetFramerateConvertorMethod(string method);
        void SetDeinterlaceFlag(string flag);
        void SetAspectRatioFlag(string flag);
        void SetAspectRatioX(int x);
        void SetAspectRatioY(int y);
    }

    public interface INMTranscoderProfileExtensionTsMuxer
    {
        void SetTTSMode(bool ttsMode);
    }

    public interface INMRTTTimelineObjectInfo
    {
    }

    public interface INMRTTTranscoderSessionStats
    {
    }

    public interface INMRTTTranscoderSessionRealtime
    {
    }

    public interface INMRTTTranscoderSessionStarterRealtime
    {
        void StartTranscoderRealtime(int startTime, double speed, out ISequentialStream outputStream, out INMRTTTranscoderSessionStats stats, out INMRTTTranscoderSessionRealtime session);
    }

    public interface INMRTTStreamWrapperFactory
    {
        IStream CreateStreamFromTranscoderSession(ISequentialStream outputStream, INMRTTTranscoderSessionStats stats, INMRTTTranscoderSessionRealtime session);
    }

    public class NMTranscoderProfileFactoryClass : INMTranscoderProfileFactory
    {
        public object CreateProfile(string profileType, string profileName)
        {
            var profile = new NMTranscoderProfileRealTimeClass();
            profile.SetProfileName(profileName);
            return profile;
        }
    }

    /// <summary>Keeps each value set on it; its extensions keep theirs too.</summary>
    public class NMTranscoderProfileRealTimeClass : INMTranscoderProfileRealTime
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, object> extensions = new Dictionary<string, object>();

        public void SetProfileName(string name) { values["ProfileName"] = name; }
        public void SetTvFormat(string tvFormat) { values["TvFormat"] = tvFormat; }
        public void SetUseConstantBitrate(bool useConstantBitrate) { values["UseConstantBitrate"] = useConstantBitrate; }
        public void SetResolutionX(int width) { values["ResolutionX"] = width; }
        public void SetResolutionY(int height) { values["ResolutionY"] = height; }
        public void SetVideoFrameRate(double frameRate) { values["VideoFrameRate"] = frameRate; }
        public void SetQuality(double quality) { values["Quality"] = quality; }
        public void SetVideoBitrate(int bitrate) { values["VideoBitrate"] = bitrate; }
        public void SetAudioSamplerate(int sampleRate) { values["AudioSamplerate"] = sampleRate; }
        public void SetAudioChannels(int channels) { values["AudioChannels"] = channels; }
        public void SetAudioBitrate(int bitrate) { values["AudioBitrate"] = bitrate; }
        public void SetKeepAspectRatio(bool keepAspectRatio) { values["KeepAspectRatio"] = keepAspectRatio; }
        public void SetVideoDeinterlace(bool deinterlace) { values["VideoDeinterlace"] = deinterlace; }

        public int GetResolutionX() { return Get<int>("ResolutionX"); }
        public int GetResolutionY() { return Get<int>("ResolutionY"); }
        public double GetVideoFrameRate() { return Get<double>("VideoFrameRate"); }
        public int GetAudioSamplerate() { return Get<int>("AudioSamplerate"); }
        public int GetAudioChannels() { return Get<int>("AudioChannels"); }
        public int GetVideoBitrate() { return Get<int>("VideoBitrate"); }
        public int GetAudioBitrate() { return Get<int>("AudioBitrate"); }

        public object GetProfileExtension(string extensionId)
        {
            if (!extensions.TryGetValue(extensionId, out object extension))
            {
                if (extensionId.StartsWith("NMT.ProfileExtension.Video.", StringComparison.Ordinal))
                {
                    extension = new NMTranscoderProfileExtensionVideoClass();
                }
                else if (extensionId.StartsWith("NMT.ProfileExtension.TsMuxer.", StringComparison.Ordinal))
                {
                    extension = new NMTranscoderProfileExtensionTsMuxerClass();
                }
                else
                {
                    return null;
                }
                extensions[extensionId] = extension;
            }
            return extension;
        }

        /// <summary>A copy with the same values and extensions.</summary>
        internal NMTranscoderProfileRealTimeClass Copy()
        {
            var copy = new NMTranscoderProfileRealTimeClass();
            foreach (var value in values)
            {
                copy.values[value.Key] = value.Value;
            }
            foreach (var extension in extensions)
            {
                copy.extensions[extension.Key] = extension.Value;
            }
            return copy;
        }

        private T Get<T>(string name)
        {
            return values.TryGetValue(name, out object value) ? (T)value : default(T);
        }
    }

    public class NMTranscoderProfileExtensionVideoClass : INMTranscoderProfileExtensionVideo
    {
        public string FramerateConvertorMethod { get; private set; }
        public string DeinterlaceFlag { get; private set; }
        public string AspectRatioFlag { get; private set; }
        public int AspectRatioX { get; private set; }
        public int AspectRatioY { get; private set; }

        public void SetFramerateConvertorMethod(string method) { FramerateConvertorMethod = method; }
        public void SetDeinterlaceFlag(string flag) { DeinterlaceFlag = flag; }
        public void SetAspectRatioFlag(string flag) { AspectRatioFlag = flag; }
        public void SetAspectRatioX(int x) { AspectRatioX = x; }
        public void SetAspectRatioY(int y) { AspectRatioY = y; }
    }

    public class NMTranscoderProfileExtensionTsMuxerClass : INMTranscoderProfileExtensionTsMuxer
    {
        public bool TTSMode { get; private set; }

        public void SetTTSMode(bool ttsMode) { TTSMode = ttsMode; }
    }

    /// <summary>The source of a session: a timeline and the profile it is made with.</summary>
    public class NMRTTTimelineObjectInfoClass : INMRTTTimelineObjectInfo
    {
        public NMRTTTimelineObjectInfoClass(object timeline, object profile)
        {
            Timeline = timeline;
            Profile = profile;
        }

        public object Timeline { get; }

        /// <summary>The media file the session reads, when the source is a file rather than a timeline.</summary>
        public string SourcePath { get; set; }

        public object Profile { get; }
    }

    public class NMRTTTranscoderRegistryClass
    {
        public INMRTTTimelineObjectInfo PrepareTimelineObject(object timeline, string effectsPath, object profile)
        {
            return new NMRTTTimelineObjectInfoClass(timeline, profile);
        }

        public INMRTTTimelineObjectInfo PrepareMediaFileObject(string sourcePath, object profile)
        {
            return new NMRTTTimelineObjectInfoClass(null, profile) { SourcePath = sourcePath };
        }

        /// <summary>Every profile is valid here: a copy of it is handed back.</summary>
        public object CreateValidProfileFromProfile(INMRTTTimelineObjectInfo info, object profile)
        {
            return (profile as NMTranscoderProfileRealTimeClass)?.Copy() ?? profile;
        }

        public INMRTTTranscoderSessionStarterRealtime CreateTranscoderSessionStarterRealtime(INMRTTTimelineObjectInfo info, object profile)
        {
            return new NMRTTTranscoderSessionStarterRealtimeClass(info);
        }
    }

    /// <summary>Starts a session whose output is the source's bytes; it is also its own stream wrapper factory.</summary>
    public class NMRTTTranscoderSessionStarterRealtimeClass : INMRTTTranscoderSessionStarterRealtime, INMRTTStreamWrapperFactory
    {
        private readonly INMRTTTimelineObjectInfo info;

        public NMRTTTranscoderSessionStarterRealtimeClass(INMRTTTimelineObjectInfo info)
        {
            this.info = info;
        }

        public void StartTranscoderRealtime(int startTime, double speed, out ISequentialStream outputStream, out INMRTTTranscoderSessionStats stats, out INMRTTTranscoderSessionRealtime session)
        {
            var objectInfo = info as NMRTTTimelineObjectInfoClass;
            var timeline = objectInfo?.Timeline as NeTimeline;
            byte[] source = objectInfo?.SourcePath != null ? File.ReadAllBytes(objectInfo.SourcePath)
                : timeline == null ? new byte[0] : Encoding.UTF8.GetBytes(new NeTLParser().Timeline2XMLString(timeline));
            outputStream = new ComStream(new MemoryStream(source));
            stats = new NMRTTTranscoderSessionStatsClass();
            session = new NMRTTTranscoderSessionRealtimeClass();
        }

        public IStream CreateStreamFromTranscoderSession(ISequentialStream outputStream, INMRTTTranscoderSessionStats stats, INMRTTTranscoderSessionRealtime session)
        {
            return new NMRTTStreamWrapperFactoryClass().CreateStreamFromTranscoderSession(outputStream, stats, session);
        }
    }

    public class NMRTTTranscoderSessionStatsClass : INMRTTTranscoderSessionStats
    {
    }

    public class NMRTTTranscoderSessionRealtimeClass : INMRTTTranscoderSessionRealtime
    {
    }

    /// <summary>A COM stream of what the session's output stream gives.</summary>
    public class NMRTTStreamWrapperFactoryClass : INMRTTStreamWrapperFactory
    {
        public IStream CreateStreamFromTranscoderSession(ISequentialStream outputStream, INMRTTTranscoderSessionStats stats, INMRTTTranscoderSessionRealtime session)
        {
            if (outputStream is IStream stream)
            {
                return stream;
            }
            var bytes = new MemoryStream();
            var buffer = new byte[81920];
            uint count;
            do
            {
                outputStream.Read(buffer, (uint)buffer.Length, out count);
                bytes.Write(buffer, 0, (int)count);
            }
            while (count > 0);
            bytes.Position = 0;
            return new ComStream(bytes);
        }
    }
}
