// Plain stand-in of the host's scripting API: tracks kept in index order, events kept in start
// order, takes, fades and groups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ScriptPortal.Vegas
{
    public enum PanType { Linear, ConstantPower, AddChannels }
    public enum AudioTrackChannels { Stereo, LeftChannel, RightChannel }

    public class Tracks : IEnumerable<Track>
    {
        private readonly Project project;
        private readonly List<Track> list = new List<Track>();

        internal Tracks(Project project) { this.project = project; }

        public int Count { get { return list.Count; } }
        public Track this[int index] { get { return list[index]; } }

        /// <summary>Inserts the track at its Index (or at the end) and renumbers the others.</summary>
        public void Add(Track track)
        {
            int at = track.index < 0 || track.index > list.Count ? list.Count : track.index;
            list.Insert(at, track);
            track.Project = project;
            for (int i = 0; i < list.Count; i++) list[i].index = i;
        }

        public IEnumerator<Track> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    public abstract class Track
    {
        internal int index;

        protected Track(Project project, int index, string name)
        {
            Project = project;
            this.index = index;
            Name = name;
            Events = new TrackEvents(this);
        }

        public Project Project { get; internal set; }
        public string Name { get; set; }
        public int Index { get { return index; } }
        public int DisplayIndex { get { return index + 1; } }
        public abstract MediaType MediaType { get; }
        public TrackEvents Events { get; }

        /// <summary>The end of the track's last event.</summary>
        public Timecode Length
        {
            get { return new Timecode(Project, Events.Select(e => e.End.Nanos).DefaultIfEmpty(0).Max()); }
        }

        public Envelopes Envelopes { get; } = new Envelopes();
        public Effects Effects { get; } = new Effects();
        public bool Mute { get; set; }
        public bool Solo { get; set; }
        public bool IsVideo() { return MediaType == MediaType.Video; }
        public bool IsAudio() { return MediaType == MediaType.Audio; }
        public abstract object BusTrack { get; }

        internal Track CloneInto(Project project, Dictionary<Media, Media> media, Dictionary<TrackEventGroup, TrackEventGroup> groups)
        {
            Track copy = IsVideo() ? (Track)new VideoTrack(project, index, Name) : new AudioTrack(project, index, Name);
            copy.Mute = Mute; copy.Solo = Solo;
            CopySettings(copy);
            Envelopes.CloneInto(copy.Envelopes, project);
            foreach (TrackEvent ev in Events)
            {
                TrackEvent evCopy = ev.CloneInto(project, media);
                copy.Events.Add(evCopy);
                if (ev.Group != null)
                {
                    if (!groups.ContainsKey(ev.Group)) groups[ev.Group] = new TrackEventGroup();
                    groups[ev.Group].Add(evCopy);
                }
            }
            return copy;
        }

        protected abstract void CopySettings(Track copy);
    }

    public class TrackMotion
    {
        public bool HasMotionData { get; set; }
        public bool HasShadowData { get; set; }
        public bool HasGlowData { get; set; }
    }

    public class VideoTrack : Track
    {
        public VideoTrack(Project project, int index, string name) : base(project, index, name) { }
        public override MediaType MediaType { get { return MediaType.Video; } }
        public TrackMotion TrackMotion { get; } = new TrackMotion();
        public double CompositeLevel { get; set; } = 1.0;
        public bool IsCompositingChild { get; set; }
        public bool IsCompositingParent { get; set; }
        public override object BusTrack { get { return null; } }

        protected override void CopySettings(Track copy)
        {
            ((VideoTrack)copy).CompositeLevel = CompositeLevel;
        }
    }

    public class AudioBusTrack
    {
        public PanType PanType { get; set; }
    }

    public class AudioTrack : Track
    {
        private readonly AudioBusTrack bus = new AudioBusTrack();

        public AudioTrack(Project project, int index, string name) : base(project, index, name) { }
        public override MediaType MediaType { get { return MediaType.Audio; } }
        public double Volume { get; set; } = 1.0;
        public float PanX { get; set; }
        public float PanY { get; set; }
        public bool InvertPhase { get; set; }
        public override object BusTrack { get { return bus; } }

        protected override void CopySettings(Track copy)
        {
            AudioTrack audio = (AudioTrack)copy;
            audio.Volume = Volume; audio.PanX = PanX; audio.PanY = PanY; audio.InvertPhase = InvertPhase;
            audio.bus.PanType = bus.PanType;
        }
    }

    public class TrackEvents : IEnumerable<TrackEvent>
    {
        private readonly Track track;
        private readonly List<TrackEvent> list = new List<TrackEvent>();

        internal TrackEvents(Track track) { this.track = track; }

        public int Count { get { return list.Count; } }
        public TrackEvent this[int index] { get { return list[index]; } }

        public void Add(TrackEvent trackEvent)
        {
            trackEvent.Track = track;
            list.Add(trackEvent);
            Sort();
        }

        public void Remove(TrackEvent trackEvent)
        {
            list.Remove(trackEvent);
            trackEvent.Track = null;
        }

        /// <summary>Keeps the events in start order (stable for equal starts).</summary>
        internal void Sort()
        {
            List<TrackEvent> sorted = list.OrderBy(e => e.Start.Nanos).ToList();
            list.Clear();
            list.AddRange(sorted);
        }

        internal int IndexOf(TrackEvent trackEvent) { return list.IndexOf(trackEvent); }

        public IEnumerator<TrackEvent> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Fade
    {
        private readonly TrackEvent owner;
        private Timecode length;

        internal Fade(TrackEvent owner)
        {
            this.owner = owner;
        }

        public Timecode Length
        {
            get { return length ?? new Timecode(owner.Project, 0); }
            set { length = value; }
        }

        public double Gain { get; set; } = 1.0;
        public Effect Transition { get; set; }
    }

    public class TrackEventGroup : IEnumerable<TrackEvent>
    {
        private readonly List<TrackEvent> events = new List<TrackEvent>();

        public int Count { get { return events.Count; } }

        public void Add(TrackEvent trackEvent)
        {
            events.Add(trackEvent);
            trackEvent.Group = this;
        }

        public IEnumerator<TrackEvent> GetEnumerator() { return events.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return events.GetEnumerator(); }
    }

    public class Takes : IEnumerable<Take>
    {
        private readonly List<Take> list = new List<Take>();
        private readonly TrackEvent owner;

        internal Takes(TrackEvent owner) { this.owner = owner; }

        public int Count { get { return list.Count; } }
        public Take this[int index] { get { return list[index]; } }

        public void Add(Take take) { list.Add(take); }

        public void Remove(Take take)
        {
            list.Remove(take);
            if (owner.ActiveTake == take) owner.ActiveTake = list.FirstOrDefault();
        }

        public IEnumerator<Take> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    /// <summary>One take of an event: a stream of a media file from an offset.</summary>
    public class Take
    {
        private readonly TrackEvent owner;

        internal Take(TrackEvent owner, MediaStream stream)
        {
            this.owner = owner;
            MediaStream = stream;
            Offset = new Timecode(owner.Project, 0);
            if (stream is AudioStream audio)
            {
                AudioChannelCount = Math.Min(audio.Channels, 2);
            }
        }

        public MediaStream MediaStream { get; internal set; }
        public Media Media { get { return MediaStream.Parent; } }
        public string MediaPath { get { return Media.FilePath; } }
        public Timecode Offset { get; set; }
        public Timecode Length { get { return owner.Length; } }
        public int FirstAudioChannelIndex { get; private set; }
        public int AudioChannelCount { get; private set; }

        /// <summary>Selects which channels of the audio stream the take plays.</summary>
        public void SetAudioChannels(int firstChannel, int count)
        {
            FirstAudioChannelIndex = firstChannel;
            AudioChannelCount = count;
        }
    }

    public abstract class TrackEvent
    {
        private Timecode start;

        protected TrackEvent(Project project, Timecode start, Timecode length, string name)
        {
            Project = project;
            this.start = start ?? new Timecode(project, 0);
            Length = length ?? new Timecode(project, 0);
            Name = name;
            Takes = new Takes(this);
            FadeIn = new Fade(this);
            FadeOut = new Fade(this);
        }

        public Project Project { get; internal set; }
        public Track Track { get; internal set; }
        public string Name { get; set; }
        public abstract MediaType MediaType { get; }
        public bool IsVideo() { return MediaType == MediaType.Video; }
        public bool IsAudio() { return MediaType == MediaType.Audio; }

        public Timecode Start
        {
            get { return start; }
            set { start = value; Track?.Events.Sort(); }
        }

        public Timecode Length { get; set; }
        public Timecode End { get { return start + Length; } }
        public int Index { get { return Track == null ? -1 : Track.Events.IndexOf(this); } }
        public Takes Takes { get; }
        public Take ActiveTake { get; set; }
        public Fade FadeIn { get; }
        public Fade FadeOut { get; }
        public bool Mute { get; set; }
        public bool Locked { get; set; }
        public bool Loop { get; set; }
        public double PlaybackRate { get; set; } = 1.0;
        public TrackEvent SyncEvent { get; set; }
        public TrackEventGroup Group { get; internal set; }

        /// <summary>Index of the active take's stream among all streams of its media.</summary>
        public int SourceStreamIndex
        {
            get { return ActiveTake == null ? -1 : ActiveTake.Media.Streams.IndexOf(ActiveTake.MediaStream); }
        }

        public Take AddTake(MediaStream stream)
        {
            return AddTake(stream, true);
        }

        public Take AddTake(MediaStream stream, bool makeActive)
        {
            Take take = new Take(this, stream);
            Takes.Add(take);
            if (makeActive || ActiveTake == null) ActiveTake = take;
            return take;
        }

        internal TrackEvent CloneInto(Project project, Dictionary<Media, Media> media)
        {
            TrackEvent copy = IsVideo() ? (TrackEvent)new VideoEvent(project, start.Copy(project), Length.Copy(project), Name)
                : new AudioEvent(project, start.Copy(project), Length.Copy(project), Name);
            foreach (Take take in Takes)
            {
                Media target = media[take.Media];
                Take newTake = copy.AddTake(target.Streams[take.Media.Streams.IndexOf(take.MediaStream)], take == ActiveTake);
                newTake.Offset = take.Offset.Copy(project);
                newTake.SetAudioChannels(take.FirstAudioChannelIndex, take.AudioChannelCount);
            }
            copy.FadeIn.Length = FadeIn.Length.Copy(project); copy.FadeIn.Gain = FadeIn.Gain; copy.FadeIn.Transition = FadeIn.Transition;
            copy.FadeOut.Length = FadeOut.Length.Copy(project); copy.FadeOut.Gain = FadeOut.Gain; copy.FadeOut.Transition = FadeOut.Transition;
            copy.Mute = Mute; copy.Locked = Locked; copy.Loop = Loop; copy.PlaybackRate = PlaybackRate;
            CopySettings(copy, project);
            return copy;
        }

        protected abstract void CopySettings(TrackEvent copy, Project project);
    }

    public class VideoEvent : TrackEvent
    {
        public VideoEvent(Project project, Timecode start, Timecode length, string name) : base(project, start, length, name)
        {
            VideoMotion = new VideoMotion(this);
        }

        public VideoEvent(Project project, Timecode start, Timecode length) : this(project, start, length, null) { }

        public override MediaType MediaType { get { return MediaType.Video; } }
        public VideoMotion VideoMotion { get; }
        public bool MaintainAspectRatio { get; set; } = true;
        public Effects Effects { get; } = new Effects();
        public Envelopes Envelopes { get; } = new Envelopes();

        protected override void CopySettings(TrackEvent copy, Project project)
        {
            VideoEvent video = (VideoEvent)copy;
            video.MaintainAspectRatio = MaintainAspectRatio;
            Envelopes.CloneInto(video.Envelopes, project);
            VideoMotion.CloneInto(video.VideoMotion, project);
        }
    }

    public class AudioEvent : TrackEvent
    {
        public AudioEvent(Project project, Timecode start, Timecode length, string name) : base(project, start, length, name) { }
        public AudioEvent(Project project, Timecode start, Timecode length) : this(project, start, length, null) { }

        public override MediaType MediaType { get { return MediaType.Audio; } }
        public AudioTrackChannels Channels { get; set; }
        public bool Normalize { get; set; }
        public double NormalizeGain { get; set; } = 1.0;
        public bool InvertPhase { get; set; }
        public Effects Effects { get; } = new Effects();

        protected override void CopySettings(TrackEvent copy, Project project)
        {
            AudioEvent audio = (AudioEvent)copy;
            audio.Channels = Channels; audio.Normalize = Normalize; audio.NormalizeGain = NormalizeGain; audio.InvertPhase = InvertPhase;
        }
    }
}
