/*
 * Builds a Premiere Pro project in memory as one XmlDocument and writes it gzip-compressed. The
 * constructor creates the project, the root bin, the sequence and its video and audio track
 * groups. The caller then adds bins, media and sequence items, each of which appends objects
 * directly under PremiereData and links them by integer ObjectID or GUID ObjectUID references.
 * Shared dictionaries map bin paths, file paths, project track indexes, media source IDs and event
 * groups to elements already written, so later calls reuse them. Export must come last: it
 * renumbers the tracks into stacking order and then serializes the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using ScriptPortal.Vegas;
using ProjectInterchange.Resources.FcpXExport;

namespace VegasScripts
{
    /// <summary>
    /// Writes a Premiere Pro project (.prproj): gzip-compressed XML under PremiereData whose objects
    /// refer to each other by ObjectID/ObjectRef and ObjectUID/ObjectURef. Times are in ticks.
    /// Media become clip project items with a master clip, a clip per stream and media sources;
    /// the sequence holds a video and an audio track group with a track per project track.
    /// </summary>
    public class AEExporter : IExporter
    {
        /// <summary>
        /// Every time in the file is a count of these; 30 fps and 48000 Hz divide it evenly, giving
        /// 8467200000 and 5292000 ticks.
        /// </summary>
        public const long TicksPerSecond = 254016000000;

        private readonly string outputFile;
        private readonly Project myProject;
        private readonly LogCallback log;
        private readonly XmlDocument doc = new XmlDocument();
        private readonly XmlElement root;
        private readonly XmlElement rootItems;
        /// <summary>
        /// Items elements of bins keyed by bin path: "" for the root, then each bin's name plus "/"
        /// appended to its parent's key, e.g. "A/B/".
        /// </summary>
        private readonly Dictionary<string, XmlElement> binItems = new Dictionary<string, XmlElement>();
        /// <summary>
        /// One entry per distinct media file path, in the order added; a track item stores its
        /// index into this list.
        /// </summary>
        private readonly List<ClipInfo> clips = new List<ClipInfo>();
        /// <summary>
        /// Keyed by project track index: the clip item list of the track made for that project
        /// track.
        /// </summary>
        private readonly Dictionary<int, XmlElement> trackItemLists = new Dictionary<int, XmlElement>();
        /// <summary>
        /// Same key as trackItemLists, holding that track's separate list for fade transitions.
        /// </summary>
        private readonly Dictionary<int, XmlElement> transitionItemLists = new Dictionary<int, XmlElement>();
        private readonly XmlElement videoTracks;
        private readonly XmlElement audioTracks;
        /// <summary>
        /// Media source objects keyed by their ObjectID, so a track item's clip can refer to the
        /// source chosen in AddMediaItem.
        /// </summary>
        private readonly Dictionary<string, XmlElement> mediaSources = new Dictionary<string, XmlElement>();
        /// <summary>
        /// Each event group's shared GroupID and its first exported item, which every item of the
        /// group links to.
        /// </summary>
        private readonly Dictionary<TrackEventGroup, GroupInfo> groups = new Dictionary<TrackEventGroup, GroupInfo>();
        private readonly XmlElement eltSequence;
        /// <summary>
        /// Project track index and the Track reference in its group's Tracks list, in creation
        /// order; OrderTracks sorts these.
        /// </summary>
        private readonly List<KeyValuePair<int, XmlElement>> trackOrder = new List<KeyValuePair<int, XmlElement>>();
        /// <summary>
        /// Integer IDs are handed out in sequence from 1, so the Project object, created first,
        /// gets ObjectID 1.
        /// </summary>
        private int nextObjectID = 1;

        public AEExporter(string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            this.outputFile = outputFile;
            this.myProject = project;
            this.log = log;
            // Envelope remapping in AddComponentChain reports through the same log callback.
            EnvelopeRemap.SetLogCallback(this.log);

            // The document element; every object is appended directly under it and found by its
            // ID.
            root = doc.CreateElement("PremiereData");
            root.SetAttribute("Version", "3");
            doc.AppendChild(root);

            XmlElement eltProject = AddObject("Project");
            // The Project object is followed by a root-level reference to it, so both root
            // children are named Project.
            AddRef(root, "Project", eltProject);
            XmlElement eltRootItem = AddUObject("RootProjectItem");
            AddRef(eltProject, "RootProjectItem", eltRootItem);
            XmlHelper.ChildString(XmlHelper.AddChild(eltRootItem, "ProjectItem"), "Name", "Root Bin");
            rootItems = XmlHelper.AddChild(XmlHelper.AddChild(eltRootItem, "ProjectItemContainer"), "Items");
            // The root bin's Items element is also the "" entry of binItems, so media added with
            // an empty or unknown bin path land there.
            binItems[""] = rootItems;

            // The sequence and its two track groups; tracks are added as events arrive.
            string title = project.Summary.Title.Length == 0 ? "Sequence 01" : project.Summary.Title;
            // With an empty project title the sequence and its project item are named "Sequence
            // 01".
            XmlElement eltSequenceItem = AddUObject("SequenceProjectItem");
            XmlHelper.ChildString(XmlHelper.AddChild(eltSequenceItem, "ProjectItem"), "Name", title);
            AddItem(rootItems, eltSequenceItem);
            eltSequence = AddUObject("Sequence");
            AddRef(eltSequenceItem, "Sequence", eltSequence);
            XmlHelper.ChildString(eltSequence, "Name", title);
            XmlElement eltTrackGroups = XmlHelper.AddChild(eltSequence, "TrackGroups");
            // The video group is TrackGroup Index 0, and its frame rate is written as the ticks of
            // one frame.
            videoTracks = AddTrackGroup(eltTrackGroups, "VideoTrackGroup", 0, FrameTicks(project.Video.FrameRate));
            // AddTrackGroup returns the Tracks element; two levels up, past the inner TrackGroup,
            // is the group object itself, which takes the frame settings.
            XmlElement eltVideoGroup = (XmlElement)videoTracks.ParentNode.ParentNode;
            // The rectangle is written as 0,0,width,height, e.g. "0,0,1920,1080"; the importer
            // takes width and height as the differences.
            XmlHelper.ChildString(eltVideoGroup, "FrameRect", "0,0," + project.Video.Width + "," + project.Video.Height);
            XmlHelper.ChildString(eltVideoGroup, "PixelAspectRatio", project.Video.PixelAspectRatio.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The field order is written as its enum's integer value.
            XmlHelper.ChildString(eltVideoGroup, "FieldType", ((int)project.Video.FieldOrder).ToString());
            // The audio group is Index 1; its rate is the ticks of one sample as an integer
            // quotient, e.g. 44100 Hz gives 5760000.
            audioTracks = AddTrackGroup(eltTrackGroups, "AudioTrackGroup", 1, TicksPerSecond / project.Audio.SampleRate);
            XmlHelper.ChildUInt32((XmlElement)audioTracks.ParentNode.ParentNode, "SampleRate", project.Audio.SampleRate);
        }

        /// <summary>Ticks of one frame: 10160640000 at 25 fps.</summary>
        public static long FrameTicks(double frameRate)
        {
            // A rate that doesn't divide TicksPerSecond evenly is rounded to the nearest whole
            // tick per frame.
            return (long)Math.Round(TicksPerSecond / frameRate);
        }

        /// <summary>Ticks of a timecode (units of 100 ns).</summary>
        public static long Ticks(Timecode timecode)
        {
            // Each 100 ns unit is 25401.6 ticks, e.g. one second (10000000 units) becomes
            // 254016000000.
            return (long)Math.Round(timecode.Nanos * (TicksPerSecond / 10000000.0));
        }

        /// <summary>
        /// Appends a root object with the next integer ObjectID; references to it use ObjectRef.
        /// </summary>
        private XmlElement AddObject(string name)
        {
            XmlElement element = XmlHelper.AddChild(root, name);
            element.SetAttribute("ObjectID", (nextObjectID++).ToString());
            return element;
        }

        /// <summary>
        /// Appends a root object with a fresh GUID as ObjectUID; references to it use ObjectURef.
        /// </summary>
        private XmlElement AddUObject(string name)
        {
            XmlElement element = XmlHelper.AddChild(root, name);
            element.SetAttribute("ObjectUID", Guid.NewGuid().ToString());
            return element;
        }

        /// <summary>A child that refers to the object by its ObjectID or ObjectUID.</summary>
        private static XmlElement AddRef(XmlElement parent, string name, XmlElement target)
        {
            XmlElement reference = XmlHelper.AddChild(parent, name);
            // The kind of reference follows whichever ID the target carries, with the GUID checked
            // first.
            if (target.HasAttribute("ObjectUID"))
            {
                reference.SetAttribute("ObjectURef", target.GetAttribute("ObjectUID"));
            }
            else
            {
                reference.SetAttribute("ObjectRef", target.GetAttribute("ObjectID"));
            }
            return reference;
        }

        private static XmlElement AddItem(XmlElement items, XmlElement target, string name = "Item")
        {
            XmlElement item = AddRef(items, name, target);
            // Index is the new child's zero-based position, which holds while the list has only
            // such items; the third item added gets Index 2.
            item.SetAttribute("Index", (items.ChildNodes.Count - 1).ToString());
            return item;
        }

        /// <summary>
        /// Creates a track group object and a numbered TrackGroup pair in the sequence pointing at
        /// it through Second, then returns the empty Tracks list that GetTrackItems fills.
        /// </summary>
        private XmlElement AddTrackGroup(XmlElement eltTrackGroups, string name, int index, long frameTicks)
        {
            XmlElement eltGroup = AddObject(name);
            XmlElement eltPair = XmlHelper.AddChild(eltTrackGroups, "TrackGroup");
            eltPair.SetAttribute("Index", index.ToString());
            AddRef(eltPair, "Second", eltGroup);
            XmlElement eltTrackGroup = XmlHelper.AddChild(eltGroup, "TrackGroup");
            XmlHelper.ChildString(eltTrackGroup, "FrameRate", frameTicks.ToString());
            return XmlHelper.AddChild(eltTrackGroup, "Tracks");
        }

        /// <summary>
        /// A bin's children are found by the key written here, so a parent bin has to be added
        /// before its sub-bins; otherwise BinItems falls back to the root.
        /// </summary>
        public void AddBin(string parentBin, MediaBin bin)
        {
            XmlElement eltBin = AddUObject("BinProjectItem");
            XmlHelper.ChildString(XmlHelper.AddChild(eltBin, "ProjectItem"), "Name", bin.Name);
            AddItem(BinItems(parentBin), eltBin);
            // The key is the parent path plus the name plus "/"; a null parent counts as the root.
            binItems[(parentBin ?? "") + bin.Name + "/"] = XmlHelper.AddChild(XmlHelper.AddChild(eltBin, "ProjectItemContainer"), "Items");
        }

        private XmlElement BinItems(string binPath)
        {
            XmlElement items;
            // A null or unknown path yields the root bin's items.
            return binItems.TryGetValue(binPath ?? "", out items) ? items : rootItems;
        }

        /// <summary>
        /// A clip project item with its master clip, a clip per stream (per audio track of the
        /// layout), the media sources and the media file.
        /// </summary>
        public void AddMediaItem(string parentBin, Media mediaItem)
        {
            // Generated media are skipped, and a file path that is already exported is written
            // only once.
            if (VegasCommon.IsMediaGenerated(mediaItem) || clips.Any(c => c.filePath == mediaItem.FilePath))
            {
                return;
            }
            ClipInfo info = new ClipInfo(mediaItem.FilePath);

            XmlElement eltMedia = AddUObject("Media");
            XmlHelper.ChildString(eltMedia, "FilePath", mediaItem.FilePath);
            XmlHelper.ChildString(eltMedia, "ActualMediaFilePath", mediaItem.FilePath);
            XmlHelper.ChildString(eltMedia, "Title", Path.GetFileName(mediaItem.FilePath));
            // The media's start is its timecode-in, in ticks.
            XmlHelper.ChildString(eltMedia, "Start", Ticks(mediaItem.TimecodeIn).ToString());

            XmlElement eltMasterClip = AddUObject("MasterClip");
            // Kept so each sub clip made in AddSequenceItem can refer back to this master clip by
            // GUID.
            info.masterClipID = eltMasterClip.GetAttribute("ObjectUID");
            XmlHelper.ChildString(eltMasterClip, "Name", Path.GetFileName(mediaItem.FilePath));
            XmlElement eltClips = XmlHelper.AddChild(eltMasterClip, "Clips");

            // Video takes source slot 0 when present and audio the next slot, so audio is at 1 in
            // a file with video and at 0 without; AddSequenceItem picks the slot by the same rule.
            int streamIndex = 0;
            VideoStream video = mediaItem.GetVideoStreamByIndex(0);
            if (video != null)
            {
                XmlElement eltSource = AddMediaSource("VideoMediaSource", eltMedia, video);
                info.mediaSourceIDs[streamIndex++] = eltSource.GetAttribute("ObjectID");
                // The master clip's stream clip covers the whole stream, from 0 to its length in
                // ticks.
                AddItem(eltClips, AddClip("VideoClip", eltSource, 0, Ticks(video.Length)));
            }
            AudioStream audio = mediaItem.GetAudioStreamByIndex(0);
            if (audio != null)
            {
                XmlElement eltSource = AddMediaSource("AudioMediaSource", eltMedia, audio);
                info.mediaSourceIDs[streamIndex++] = eltSource.GetAttribute("ObjectID");
                XmlHelper.ChildString(eltSource, "ChannelCount", audio.Channels.ToString());
                // Mono and stereo files and 5.1 files are one track; other counts are a mono track
                // per channel.
                info.is51surround = audio.Channels == 6;
                // E.g. 2 channels give one track of 2, 6 give one 5.1 track, and 4 give four
                // tracks of 1 channel each.
                info.trackCount = audio.Channels <= 2 || info.is51surround ? 1 : audio.Channels;
                for (int t = 0; t < info.trackCount; t++)
                {
                    // A single track holds every channel but is counted as at least 1, so a stream
                    // that reports 0 channels still gets a mono track.
                    info.channels[t] = info.trackCount == 1 ? Math.Max(audio.Channels, 1) : 1;
                    XmlElement eltClip = AddClip("AudioClip", eltSource, 0, Ticks(audio.Length));
                    // t is also the track's first channel, since a single track starts at channel
                    // 0 and split tracks hold one channel each.
                    XmlHelper.ChildString(eltClip, "FirstChannel", t.ToString());
                    XmlHelper.ChildString(eltClip, "ChannelCount", info.channels[t].ToString());
                    // 5.1 takes precedence; otherwise 2 channels are stereo and any other count
                    // mono.
                    XmlHelper.ChildString(eltClip, "ChannelType", info.is51surround ? "5.1" : info.channels[t] == 2 ? "stereo" : "mono");
                    AddItem(eltClips, eltClip);
                }
            }

            XmlElement eltClipItem = AddUObject("ClipProjectItem");
            XmlHelper.ChildString(XmlHelper.AddChild(eltClipItem, "ProjectItem"), "Name", Path.GetFileName(mediaItem.FilePath));
            AddRef(eltClipItem, "MasterClip", eltMasterClip);
            // The clip item goes into the requested bin, or into the root when that bin path is
            // unknown.
            AddItem(BinItems(parentBin), eltClipItem);
            // Added last, so AddSequenceItem finds a media it has just added at clips.Count - 1.
            clips.Add(info);
        }

        private XmlElement AddMediaSource(string name, XmlElement eltMedia, MediaStream stream)
        {
            XmlElement eltSource = AddObject(name);
            // Registered by ObjectID so AddSequenceItem can look the source up from ClipInfo.
            mediaSources[eltSource.GetAttribute("ObjectID")] = eltSource;
            XmlElement eltMediaSource = XmlHelper.AddChild(eltSource, "MediaSource");
            AddRef(eltMediaSource, "Media", eltMedia);
            // OriginalDuration is the stream length in ticks.
            XmlHelper.ChildString(eltMediaSource, "OriginalDuration", Ticks(stream.Length).ToString());
            return eltSource;
        }

        /// <summary>
        /// A clip object that refers to a media source and plays it from inPoint to outPoint, both
        /// in ticks.
        /// </summary>
        private XmlElement AddClip(string name, XmlElement eltSource, long inPoint, long outPoint)
        {
            XmlElement eltClip = AddObject(name);
            XmlElement eltInner = XmlHelper.AddChild(eltClip, "Clip");
            AddRef(eltInner, "Source", eltSource);
            XmlHelper.ChildString(eltInner, "InPoint", inPoint.ToString());
            XmlHelper.ChildString(eltInner, "OutPoint", outPoint.ToString());
            return eltClip;
        }

        /// <summary>The track of the group for a project track, made on first use.</summary>
        private XmlElement GetTrackItems(Track track, out XmlElement transitionItems)
        {
            XmlElement items;
            // A track exists only for a project track that receives an event, and the first such
            // event creates it.
            if (!trackItemLists.TryGetValue(track.Index, out items))
            {
                XmlElement tracks = track.IsVideo() ? videoTracks : audioTracks;
                XmlElement eltTrack = AddUObject(track.IsVideo() ? "VideoClipTrack" : "AudioClipTrack");
                // The Index set here is provisional; OrderTracks replaces it before writing.
                XmlElement eltTrackRef = AddItem(tracks, eltTrack, "Track");
                XmlElement eltClipTrack = XmlHelper.AddChild(eltTrack, "ClipTrack");
                XmlElement eltInnerTrack = XmlHelper.AddChild(eltClipTrack, "Track");
                // Recorded for OrderTracks, which sorts by project track index.
                trackOrder.Add(new KeyValuePair<int, XmlElement>(track.Index, eltTrackRef));
                XmlHelper.ChildBoolean(eltInnerTrack, "IsMuted", track.Mute);
                if (track.IsAudio())
                {
                    // Audio track volume is written as an invariant-culture number.
                    XmlHelper.ChildString(eltInnerTrack, "Volume", ((AudioTrack)track).Volume.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                items = XmlHelper.AddChild(XmlHelper.AddChild(eltClipTrack, "ClipItems"), "TrackItems");
                trackItemLists[track.Index] = items;
                transitionItemLists[track.Index] = XmlHelper.AddChild(XmlHelper.AddChild(eltClipTrack, "TransitionItems"), "TrackItems");
            }
            transitionItems = transitionItemLists[track.Index];
            return items;
        }

        /// <summary>
        /// A track item from the event's start to its end, whose clip starts at the take offset;
        /// levels in its component chain, fades as transitions, grouped events linked.
        /// </summary>
        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents)
        {
            TrackEvent trackEvent = trackEvents[trackEventIndex];
            Media media = trackEvent.ActiveTake.Media;
            // A subclip is logged and replaced by its parent media, so the item plays the parent
            // file.
            if (media.IsSubclip())
            {
                log(string.Format(FcpXExportRes.IgnoreLogMediaSubclip, media.FilePath));
                media = ((Subclip)media).ParentMedia;
            }
            int clipIdx = clips.FindIndex(c => c.filePath == media.FilePath);
            // Media not exported yet are added to the root bin on first use.
            if (clipIdx < 0)
            {
                AddMediaItem("", media);
                clipIdx = clips.Count - 1;
            }
            ClipInfo info = clips[clipIdx];
            XmlElement transitionItems;
            XmlElement items = GetTrackItems(trackEvent.Track, out transitionItems);

            // itemInfo carries the clip index, project track index and start ticks to the
            // component chain, fades and group linking below.
            TrackItemInfo itemInfo = new TrackItemInfo(clipIdx, trackEvent.Track.Index, Ticks(trackEvent.Start));
            XmlElement eltItem = AddObject(trackEvent.IsVideo() ? "VideoClipTrackItem" : "AudioClipTrackItem");
            itemInfo.eltTrackItem = eltItem;
            itemInfo.trackItemID = eltItem.GetAttribute("ObjectID");
            AddItem(items, eltItem, "TrackItem");
            XmlElement eltClipTrackItem = XmlHelper.AddChild(eltItem, "ClipTrackItem");
            XmlElement eltTrackItem = XmlHelper.AddChild(eltClipTrackItem, "TrackItem");
            XmlHelper.ChildString(eltTrackItem, "Start", itemInfo.start.ToString());
            // End is the event's end time, so the item spans the event on the timeline.
            XmlHelper.ChildString(eltTrackItem, "End", Ticks(trackEvent.End).ToString());
            XmlHelper.ChildBoolean(eltTrackItem, "IsMuted", trackEvent.Mute);

            // The sub clip's clip plays the stream's media source from the take offset.
            int sourceIndex = trackEvent.IsVideo() || !media.HasVideo() ? 0 : 1;
            // Slot 0 for video events and for media without video, slot 1 for audio of media that
            // also has video, matching the order of AddMediaSource calls.
            XmlElement eltSource = mediaSources[info.mediaSourceIDs[sourceIndex]];
            // The out point adds the event length scaled by playback rate; offset 2 s, length 3 s
            // and rate 2 give in 508032000000 and out 2032128000000 ticks, source second 8.
            long inPoint = Ticks(trackEvent.ActiveTake.Offset);
            XmlElement eltClip = AddClip(trackEvent.IsVideo() ? "VideoClip" : "AudioClip", eltSource, inPoint,
                inPoint + (long)Math.Round(Ticks(trackEvent.Length) * trackEvent.PlaybackRate));
            XmlHelper.ChildString(eltClip, "PlaybackSpeed", trackEvent.PlaybackRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (trackEvent.IsAudio())
            {
                // The item plays the layout track that holds the take's first channel.
                int firstChannel = VegasCommon.GetAudioEventFirstChannelIndex((AudioEvent)trackEvent);
                int layoutTrack = 0;
                // Sums layout track channel counts until the running sum passes firstChannel,
                // stopping at the last track; a 4-channel file split into mono tracks with
                // firstChannel 2 ends at layout track 2, while a one-track stereo layout always
                // gives 0.
                for (int sum = info.channels[0]; layoutTrack + 1 < info.trackCount && firstChannel >= sum; sum += info.channels[++layoutTrack]) { }
                XmlHelper.ChildString(eltClip, "FirstChannel", firstChannel.ToString());
                // ChannelCount is the event's own channel count, which can be smaller than the
                // layout track's.
                XmlHelper.ChildString(eltClip, "ChannelCount", VegasCommon.GetAudioEventChannelCount((AudioEvent)trackEvent).ToString());
                XmlHelper.ChildString(eltClip, "LayoutTrack", layoutTrack.ToString());
            }
            XmlElement eltSubClip = AddObject("SubClip");
            XmlHelper.ChildString(eltSubClip, "Name", Path.GetFileName(media.FilePath));
            AddRef(eltSubClip, "Clip", eltClip);
            XmlElement masterRef = XmlHelper.AddChild(eltSubClip, "MasterClip");
            // The master clip is referred to by the GUID saved in ClipInfo rather than through
            // AddRef.
            masterRef.SetAttribute("ObjectURef", info.masterClipID);
            AddRef(eltClipTrackItem, "SubClip", eltSubClip);

            // Runs after the track item exists, since the fades below take the item element from
            // itemInfo.
            AddComponentChain(eltClipTrackItem, trackEvent, itemInfo);
            AddFade(transitionItems, trackEvent, itemInfo, trackEvent.Start, trackEvent.FadeIn, "FadeIn");
            // The fade-out transition starts its own length before the event's end, so it ends
            // where the event does.
            AddFade(transitionItems, trackEvent, itemInfo, trackEvent.End - trackEvent.FadeOut.Length, trackEvent.FadeOut, "FadeOut");

            if (trackEvent.Group != null)
            {
                GroupInfo group;
                // The group's first exported event founds its GroupInfo with a new GUID; every
                // event of the group, that first one included, links to the first event's track
                // item with that GroupID.
                if (!groups.TryGetValue(trackEvent.Group, out group))
                {
                    group = new GroupInfo(Guid.NewGuid().ToString(), itemInfo);
                    groups[trackEvent.Group] = group;
                }
                XmlElement eltLink = AddRef(eltClipTrackItem, "Link", group.firstItem.eltTrackItem);
                eltLink.SetAttribute("GroupID", group.groupID);
            }
        }

        /// <summary>Opacity (video) or volume (audio): the static level and the envelope keyframes.</summary>
        private void AddComponentChain(XmlElement eltClipTrackItem, TrackEvent trackEvent, TrackItemInfo itemInfo)
        {
            bool video = trackEvent.IsVideo();
            XmlElement eltChain = AddObject(video ? "VideoComponentChain" : "AudioComponentChain");
            itemInfo.eltComponentChain = eltChain;
            // The clip track item owns the chain through a ComponentOwner/Components reference.
            AddRef(XmlHelper.AddChild(eltClipTrackItem, "ComponentOwner"), "Components", eltChain);
            XmlElement eltComponents = XmlHelper.AddChild(XmlHelper.AddChild(eltChain, "ComponentChain"), "Components");

            // One filter component with a single parameter: opacity for video, volume for audio.
            XmlElement eltComponent = AddObject(video ? "VideoFilterComponent" : "AudioFilterComponent");
            AddItem(eltComponents, eltComponent, "Component");
            XmlElement eltInner = XmlHelper.AddChild(eltComponent, "Component");
            XmlHelper.ChildString(eltInner, "DisplayName", video ? "Opacity" : "Volume");
            XmlHelper.ChildString(eltInner, "MatchName", video ? "AE.ADBE Opacity" : "audio.volume");
            XmlElement eltParam = AddObject(video ? "VideoComponentParam" : "AudioComponentParam");
            AddItem(XmlHelper.AddChild(eltInner, "Params"), eltParam, "Param");

            List<Keyframe> keyframes;
            double level;
            if (video)
            {
                double composite = ((VideoTrack)trackEvent.Track).CompositeLevel;
                // The video level is a percentage: track composite level times fade-in gain times
                // 100, so composite 0.8 and gain 1 give 80.
                level = composite * trackEvent.FadeIn.Gain * 100.0;
                // Envelope points keep their frame and are scaled the same way, so a point of 0.5
                // on that track gives 40.
                keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.Fade)
                    .Select(k => new Keyframe(k.when, composite * k.value * trackEvent.FadeIn.Gain * 100.0)).ToList();
            }
            else
            {
                // The audio level stays a factor, track volume times fade-in gain with no percent
                // scaling; its keyframes pass through the volume point remap.
                level = ((AudioTrack)trackEvent.Track).Volume * trackEvent.FadeIn.Gain;
                keyframes = EnvelopeRemap.Remap(trackEvent, EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.Volume),
                    EnvelopeRemap.VegasToFCPVolumePointRemap);
            }
            XmlHelper.ChildString(eltParam, "Name", video ? "Opacity" : "Level");
            XmlHelper.ChildString(eltParam, "StartKeyframe", level.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Keyframes at source frames of the take, written as ticks,value pairs.
            long frameTicks = FrameTicks(myProject.Video.FrameRate);
            XmlHelper.ChildString(eltParam, "Keyframes", string.Join(";", keyframes.Select(k =>
                (k.when * frameTicks).ToString() + "," + k.value.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        }

        /// <summary>A fade becomes a transition on the item's track over the fade's length.</summary>
        private void AddFade(XmlElement transitionItems, TrackEvent trackEvent, TrackItemInfo itemInfo, Timecode start, Fade fade, string kind)
        {
            // A fade with no length makes no transition.
            if (fade.Length.Nanos <= 0)
            {
                return;
            }
            XmlElement eltTransition = AddObject(trackEvent.IsVideo() ? "VideoTransitionTrackItem" : "AudioTransitionTrackItem");
            AddItem(transitionItems, eltTransition, "TrackItem");
            XmlElement eltTrackItem = XmlHelper.AddChild(XmlHelper.AddChild(eltTransition, "TransitionTrackItem"), "TrackItem");
            XmlHelper.ChildString(eltTrackItem, "Start", Ticks(start).ToString());
            // The transition ends at start plus the fade length, both converted to ticks.
            XmlHelper.ChildString(eltTrackItem, "End", Ticks(start + fade.Length).ToString());
            // Kind marks the fade-in or fade-out directly, so a reader need not infer it from
            // position.
            XmlHelper.ChildString(eltTransition, "Kind", kind);
            XmlHelper.ChildString(eltTransition, "MatchName", trackEvent.IsVideo() ? "AE.ADBE Cross Dissolve New" : "audio.ConstantPower");
            // The transition refers back to the clip track item it fades.
            AddRef(eltTransition, "ClipTrackItem", itemInfo.eltTrackItem);
        }

        public void AddSequenceMarker(Marker marker)
        {
            // Markers are not written; each is only logged.
            log(string.Format(FcpXExportRes.IgnoreLogMarker, marker.Label, marker.Position));
        }

        public void AddSequenceRegion(Region region)
        {
            // Regions are not written either; each is only logged.
            log(string.Format(FcpXExportRes.IgnoreLogRegion, region.Label, region.Position));
        }

        /// <summary>
        /// Numbers the tracks as the format stacks them: video track 0 at the bottom (the
        /// project's last video track), audio track 0 at the top (its first audio track).
        /// </summary>
        private void OrderTracks()
        {
            foreach (XmlElement tracks in new[] { videoTracks, audioTracks })
            {
                // A group's tracks are told apart by the parent of their reference, then sorted by
                // project track index; video is reversed so its highest-indexed track gets Index
                // 0.
                List<KeyValuePair<int, XmlElement>> inGroup = trackOrder.Where(t => t.Value.ParentNode == tracks).OrderBy(t => t.Key).ToList();
                if (tracks == videoTracks) inGroup.Reverse();
                for (int i = 0; i < inGroup.Count; i++)
                {
                    XmlElement reference = inGroup[i].Value;
                    // AppendChild moves the existing reference to the end, so after the loop the
                    // children follow the new order.
                    tracks.AppendChild(reference);
                    reference.SetAttribute("Index", i.ToString());
                    // Finds the track object by its GUID to write the same Index inside
                    // ClipTrack/Track; video project tracks 0, 1 and 2 get 2, 1 and 0.
                    XmlElement eltTrack = (XmlElement)root.SelectSingleNode("*[@ObjectUID='" + reference.GetAttribute("ObjectURef") + "']");
                    XmlHelper.ChildString(eltTrack["ClipTrack"]["Track"], "Index", i.ToString());
                }
            }
        }

        public void Export()
        {
            // Tracks appear only as events arrive, so numbering waits until all events are added.
            OrderTracks();
            // File.Create overwrites an existing file.
            using (FileStream file = File.Create(outputFile))
            using (GZipStream zip = new GZipStream(file, CompressionMode.Compress))
            using (XmlWriter writer = XmlWriter.Create(zip, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                // The writer, the gzip stream and the file are disposed in that order, which
                // flushes the XML and finishes the gzip data before the file closes; output is
                // indented UTF-8 without a byte order mark.
                doc.WriteTo(writer);
            }
        }
    }
}
