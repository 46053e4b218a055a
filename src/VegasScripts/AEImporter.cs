/*
 * Reads a Premiere Pro project into the project by loading it as one XmlDocument and indexing
 * every root object by its ID. Import checks the document element and builds that index. It then
 * imports the root bin's tree of bins and clip items, and after that the first sequence's tracks.
 * Media are cached by reference, so bins and track items share one Media. Each imported clip track
 * item is recorded so that transitions read later on the same track can set its fades, and
 * GroupIDs collect linked items into groups. Times are converted to whole frames of the sequence's
 * frame duration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using ScriptPortal.Vegas;
using ProjectInterchange.Resources.AEImport;

namespace VegasScripts
{
    /// <summary>
    /// Reads a Premiere Pro project (gzip-compressed XML, or the same XML plain) into the project:
    /// the media in their bins, then the first sequence's tracks, an event per clip track item,
    /// levels from the component chains, fades from the transitions and linked items grouped.
    /// </summary>
    public class AEImporter : IImporter
    {
        private Project myProject;
        private LogCallback log;
        /// <summary>
        /// Ticks of one sequence frame; ImportSequence sets this before any time is converted.
        /// </summary>
        private long frameTicks;
        /// <summary>
        /// Passed to GetImportMediaPath; Import adds the project file's folder.
        /// </summary>
        private readonly List<string> mediaLocations = new List<string>();
        /// <summary>
        /// Every root object by key: "#" plus its integer ObjectID, or its ObjectUID when it has
        /// none; the prefix keeps the two kinds of ID apart.
        /// </summary>
        private readonly Dictionary<string, XmlElement> objects = new Dictionary<string, XmlElement>();
        /// <summary>
        /// Media already added, keyed by the text of the reference that names the media object.
        /// </summary>
        private readonly Dictionary<string, Media> media = new Dictionary<string, Media>();
        /// <summary>
        /// One event group per GroupID.
        /// </summary>
        private readonly Dictionary<string, TrackEventGroup> groups = new Dictionary<string, TrackEventGroup>();
        /// <summary>
        /// Clip track item element mapped to the event made from it, read by ImportTransition.
        /// </summary>
        private readonly Dictionary<XmlElement, TrackEvent> trackItems = new Dictionary<XmlElement, TrackEvent>();

        public void Import(string fileName, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            myProject = project;
            this.log = log;
            mediaLocations.Add(Path.GetDirectoryName(fileName));

            XmlDocument doc = Load(fileName);
            // A document whose root element is not PremiereData is rejected.
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "PremiereData")
            {
                throw new Exception(string.Format(AEImportRes.ErrorNotProject, fileName));
            }
            foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                string id = element.GetAttribute("ObjectID");
                // A later object with the same key replaces an earlier one.
                objects[id.Length > 0 ? "#" + id : element.GetAttribute("ObjectUID")] = element;
            }
            // Only the first Sequence object that has TrackGroups is imported.
            XmlElement eltSequence = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "Sequence" && e["TrackGroups"] != null);
            if (eltSequence == null)
            {
                throw new Exception(AEImportRes.ErrorNoSequence);
            }

            // The Project object is the first root child with an ObjectID that holds a
            // RootProjectItem reference; resolving that reference gives the root bin item.
            XmlElement eltRoot = Resolve((XmlElement)doc.DocumentElement.SelectSingleNode("*[@ObjectID]/RootProjectItem"));
            if (eltRoot != null)
            {
                // Bins come before the sequence, so media are added in bin order and track items
                // reuse them from the cache.
                ImportBin(eltRoot, project.MediaPool.RootMediaBin);
            }
            ImportSequence(eltSequence);
        }

        /// <summary>The file's XML, gunzipped when it is compressed.</summary>
        private static XmlDocument Load(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream file = File.OpenRead(fileName))
            {
                // The first two bytes decide: 0x1f 0x8b is the gzip signature; in either case the
                // stream is rewound before loading.
                bool gzip = file.ReadByte() == 0x1f && file.ReadByte() == 0x8b;
                file.Position = 0;
                try
                {
                    doc.Load(gzip ? new GZipStream(file, CompressionMode.Decompress) : file);
                }
                catch (XmlException)
                {
                    // Malformed XML reports the file as not a project.
                    throw new Exception(string.Format(AEImportRes.ErrorNotProject, fileName));
                }
            }
            return doc;
        }

        /// <summary>The object a reference (ObjectRef or ObjectURef) names, or null.</summary>
        private XmlElement Resolve(XmlNode reference)
        {
            XmlElement element = reference as XmlElement;
            if (element == null) return null;
            XmlElement target;
            // ObjectRef takes priority and gets the "#" prefix used when indexing; otherwise
            // ObjectURef is the key.
            string key = element.HasAttribute("ObjectRef") ? "#" + element.GetAttribute("ObjectRef") : element.GetAttribute("ObjectURef");
            return objects.TryGetValue(key, out target) ? target : null;
        }

        private static long Number(XmlNode node)
        {
            long value;
            // A missing node, or text that is not a whole number, gives 0.
            return node != null && long.TryParse(node.InnerText.Trim(), out value) ? value : 0;
        }

        private Timecode Time(long ticks)
        {
            // Ticks become the nearest whole frame of frameTicks; at 25 fps 254016000000 ticks are
            // 25 frames, and an exact half rounds to even, so 12.5 frames give 12.
            return ProjectTimecode.FromFrames(myProject, (long)Math.Round((double)ticks / frameTicks));
        }

        /// <summary>Bins become media bins; each clip project item's media file joins the pool.</summary>
        private void ImportBin(XmlElement eltBin, MediaBin bin)
        {
            foreach (XmlElement item in eltBin.SelectNodes("ProjectItemContainer/Items/*"))
            {
                XmlElement target = Resolve(item);
                // Unresolved references are skipped.
                if (target == null) continue;
                if (target.Name == "BinProjectItem")
                {
                    // A bin without a name becomes an unnamed media bin, and its items are
                    // imported into it recursively.
                    MediaBin subBin = new MediaBin(myProject, target.SelectSingleNode("ProjectItem/Name")?.InnerText ?? "");
                    bin.Add(subBin);
                    ImportBin(target, subBin);
                }
                else if (target.Name == "ClipProjectItem")
                {
                    XmlElement masterClip = Resolve(target["MasterClip"]);
                    // The media comes only from the master clip's first stream clip.
                    XmlElement clip = masterClip == null ? null : Resolve(masterClip.SelectSingleNode("Clips/*"));
                    Media added = clip == null ? null : GetMedia(clip);
                    // The root bin is left alone, and a bin takes a given media only once.
                    if (added != null && bin != myProject.MediaPool.RootMediaBin && !bin.Contains(added))
                    {
                        bin.Add(added);
                    }
                }
            }
        }

        /// <summary>The media a clip plays: its source's media file, resolved (asking when missing).</summary>
        private Media GetMedia(XmlElement clip)
        {
            XmlElement source = Resolve(clip.SelectSingleNode("Clip/Source"));
            XmlNode mediaRef = source?.SelectSingleNode("MediaSource/Media");
            XmlElement eltMedia = Resolve(mediaRef);
            if (eltMedia == null) return null;
            // Cached by the reference text, so each distinct reference to a media object adds its
            // file once.
            string key = ((XmlElement)mediaRef).GetAttribute("ObjectURef") + ((XmlElement)mediaRef).GetAttribute("ObjectRef");
            Media found;
            if (media.TryGetValue(key, out found)) return found;
            // ActualMediaFilePath is preferred over FilePath; with neither, or an empty path,
            // there is no media.
            string path = (eltMedia["ActualMediaFilePath"] ?? eltMedia["FilePath"])?.InnerText;
            if (string.IsNullOrEmpty(path)) return null;
            // The path is resolved against mediaLocations before the media are added to the pool.
            found = myProject.MediaPool.AddMedia(VegasCommon.GetImportMediaPath(path, mediaLocations));
            media[key] = found;
            return found;
        }

        private void ImportSequence(XmlElement eltSequence)
        {
            XmlElement videoGroup = null, audioGroup = null;
            foreach (XmlElement pair in eltSequence.SelectNodes("TrackGroups/TrackGroup"))
            {
                XmlElement group = Resolve(pair["Second"]);
                // The first group of each kind is kept.
                if (group?.Name == "VideoTrackGroup") videoGroup = videoGroup ?? group;
                if (group?.Name == "AudioTrackGroup") audioGroup = audioGroup ?? group;
            }
            frameTicks = Number(videoGroup?.SelectSingleNode("TrackGroup/FrameRate"));
            // A missing or non-positive frame duration falls back to the project's current frame
            // rate.
            if (frameTicks <= 0)
            {
                frameTicks = AEExporter.FrameTicks(myProject.Video.FrameRate);
            }
            // The project takes the sequence's rate, so 10160640000 ticks per frame give 25 fps.
            myProject.Video.FrameRate = (double)AEExporter.TicksPerSecond / frameTicks;
            string[] rect = (videoGroup?["FrameRect"]?.InnerText ?? "").Split(',');
            // FrameRect holds four numbers; width is the third minus the first and height the
            // fourth minus the second.
            if (rect.Length == 4)
            {
                myProject.Video.Width = int.Parse(rect[2]) - int.Parse(rect[0]);
                myProject.Video.Height = int.Parse(rect[3]) - int.Parse(rect[1]);
            }

            // Video track 0 is the bottom of the stack, so the top track comes first here.
            foreach (XmlElement track in Tracks(videoGroup).Reverse())
            {
                // Each new track is inserted at the end of the track list, so video Indexes 0, 1
                // and 2 become project tracks in the order 2, 1, 0, with audio after all video.
                ImportTrack(track, new VideoTrack(myProject, myProject.Tracks.Count, null));
            }
            foreach (XmlElement track in Tracks(audioGroup))
            {
                ImportTrack(track, new AudioTrack(myProject, myProject.Tracks.Count, null));
            }
        }

        private IEnumerable<XmlElement> Tracks(XmlElement group)
        {
            if (group == null) return Enumerable.Empty<XmlElement>();
            // Track references are ordered by Index, a missing one counting as 0, and unresolved
            // ones are dropped.
            return group.SelectNodes("TrackGroup/Tracks/*").Cast<XmlElement>()
                .OrderBy(t => Number(t.Attributes["Index"])).Select(Resolve).Where(t => t != null);
        }

        private void ImportTrack(XmlElement eltTrack, Track track)
        {
            // The track joins the project before its events are added.
            myProject.Tracks.Add(track);
            XmlElement clipTrack = eltTrack["ClipTrack"];
            // Only the exact text TRUE counts as muted.
            track.Mute = clipTrack?.SelectSingleNode("Track/IsMuted")?.InnerText == "TRUE";
            double volume;
            if (track.IsAudio() && double.TryParse(clipTrack?.SelectSingleNode("Track/Volume")?.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out volume))
            {
                ((AudioTrack)track).Volume = volume;
            }
            // Clip items come first because transitions look up the events these create; a
            // transition whose item was not imported is skipped.
            foreach (XmlElement reference in clipTrack.SelectNodes("ClipItems/TrackItems/*"))
            {
                XmlElement item = Resolve(reference);
                if (item != null) ImportTrackItem(item, track);
            }
            foreach (XmlElement reference in clipTrack.SelectNodes("TransitionItems/TrackItems/*"))
            {
                XmlElement transition = Resolve(reference);
                if (transition != null) ImportTransition(transition);
            }
        }

        private void ImportTrackItem(XmlElement item, Track track)
        {
            XmlElement eltTrackItem = (XmlElement)item.SelectSingleNode("ClipTrackItem/TrackItem");
            XmlElement subClip = Resolve(item.SelectSingleNode("ClipTrackItem/SubClip"));
            XmlElement clip = subClip == null ? null : Resolve(subClip["Clip"]);
            Media itemMedia = clip == null ? null : GetMedia(clip);
            // The track kind decides the stream: the first video stream for a video track,
            // otherwise the first audio stream.
            MediaStream stream = itemMedia == null ? null : track.IsVideo() ? (MediaStream)itemMedia.GetVideoStreamByIndex(0) : itemMedia.GetAudioStreamByIndex(0);
            Timecode start = Time(Number(eltTrackItem?["Start"]));
            Timecode end = Time(Number(eltTrackItem?["End"]));
            // An item without a usable stream, or whose frame-rounded end is not after its start,
            // is logged and skipped.
            if (stream == null || end <= start)
            {
                log(string.Format(AEImportRes.IgnoreLogTrackItem, item.Name, start, track.DisplayIndex));
                return;
            }
            TrackEvent trackEvent = track.IsVideo()
                ? (TrackEvent)new VideoEvent(myProject, start, end - start)
                : new AudioEvent(myProject, start, end - start);
            track.Events.Add(trackEvent);
            trackEvent.AddTake(stream, true);
            // The clip's InPoint becomes the take offset, rounded to frames.
            trackEvent.ActiveTake.Offset = Time(Number(clip.SelectSingleNode("Clip/InPoint")));
            trackEvent.Mute = eltTrackItem["IsMuted"]?.InnerText == "TRUE";
            double speed;
            // Only a positive speed replaces the event's playback rate.
            if (double.TryParse(clip["PlaybackSpeed"]?.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out speed) && speed > 0)
            {
                trackEvent.PlaybackRate = speed;
            }
            AudioStream audio = stream as AudioStream;
            if (audio != null && clip["FirstChannel"] != null && audio.Channels > 1)
            {
                // The first channel is clamped to the last channel, and two channels are taken
                // only when ChannelCount exceeds 1 and a second channel exists; a 4-channel stream
                // with FirstChannel 3 and ChannelCount 2 gives channel 3 alone.
                int first = (int)Math.Min(Number(clip["FirstChannel"]), audio.Channels - 1);
                trackEvent.ActiveTake.SetAudioChannels(first, Number(clip["ChannelCount"]) > 1 && first + 1 < audio.Channels ? 2 : 1);
            }
            // Recorded for ImportTransition.
            trackItems[item] = trackEvent;

            // Items that share a GroupID join the same event group.
            XmlElement link = (XmlElement)item.SelectSingleNode("ClipTrackItem/Link[@GroupID]");
            if (link != null)
            {
                TrackEventGroup group;
                if (!groups.TryGetValue(link.GetAttribute("GroupID"), out group))
                {
                    group = new TrackEventGroup();
                    groups[link.GetAttribute("GroupID")] = group;
                }
                group.Add(trackEvent);
            }
            XmlElement chain = Resolve(item.SelectSingleNode("ClipTrackItem/ComponentOwner/Components"));
            if (chain != null)
            {
                // Each resolvable component of the chain is applied in order.
                foreach (XmlElement component in chain.SelectNodes("ComponentChain/Components/*").Cast<XmlNode>().Select(Resolve).Where(c => c != null))
                {
                    ImportComponent(component, trackEvent);
                }
            }
        }

        /// <summary>
        /// Opacity and volume: the static level becomes the event's gain and keyframes, divided by
        /// it, the track envelope; other components are logged.
        /// </summary>
        private void ImportComponent(XmlElement component, TrackEvent trackEvent)
        {
            string name = component.SelectSingleNode("Component/DisplayName")?.InnerText;
            // Opacity counts only on video events and Volume only on audio ones; any other pairing
            // is logged and skipped.
            bool opacity = name == "Opacity" && trackEvent.IsVideo();
            if (!opacity && !(name == "Volume" && trackEvent.IsAudio()))
            {
                log(string.Format(AEImportRes.IgnoreLogComponent, name, trackEvent.Start, trackEvent.Track.DisplayIndex));
                return;
            }
            XmlElement param = Resolve(component.SelectSingleNode("Component/Params/*"));
            if (param == null) return;
            // Opacity is stored as a percentage, so its values are divided by 100; volume is
            // already a factor.
            double scale = opacity ? 100.0 : 1.0;
            string startKeyframe = param["StartKeyframe"]?.InnerText ?? "";
            string[] startParts = startKeyframe.Split(',');
            double level;
            // StartKeyframe may be a bare value or a ticks,value pair, and the part after the
            // first comma is the level; unparsable text gives a level of 1 after scaling.
            if (!double.TryParse(startParts.Length > 1 ? startParts[1] : startParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out level))
            {
                level = scale;
            }
            // Keyframes arrive as ticks,value pairs separated by semicolons; each becomes the
            // nearest frame and a scaled value, so opacity "101606400000,50" at 25 fps gives frame
            // 10 at 0.5.
            Fcp7Importer.ApplyLevels(trackEvent, opacity ? EnvelopeType.Fade : EnvelopeType.Volume, level / scale,
                (param["Keyframes"]?.InnerText ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split(','))
                .Select(parts => new KeyValuePair<long, double>((long)Math.Round(double.Parse(parts[0], CultureInfo.InvariantCulture) / frameTicks),
                    double.Parse(parts[1], CultureInfo.InvariantCulture) / scale)));
        }

        /// <summary>A transition at an item's start is its fade-in; at its end, its fade-out.</summary>
        private void ImportTransition(XmlElement transition)
        {
            XmlElement eltTrackItem = (XmlElement)transition.SelectSingleNode("TransitionTrackItem/TrackItem");
            XmlElement item = Resolve(transition["ClipTrackItem"]);
            TrackEvent trackEvent;
            // The transition needs its own track item and the event of an imported clip item;
            // otherwise it is ignored.
            if (eltTrackItem == null || item == null || !trackItems.TryGetValue(item, out trackEvent)) return;
            Timecode start = Time(Number(eltTrackItem["Start"]));
            // The length is the difference of the frame-rounded end and start.
            Timecode length = Time(Number(eltTrackItem["End"])) - start;
            // Kind decides when present; without it, a transition starting exactly at the event's
            // start is a fade-in and any other is a fade-out.
            bool fadeIn = transition["Kind"] != null ? transition["Kind"].InnerText == "FadeIn" : start.Nanos == trackEvent.Start.Nanos;
            (fadeIn ? trackEvent.FadeIn : trackEvent.FadeOut).Length = length;
        }
    }
}
