// Plain stand-in of the host's scripting API: the media pool, its bins and media whose streams
// are read with ffprobe. A missing file is offline media.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ScriptPortal.MediaSoftware.Tools;

namespace ScriptPortal.Vegas
{
    public enum VideoAlphaType { Undefined, None, Straight, Premultiplied }

    public interface IMediaBinNode { }

    public class MediaBin : IMediaBinNode, IEnumerable<IMediaBinNode>
    {
        private readonly List<IMediaBinNode> nodes = new List<IMediaBinNode>();

        public MediaBin(Project project, string name) { Name = name; }

        public string Name { get; set; }
        public int Count { get { return nodes.Count; } }
        public IMediaBinNode this[int index] { get { return nodes[index]; } }
        public void Add(IMediaBinNode node) { nodes.Add(node); }

        public IEnumerator<IMediaBinNode> GetEnumerator() { return nodes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return nodes.GetEnumerator(); }
    }

    public class MediaPool : IEnumerable<Media>
    {
        private readonly Project project;
        private readonly List<Media> media = new List<Media>();
        private uint nextID = 1;

        internal MediaPool(Project project)
        {
            this.project = project;
            RootMediaBin = new MediaBin(project, "Media Bins");
        }

        public MediaBin RootMediaBin { get; }
        public int Count { get { return media.Count; } }

        /// <summary>Adds the file (once) and reads its streams.</summary>
        public Media AddMedia(string path)
        {
            Media found = Find(path);
            if (found != null) return found;
            Media added = new Media(project, Path.GetFullPath(path));
            Add(added);
            return added;
        }

        internal void Add(Media added)
        {
            added.MediaID = nextID++;
            media.Add(added);
        }

        public Media Find(string path)
        {
            string full = Path.GetFullPath(path);
            return media.FirstOrDefault(m => m.FilePath == full || m.FilePath == path);
        }

        internal Dictionary<Media, Media> CloneInto(MediaPool other)
        {
            Dictionary<Media, Media> map = new Dictionary<Media, Media>();
            foreach (Media m in media)
            {
                Media copy = m.CloneFor(other.project);
                other.media.Add(copy);
                map[m] = copy;
            }
            other.nextID = nextID;
            CloneBin(RootMediaBin, other.RootMediaBin, map, other.project);
            return map;
        }

        private static void CloneBin(MediaBin from, MediaBin to, Dictionary<Media, Media> map, Project project)
        {
            foreach (IMediaBinNode node in from)
            {
                if (node is MediaBin bin)
                {
                    MediaBin copy = new MediaBin(project, bin.Name);
                    to.Add(copy);
                    CloneBin(bin, copy, map, project);
                }
                else if (map.ContainsKey((Media)node))
                {
                    to.Add(map[(Media)node]);
                }
            }
        }

        public IEnumerator<Media> GetEnumerator() { return media.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return media.GetEnumerator(); }
    }

    public class MediaCustomData
    {
        private readonly Dictionary<Guid, byte[]> data = new Dictionary<Guid, byte[]>();
        public byte[] GetBytes(Guid id) { byte[] bytes; return data.TryGetValue(id, out bytes) ? bytes : null; }
    }

    public class MediaStreams : IEnumerable<MediaStream>
    {
        private readonly List<MediaStream> list = new List<MediaStream>();

        public int Count { get { return list.Count; } }
        public MediaStream this[int index] { get { return list[index]; } }
        internal void Add(MediaStream stream) { list.Add(stream); }
        public int IndexOf(MediaStream stream) { return list.IndexOf(stream); }

        public MediaStream GetItemByMediaType(MediaType type, int index)
        {
            return list.Where(s => s.MediaType == type).ElementAtOrDefault(index);
        }

        public IEnumerator<MediaStream> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Media : IMediaBinNode
    {
        private readonly Project project;
        internal long lengthNanos;
        private long timecodeInNanos;

        internal Media(Project project, string path, bool probe = true)
        {
            this.project = project;
            FilePath = path;
            if (probe && File.Exists(path))
            {
                Probe();
            }
        }

        public string FilePath { get; set; }
        public uint MediaID { get; internal set; }
        public MediaStreams Streams { get; } = new MediaStreams();
        public Timecode Length { get { return new Timecode(project, lengthNanos); } }
        public Timecode TimecodeIn { get { return new Timecode(project, timecodeInNanos); } }
        public RulerFormat RulerFormat { get; private set; } = RulerFormat.SmpteNonDrop;
        public string Comment { get; set; } = "";
        public PlugInNode Generator { get; set; }
        public Effects Effects { get; } = new Effects();
        public MediaCustomData CustomData { get; } = new MediaCustomData();
        public MediaMarkerList Markers { get; } = new MediaMarkerList();
        public MediaRegionList Regions { get; } = new MediaRegionList();
        internal UMID Umid { get; set; }

        public bool HasVideo() { return Streams.Any(s => s.MediaType == MediaType.Video); }
        public bool HasAudio() { return Streams.Any(s => s.MediaType == MediaType.Audio); }
        public bool IsOffline() { return !File.Exists(FilePath); }
        public virtual bool IsSubclip() { return false; }
        public UMID GetUMID() { return Umid; }

        public VideoStream GetVideoStreamByIndex(int index)
        {
            return (VideoStream)Streams.GetItemByMediaType(MediaType.Video, index);
        }

        /// <summary>Adds a stream of the type whose file is missing.</summary>
        public MediaStream CreateOfflineStream(MediaType type)
        {
            MediaStream stream = type == MediaType.Video ? (MediaStream)new VideoStream(this) : new AudioStream(this);
            Streams.Add(stream);
            return stream;
        }

        public AudioStream GetAudioStreamByIndex(int index)
        {
            return (AudioStream)Streams.GetItemByMediaType(MediaType.Audio, index);
        }

        internal Media CloneFor(Project owner)
        {
            Media copy = new Media(owner, FilePath, false)
            {
                MediaID = MediaID, lengthNanos = lengthNanos, timecodeInNanos = timecodeInNanos,
                RulerFormat = RulerFormat, Comment = Comment, Generator = Generator, Umid = Umid
            };
            foreach (MediaStream stream in Streams)
            {
                copy.Streams.Add(stream.CloneFor(copy));
            }
            foreach (MediaMarker marker in Markers) copy.Markers.Add(new MediaMarker(marker.Position.Copy(owner), marker.Label));
            foreach (MediaRegion region in Regions) copy.Regions.Add(new MediaRegion(region.Position.Copy(owner), region.Length.Copy(owner), region.Label));
            return copy;
        }

        internal Project Project { get { return project; } }

        /// <summary>Reads the file's streams with ffprobe (-of flat: one key="value" a line).</summary>
        private void Probe()
        {
            // Stream details come from an external ffprobe process, not from the host's own media
            // readers. If ffprobe prints nothing usable, Length stays zero and Streams stays
            // empty. If ffprobe cannot be started, Process.Start throws.
            ProcessStartInfo info = new ProcessStartInfo("ffprobe",
                "-v error -show_format -show_streams -of flat \"" + FilePath + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            Dictionary<string, string> values = new Dictionary<string, string>();
            using (Process process = Process.Start(info))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1).Trim('"');
                }
                process.WaitForExit();
            }
            Func<string, string> get = key => values.TryGetValue(key, out string v) && v != "N/A" ? v : null;
            double duration = ParseDouble(get("format.duration"));
            lengthNanos = (long)Math.Round(duration * Timecode.NanosPerSecond);
            string timecode = get("format.tags.timecode");
            double videoRate = 0;
            for (int i = 0; get("streams.stream." + i + ".index") != null; i++)
            {
                string prefix = "streams.stream." + i + ".";
                string type = get(prefix + "codec_type");
                MediaStream stream = null;
                if (type == "video" && get(prefix + "disposition.attached_pic") != "1")
                {
                    VideoStream video = new VideoStream(this)
                    {
                        Width = (int)ParseDouble(get(prefix + "width")),
                        Height = (int)ParseDouble(get(prefix + "height")),
                        FrameRate = ParseRatio(get(prefix + "r_frame_rate"), '/'),
                        PixelAspectRatio = ParseRatio(get(prefix + "sample_aspect_ratio"), ':'),
                        Format = VideoFormatName(get(prefix + "codec_name"), get(prefix + "codec_long_name")),
                    };
                    string field = get(prefix + "field_order");
                    video.FieldOrder = field == "tt" || field == "tb" ? VideoFieldOrder.UpperFieldFirst
                        : field == "bb" || field == "bt" ? VideoFieldOrder.LowerFieldFirst : VideoFieldOrder.ProgressiveScan;
                    if (video.PixelAspectRatio <= 0) video.PixelAspectRatio = 1.0;
                    videoRate = video.FrameRate;
                    stream = video;
                }
                else if (type == "audio")
                {
                    int bits = (int)ParseDouble(get(prefix + "bits_per_sample"));
                    if (bits == 0) bits = (int)ParseDouble(get(prefix + "bits_per_raw_sample"));
                    AudioStream audio = new AudioStream(this)
                    {
                        Channels = (int)ParseDouble(get(prefix + "channels")),
                        SampleRate = (uint)ParseDouble(get(prefix + "sample_rate")),
                        BitDepth = (uint)(bits > 0 ? bits : 16),
                    };
                    stream = audio;
                }
                if (stream != null)
                {
                    double streamDuration = ParseDouble(get(prefix + "duration"));
                    stream.lengthNanos = (long)Math.Round((streamDuration > 0 ? streamDuration : duration) * Timecode.NanosPerSecond);
                    Streams.Add(stream);
                }
                timecode = timecode ?? get(prefix + "tags.timecode");
            }
            if (timecode != null)
            {
                string[] parts = timecode.Split(':', ';', '.');
                double rate = videoRate > 0 ? videoRate : project.Video.FrameRate;
                long perSecond = (long)Math.Round(rate);
                long frames = ((long.Parse(parts[0]) * 60 + long.Parse(parts[1])) * 60 + long.Parse(parts[2])) * perSecond + long.Parse(parts[3]);
                timecodeInNanos = Timecode.FramesToNanos(frames, rate);
                RulerFormat = timecode.Contains(";") ? RulerFormat.TimecodeWithFramesDF : RulerFormat.SmpteNonDrop;
            }
        }

        private static string VideoFormatName(string codec, string longName)
        {
            switch (codec)
            {
                case "h264": return "AVC";
                case "mpeg2video": return "MPEG-2";
                case "mpeg4": return "MPEG-4 Video";
                case "dvvideo": return "DV";
                case "prores": return "Apple ProRes 422";
                default: return longName ?? codec ?? "";
            }
        }

        private static double ParseDouble(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static double ParseRatio(string text, char separator)
        {
            if (text == null) return 0;
            string[] parts = text.Split(separator);
            double den = parts.Length > 1 ? ParseDouble(parts[1]) : 1;
            return den == 0 ? 0 : ParseDouble(parts[0]) / den;
        }
    }

    /// <summary>A part of a media file used as media of its own.</summary>
    public class Subclip : Media
    {
        public Subclip(Project project, Media parent, Timecode start, Timecode length, bool reversed, string name)
            : base(project, parent.FilePath, false)
        {
            ParentMedia = parent;
            Start = start;
            lengthNanos = length.Nanos;
            IsReversed = reversed;
            foreach (MediaStream stream in parent.Streams)
            {
                MediaStream copy = stream.CloneFor(this);
                copy.lengthNanos = length.Nanos;
                Streams.Add(copy);
            }
            project.MediaPool.Add(this);
        }

        public Media ParentMedia { get; }
        public Timecode Start { get; }
        public bool IsReversed { get; }
        public override bool IsSubclip() { return true; }
    }

    public abstract class MediaStream
    {
        internal long lengthNanos;

        protected MediaStream(Media parent) { Parent = parent; }

        public Media Parent { get; }
        public abstract MediaType MediaType { get; }
        public Timecode Length { get { return new Timecode(Parent.Project, lengthNanos); } }
        public Timecode Offset { get { return new Timecode(Parent.Project, 0); } }
        public bool IsOffline { get { return Parent.IsOffline(); } }
        public int Index { get { return Parent.Streams.IndexOf(this); } }

        internal abstract MediaStream CloneFor(Media owner);
    }

    public class VideoStream : MediaStream
    {
        internal VideoStream(Media parent) : base(parent) { }

        public override MediaType MediaType { get { return MediaType.Video; } }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public double FrameRate { get; internal set; }
        public VideoFieldOrder FieldOrder { get; internal set; }
        public double PixelAspectRatio { get; internal set; } = 1.0;
        public VideoAlphaType AlphaChannel { get; set; } = VideoAlphaType.None;
        public string Format { get; internal set; } = "";
        public VideoOutputRotation Rotation { get; set; }

        internal override MediaStream CloneFor(Media owner)
        {
            return new VideoStream(owner)
            {
                lengthNanos = lengthNanos, Width = Width, Height = Height, FrameRate = FrameRate, FieldOrder = FieldOrder,
                PixelAspectRatio = PixelAspectRatio, AlphaChannel = AlphaChannel, Format = Format, Rotation = Rotation
            };
        }
    }

    public class AudioStream : MediaStream
    {
        internal AudioStream(Media parent) : base(parent) { }

        public override MediaType MediaType { get { return MediaType.Audio; } }
        public int Channels { get; internal set; }
        public uint SampleRate { get; internal set; }
        public uint BitDepth { get; internal set; }

        internal override MediaStream CloneFor(Media owner)
        {
            return new AudioStream(owner)
            {
                lengthNanos = lengthNanos, Channels = Channels, SampleRate = SampleRate, BitDepth = BitDepth
            };
        }
    }
}
