// Stand-in for the host's timeline engine library (NEE): timelines with their groups and output
// formats, their XML form, the contract of the host's timeline provider, and the host's provider
// itself (a MEF export), which makes a timeline of the asked size and frame rate that lasts as long
// as the slideshow or the file.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.MediaLibrary.SmmComponents;

namespace NEE
{
    public enum TLGroupType
    {
        TL_GROUP_TYPE_VISUAL,
        TL_GROUP_TYPE_AUDIO,
        Video = TL_GROUP_TYPE_VISUAL,
        Audio = TL_GROUP_TYPE_AUDIO,
    }

    public enum TLAspectRatio
    {
        TLAR_4_3,
        TLAR_16_9,
    }

    public struct TLVideoFormat
    {
        public int Width;
        public int Height;

        /// <summary>In 100-ns ticks.</summary>
        public long FrameDuration;

        public TLAspectRatio AspectRatio;
    }

    public struct TLAudioFormat
    {
        public int SamplesPerSecond;
    }

    public struct TLOutputFormat
    {
        public TLVideoFormat VideoFormat;
        public TLAudioFormat AudioFormat;
    }

    public interface INeTimelineGroup
    {
        TLGroupType Type { get; }
        TLOutputFormat OutputFormat { get; set; }
    }

    public interface INeTimeline
    {
        int GroupsCount { get; }

        /// <summary>In 100-ns ticks.</summary>
        long Duration { get; }

        INeTimelineGroup GetGroup(int index);
    }

    /// <summary>The host's maker of slideshow timelines (a MEF export of the host).</summary>
    public interface INeTimelineProvider
    {
        INeTimeline CreateTimelineForSlideshowEntity(Uri slideshowUri, int width, int height, double framerate);

        INeTimeline CreateTimelineForSlideshowEntity(Slideshow slideshow, int width, int height, double framerate);
    }

    /// <summary>The host's timeline provider: one visual group of the asked size and frame rate and
    /// one 48 kHz audio group.</summary>
    [Export(typeof(INeTimelineProvider))]
    public class NeTimelineProvider : INeTimelineProvider
    {
        /// <summary>A timeline as long as the media file (its duration in the metadata).</summary>
        public INeTimeline CreateTimelineForSlideshowEntity(Uri slideshowUri, int width, int height, double framerate)
        {
            var durationKey = PropertyKeyFactory.Create(PredefinedPropertyKey.Duration);
            IObjectMetadata metadata = GlobalMetadataProvider.GetMetadata(new MediaPath(slideshowUri, false), new[] { durationKey }, DateTime.MinValue);
            double seconds = metadata != null && metadata.GeneralMetadata.HasProperty(durationKey) ? metadata.GeneralMetadata.GetDouble(durationKey) : 0;
            return Create(TimeSpan.FromSeconds(seconds).Ticks, width, height, framerate);
        }

        /// <summary>A timeline as long as the slideshow (its SlideDuration, in ticks).</summary>
        public INeTimeline CreateTimelineForSlideshowEntity(Slideshow slideshow, int width, int height, double framerate)
        {
            return Create(slideshow.SlideDuration ?? 0, width, height, framerate);
        }

        private static NeTimeline Create(long duration, int width, int height, double framerate)
        {
            var video = new TLOutputFormat();
            video.VideoFormat.Width = width;
            video.VideoFormat.Height = height;
            video.VideoFormat.FrameDuration = (long)(10000000.0 / framerate);
            video.VideoFormat.AspectRatio = width * 3 == height * 4 ? TLAspectRatio.TLAR_4_3 : TLAspectRatio.TLAR_16_9;
            var audio = new TLOutputFormat();
            audio.AudioFormat.SamplesPerSecond = 48000;
            var timeline = new NeTimeline { Duration = duration };
            timeline.Groups.Add(new NeTimelineGroup(TLGroupType.TL_GROUP_TYPE_VISUAL) { OutputFormat = video });
            timeline.Groups.Add(new NeTimelineGroup(TLGroupType.TL_GROUP_TYPE_AUDIO) { OutputFormat = audio });
            return timeline;
        }
    }

    public class NeTimelineGroup : INeTimelineGroup
    {
        public NeTimelineGroup(TLGroupType type)
        {
            Type = type;
        }

        public TLGroupType Type { get; }

        public TLOutputFormat OutputFormat { get; set; }
    }

    public class NeTimeline : INeTimeline
    {
        public List<NeTimelineGroup> Groups { get; } = new List<NeTimelineGroup>();

        public long Duration { get; set; }

        public int GroupsCount
        {
            get { return Groups.Count; }
        }

        public INeTimelineGroup GetGroup(int index)
        {
            return Groups[index];
        }
    }

    /// <summary>Writes a timeline as XML and reads it back.</summary>
    public class NeTLParser
    {
        public string Timeline2XMLString(NeTimeline timeline)
        {
            return new XElement("Timeline",
                new XAttribute("Duration", timeline.Duration),
                timeline.Groups.Select(g => new XElement("Group",
                    new XAttribute("Type", g.Type),
                    new XElement("VideoFormat",
                        new XAttribute("Width", g.OutputFormat.VideoFormat.Width),
                        new XAttribute("Height", g.OutputFormat.VideoFormat.Height),
                        new XAttribute("FrameDuration", g.OutputFormat.VideoFormat.FrameDuration),
                        new XAttribute("AspectRatio", g.OutputFormat.VideoFormat.AspectRatio)),
                    new XElement("AudioFormat",
                        new XAttribute("SamplesPerSecond", g.OutputFormat.AudioFormat.SamplesPerSecond))))).ToString();
        }

        /// <summary>Replaces the timeline's content with the one in the XML.</summary>
        public void XMLString2Timeline(NeTimeline timeline, string xml)
        {
            var root = XElement.Parse(xml);
            timeline.Duration = long.Parse((string)root.Attribute("Duration"), CultureInfo.InvariantCulture);
            timeline.Groups.Clear();
            foreach (var element in root.Elements("Group"))
            {
                var video = element.Element("VideoFormat");
                var audio = element.Element("AudioFormat");
                var format = new TLOutputFormat();
                format.VideoFormat.Width = (int)video.Attribute("Width");
                format.VideoFormat.Height = (int)video.Attribute("Height");
                format.VideoFormat.FrameDuration = (long)video.Attribute("FrameDuration");
                format.VideoFormat.AspectRatio = (TLAspectRatio)Enum.Parse(typeof(TLAspectRatio), (string)video.Attribute("AspectRatio"));
                format.AudioFormat.SamplesPerSecond = (int)audio.Attribute("SamplesPerSecond");
                var type = (TLGroupType)Enum.Parse(typeof(TLGroupType), (string)element.Attribute("Type"));
                timeline.Groups.Add(new NeTimelineGroup(type) { OutputFormat = format });
            }
        }
    }
}
