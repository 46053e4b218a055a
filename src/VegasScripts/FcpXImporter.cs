/*
 * Loads an FCPXML document into the given project, building tracks, events, fades, speed, pan/crop
 * and channel choices from it. Import checks the root, finds the resources and the first sequence
 * that has a spine, then ImportFormat sets the project's frame rate, size and field order.
 * CollectSpine sorts the spine's children by lane, and each lane goes through ImportSpine in
 * ascending key order onto a track of its own. frameNum and frameDen are set by ImportFormat and
 * are read by every frame conversion, so the format must be read before any spine is. The assets
 * cache makes each asset id add its media to the pool once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using ScriptPortal.Vegas;
using ProjectInterchange.Resources.FcpXImport;

namespace VegasScripts
{
    /// <summary>
    /// Reads Final Cut Pro X XML (1.2) into the project, the inverse of FcpXExporter and
    /// FcpXSequence: the format, the assets as media, the main spine as track 1 and each lane -n
    /// spine as track n+1, transitions as crossfades, fades, speed, pan/crop and audio channels.
    /// </summary>
    public class FcpXImporter : IImporter
    {
        private Project myProject;
        private LogCallback log;
        private XmlElement eltResources;
        /// <summary>
        /// The project's frame duration as a rational number of seconds: "1001/30000s" gives
        /// frameNum 1001 and frameDen 30000.
        /// </summary>
        private long frameNum, frameDen;
        /// <summary>
        /// Folders passed to VegasCommon.GetImportMediaPath when resolving each asset's src; the
        /// imported file's folder is added first.
        /// </summary>
        private readonly List<string> mediaLocations = new List<string>();
        /// <summary>
        /// Media already added to the pool, keyed by asset id; ids with no asset element are never
        /// stored.
        /// </summary>
        private readonly Dictionary<string, Media> assets = new Dictionary<string, Media>();
        /// <summary>
        /// Spine children keyed by lane: 0 for the main spine, n for a spine with lane="-n".
        /// </summary>
        private readonly Dictionary<int, List<XmlElement>> lanes = new Dictionary<int, List<XmlElement>>();

        public void Import(string fileName, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            myProject = project;
            this.log = log;
            // Relative or moved media can then be looked for beside the FCPXML file.
            mediaLocations.Add(Path.GetDirectoryName(fileName));

            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "fcpxml")
            {
                throw new Exception(string.Format(FcpXImportRes.ErrorNotFcpXml, fileName));
            }
            // The union lets the resources sit under the root or under a project element;
            // SelectSingleNode returns the first match in document order.
            eltResources = (XmlElement)doc.SelectSingleNode("/fcpxml/resources | /fcpxml/project/resources");
            // Only the first sequence in the document that has a spine child is imported.
            XmlElement eltSequence = (XmlElement)doc.SelectSingleNode("//sequence[spine]");
            if (eltResources == null || eltSequence == null)
            {
                throw new Exception(FcpXImportRes.ErrorNoSequence);
            }
            // Has to run before CollectSpine and ImportSpine, because Frames divides by the
            // frameNum it sets.
            ImportFormat(eltSequence);

            CollectSpine(eltSequence["spine"], 0);
            // Ascending keys put lane -1 before lane -2. A positive lane gives a negative key, so
            // it is imported before the main spine, and track order follows this order.
            foreach (int lane in lanes.Keys.OrderBy(l => l))
            {
                ImportSpine(lanes[lane]);
            }
        }

        /// <summary>The sequence's format: frameDuration gives the rate; size and field order.</summary>
        private void ImportFormat(XmlElement eltSequence)
        {
            string formatId = eltSequence.GetAttribute("format");
            // An empty format attribute falls back to FcpXResources.projectFormatId; when no
            // format matches, eltFormat is null and the next check throws.
            XmlElement eltFormat = (XmlElement)eltResources.SelectSingleNode("format[@id='" + (formatId.Length > 0 ? formatId : FcpXResources.projectFormatId) + "']");
            string frameDuration = eltFormat?.GetAttribute("frameDuration");
            if (string.IsNullOrEmpty(frameDuration))
            {
                throw new Exception(FcpXImportRes.ErrorNoFrameDuration);
            }
            ParseRational(frameDuration, out frameNum, out frameDen);
            // Rate is the inverse of the frame duration: 1001/30000s gives 30000 / 1001 ≈ 29.97
            // fps.
            myProject.Video.FrameRate = (double)frameDen / frameNum;
            int size;
            // A width or height that is absent or not an integer leaves the project's current
            // value.
            if (int.TryParse(eltFormat.GetAttribute("width"), out size)) myProject.Video.Width = size;
            if (int.TryParse(eltFormat.GetAttribute("height"), out size)) myProject.Video.Height = size;
            string field = eltFormat.GetAttribute("fieldOrder");
            // Any other value, including an absent attribute, means progressive scan.
            myProject.Video.FieldOrder = field == "upper first" ? VideoFieldOrder.UpperFieldFirst
                : field == "lower first" ? VideoFieldOrder.LowerFieldFirst : VideoFieldOrder.ProgressiveScan;
        }

        /// <summary>"4300/2500s" as 4300 and 2500; "5s" as 5 and 1.</summary>
        private static void ParseRational(string time, out long num, out long den)
        {
            // Every trailing 's' is trimmed and the rest split at '/'. Both parts are parsed as
            // long integers, so a value with a decimal point makes long.Parse throw.
            string[] parts = time.TrimEnd('s').Split('/');
            num = long.Parse(parts[0], CultureInfo.InvariantCulture);
            den = parts.Length > 1 ? long.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
        }

        /// <summary>A time attribute in project frames (0 when absent).</summary>
        private long Frames(XmlElement element, string attribute)
        {
            // GetAttribute gives "" for an absent attribute, which the overload below turns into
            // 0.
            return Frames(element.GetAttribute(attribute));
        }

        /// <summary>A rational time ("N/Ds") in project frames (0 when empty).</summary>
        private long Frames(string time)
        {
            if (time.Length == 0) return 0;
            long num, den;
            ParseRational(time, out num, out den);
            // Seconds num/den divided by the frame duration frameNum/frameDen, rounded to the
            // nearest frame (midpoints to even). At 100/2500s per frame, "4300/2500s" gives
            // 4300·2500 / (2500·100) = 43 frames.
            return (long)Math.Round((double)num * frameDen / ((double)den * frameNum));
        }

        private Timecode Time(long frames)
        {
            return ProjectTimecode.FromFrames(myProject, frames);
        }

        /// <summary>The elements of a spine by lane: the main spine is 0; a lane -n spine is n.</summary>
        private void CollectSpine(XmlElement eltSpine, int lane)
        {
            // The list is created before the loop, so a lane exists even for an empty spine;
            // ImportSpine then adds nothing.
            if (!lanes.ContainsKey(lane)) lanes[lane] = new List<XmlElement>();
            foreach (XmlElement child in eltSpine.ChildNodes.OfType<XmlElement>())
            {
                // Lane spines nested directly in a child are collected first, keyed by the negated
                // lane, so "-2" goes under key 2. A lane that is not an integer makes int.Parse
                // throw.
                foreach (XmlElement laneSpine in child.SelectNodes("spine[@lane]"))
                {
                    CollectSpine(laneSpine, -int.Parse(laneSpine.GetAttribute("lane")));
                }
                // The child keeps its own connected content, such as audio[@lane], which
                // ImportChannels reads later.
                lanes[lane].Add(child);
            }
        }

        /// <summary>
        /// Pairs an event with its element. The placed list mixes these with transition elements in
        /// spine order, so a transition's neighbours are found by index.
        /// </summary>
        private class Placed
        {
            public TrackEvent trackEvent;
            public XmlElement element;
        }

        /// <summary>
        /// Clips are placed at their offset or after the previous one; a gap moves the next
        /// position; a transition overlaps the clips around it, the inverse of how
        /// CreateClipElement split it (the earlier clip gave the floor half, the later the rest).
        /// </summary>
        private void ImportSpine(List<XmlElement> elements)
        {
            // Created on the first clip that can be imported; that clip's kind sets the track's
            // kind. A lane with no importable clip adds no track.
            Track track = null;
            // Frame where the next element without an offset starts.
            long cursor = 0;
            List<object> placed = new List<object>();
            foreach (XmlElement element in elements)
            {
                long position = element.HasAttribute("offset") ? Frames(element, "offset") : cursor;
                long duration = Frames(element, "duration");
                switch (element.Name)
                {
                    case "gap":
                        // A gap only moves the cursor; nothing is placed.
                        cursor = position + duration;
                        break;
                    case "transition":
                        // Transitions are resolved after the loop, because each needs the clip
                        // that follows it.
                        placed.Add(element);
                        break;
                    case "video":
                    case "audio":
                    case "clip":
                    case "ref-clip":
                        // Zero or missing durations are skipped without a log entry and leave the
                        // cursor where it was.
                        if (duration == 0) break;
                        // A clip takes its first video or audio child as the source; video and
                        // audio elements carry the ref themselves.
                        XmlElement source = element.Name == "clip" ? (XmlElement)element.SelectSingleNode("video | audio") : element;
                        // ref-clip elements, clips without a source and refs to unknown assets are
                        // logged and skipped, and the cursor does not move past them.
                        if (element.Name == "ref-clip" || source == null || GetAsset(source.GetAttribute("ref")) == null)
                        {
                            log(string.Format(FcpXImportRes.IgnoreLogElement, element.Name, Time(position)));
                            break;
                        }
                        MediaType type = source.Name == "video" ? MediaType.Video : MediaType.Audio;
                        if (track == null)
                        {
                            // The index Tracks.Count places the new track after all existing ones.
                            track = type == MediaType.Video ? (Track)new VideoTrack(myProject, myProject.Tracks.Count, null) : new AudioTrack(myProject, myProject.Tracks.Count, null);
                            myProject.Tracks.Add(track);
                        }
                        TrackEvent trackEvent = ImportClip(element, source, track, position, duration);
                        // A null event is not recorded, so a transition beside it finds no
                        // neighbour. The cursor still advances below.
                        if (trackEvent != null) placed.Add(new Placed { trackEvent = trackEvent, element = element });
                        cursor = position + duration;
                        break;
                }
            }
            for (int i = 0; i < placed.Count; i++)
            {
                XmlElement transition = placed[i] as XmlElement;
                Placed before = i > 0 ? placed[i - 1] as Placed : null;
                Placed after = i + 1 < placed.Count ? placed[i + 1] as Placed : null;
                // A transition applies only when the entries directly before and after it are
                // placed clips.
                if (transition == null || before == null || after == null) continue;
                long length = Frames(transition, "duration");
                // The earlier clip gets the floor half and the later clip the rest. With length 5,
                // the earlier clip grows 2 frames and the later one starts 3 frames earlier and
                // grows 3, so they overlap by 5.
                long later = length / 2 + length % 2;
                before.trackEvent.Length = Time(before.trackEvent.Length.FrameCount + length / 2);
                after.trackEvent.Start = Time(after.trackEvent.Start.FrameCount - later);
                after.trackEvent.Length = Time(after.trackEvent.Length.FrameCount + later);
                // The take is moved back by the same amount so the later clip's content keeps its
                // timing; it is clamped at 0.
                after.trackEvent.ActiveTake.Offset = Time(Math.Max(after.trackEvent.ActiveTake.Offset.FrameCount - later, 0));
                // Both fades span the whole overlap, which gives the crossfade.
                before.trackEvent.FadeOut.Length = Time(length);
                after.trackEvent.FadeIn.Length = Time(length);
            }
        }

        /// <summary>The media of an asset, its src resolved (asking when the file is missing).</summary>
        private Media GetAsset(string id)
        {
            Media media;
            // A cached id returns at once, so every use of an asset shares one Media.
            if (assets.TryGetValue(id, out media)) return media;
            XmlElement eltAsset = (XmlElement)eltResources.SelectSingleNode("asset[@id='" + id + "']");
            if (eltAsset == null) return null;
            string src = eltAsset.GetAttribute("src");
            Uri uri;
            // An absolute file URI becomes a local path; any other src, including a relative path,
            // is passed on as written.
            string path = Uri.TryCreate(src, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : src;
            media = myProject.MediaPool.AddMedia(VegasCommon.GetImportMediaPath(path, mediaLocations));
            assets[id] = media;
            return media;
        }

        private TrackEvent ImportClip(XmlElement element, XmlElement source, Track track, long position, long duration)
        {
            string assetId = source.GetAttribute("ref");
            Media media = GetAsset(assetId);
            // The asset element is looked up again for its start attribute, which sets the take
            // offset.
            XmlElement eltAsset = (XmlElement)eltResources.SelectSingleNode("asset[@id='" + assetId + "']");
            // The first stream of the track's kind.
            MediaStream stream = track.IsVideo() ? (MediaStream)media.GetVideoStreamByIndex(0) : media.GetAudioStreamByIndex(0);
            // Skips assets without such a stream, and sources whose kind differs from the track's,
            // such as an audio clip in a lane whose track is video.
            if (stream == null || (source.Name == "video") != track.IsVideo())
            {
                log(string.Format(FcpXImportRes.IgnoreLogElement, source.Name, Time(position)));
                return null;
            }
            TrackEvent trackEvent = track.IsVideo()
                ? (TrackEvent)new VideoEvent(myProject, Time(position), Time(duration))
                : new AudioEvent(myProject, Time(position), Time(duration));
            track.Events.Add(trackEvent);
            trackEvent.AddTake(stream, true);
            // The clip's start minus the asset's start, in frames, clamped at 0. At 25 fps, with
            // an asset start of 0 and a clip start of "50/25s", the offset is 50 frames.
            trackEvent.ActiveTake.Offset = Time(Math.Max(Frames(element, "start") - Frames(eltAsset, "start"), 0));

            // Only fadeIn and fadeOut children of the amount param set a fade length; other
            // children are passed over.
            foreach (XmlElement eltFade in element.SelectNodes("adjust-blend/param[@name='amount']/* | adjust-volume/param[@name='amount']/*"))
            {
                Fade fade = eltFade.Name == "fadeIn" ? trackEvent.FadeIn : eltFade.Name == "fadeOut" ? trackEvent.FadeOut : null;
                if (fade != null) fade.Length = Time(Frames(eltFade, "duration"));
            }
            XmlElement[] timePoints = element.SelectNodes("timeMap/timept").Cast<XmlElement>().ToArray();
            // Speed comes from the first two time points only: time 0→100 against value 0→200
            // gives a rate of 2.0. Equal times are skipped, which avoids a zero divisor.
            if (timePoints.Length >= 2 && Frames(timePoints[1], "time") != Frames(timePoints[0], "time"))
            {
                trackEvent.PlaybackRate = (double)(Frames(timePoints[1], "value") - Frames(timePoints[0], "value"))
                    / (Frames(timePoints[1], "time") - Frames(timePoints[0], "time"));
            }
            if (trackEvent.IsVideo())
            {
                ImportPanCrop(element, (VideoEvent)trackEvent);
            }
            else
            {
                ImportChannels(source, (AudioEvent)trackEvent);
            }
            return trackEvent;
        }

        /// <summary>
        /// srcID and srcCh (one-based) of the clip and of its connected lane clips name the
        /// sub-track and the channels in it; the take plays the first of them, in stereo when
        /// there are two or more.
        /// </summary>
        private void ImportChannels(XmlElement source, AudioEvent trackEvent)
        {
            AudioStream stream = (AudioStream)trackEvent.ActiveTake.MediaStream;
            // Filled by GetTrackChannels; only its first subTracks entries are summed below.
            int[] layout = new int[20];
            int subTracks = VegasCommon.GetTrackChannels(stream, layout);
            List<int> channels = new List<int>();
            // The source itself first, then its audio children that have a lane attribute.
            foreach (XmlElement element in new[] { source }.Concat(source.SelectNodes("audio[@lane]").Cast<XmlElement>()))
            {
                int srcID;
                // Elements without an integer srcID add no channels.
                if (!int.TryParse(element.GetAttribute("srcID"), out srcID)) continue;
                int first = 0;
                if (subTracks > 0)
                {
                    // The first channel of sub-track srcID is the sum of the channel counts before
                    // it. Layout {2, 2} with srcID 2 gives 2, so srcCh "1,2" adds channels 2 and
                    // 3.
                    for (int i = 0; i < srcID - 1 && i < subTracks; i++) first += layout[i];
                }
                else
                {
                    // Without a layout each sub-track is one channel, numbered from the stream.
                    first = srcID - 1 - (trackEvent.ActiveTake.Media.Streams.IndexOf(stream) - 1);
                }
                foreach (string ch in element.GetAttribute("srcCh").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // srcCh is one-based; this makes it zero-based within the stream.
                    channels.Add(first + int.Parse(ch.Trim()) - 1);
                }
            }
            // Mono streams, and clips with no usable srcID/srcCh, keep the take's default
            // channels.
            if (channels.Count > 0 && stream.Channels > 1)
            {
                // The lowest listed channel, clamped to 0 … Channels-1.
                int firstChannel = Math.Min(Math.Max(channels.Min(), 0), stream.Channels - 1);
                // Two channels when more than one was listed and a channel follows the first.
                // Channels {2, 3} on a 4-channel stream give SetAudioChannels(2, 2).
                trackEvent.ActiveTake.SetAudioChannels(firstChannel, channels.Count > 1 && firstChannel + 1 < stream.Channels ? 2 : 1);
            }
        }

        private static List<KeyValuePair<string, string>> Keys(XmlElement eltParam)
        {
            // A missing param yields no keys.
            if (eltParam == null) return new List<KeyValuePair<string, string>>();
            string[] values = eltParam.GetAttribute("keyValues").Split(';');
            string[] times = eltParam.GetAttribute("keyTimes").Split(';');
            // Each key time is paired with the value at the same position, and Zip stops at the
            // shorter list. Empty times are dropped, so a param without keyTimes yields no keys.
            return values.Zip(times, (v, t) => new KeyValuePair<string, string>(t, v)).Where(k => k.Key.Length > 0).ToList();
        }

        private static float[] Floats(string text)
        {
            // Space-separated numbers parsed with the invariant culture.
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>A key time (source time) as a frame of the event.</summary>
        private long KeyFrame(XmlElement element, string time)
        {
            // Key times are source times; subtracting the clip's start gives the frame within the
            // event. A start of 50 frames and a key at 75 give frame 25.
            return Frames(time) - Frames(element, "start");
        }

        /// <summary>
        /// adjust-transform (scale, position, rotation) and adjust-crop, the inverse of
        /// FcpXSequence's pan/crop export, as pan/crop keyframes.
        /// </summary>
        private void ImportPanCrop(XmlElement element, VideoEvent trackEvent)
        {
            VideoStream stream = (VideoStream)trackEvent.ActiveTake.MediaStream;
            float mw = stream.Width, mh = stream.Height;
            // Project width over height, used to scale horizontal position and crop values.
            float aspect = (float)myProject.Video.Width / myProject.Video.Height;
            XmlElement transform = element["adjust-transform"];
            if (transform != null)
            {
                trackEvent.VideoMotion.ScaleToFill = true;
                // Position values keyed by key time; scale keys drive the frames, and a scale key
                // without a matching position uses 0 0.
                Dictionary<string, string> positions = Keys((XmlElement)transform.SelectSingleNode("param[@name='position']")).ToDictionary(k => k.Key, k => k.Value);
                foreach (KeyValuePair<string, string> key in Keys((XmlElement)transform.SelectSingleNode("param[@name='scale']")))
                {
                    float[] scale = Floats(key.Value);
                    float[] position = positions.ContainsKey(key.Key) ? Floats(positions[key.Key]) : new float[] { 0, 0 };
                    // The shown area is the media size divided by the scale, so a scale of 2 shows
                    // half the width and height.
                    float width = mw / scale[0], height = mh / scale[1];
                    // Position is in percent of the shown size, with x also divided by the aspect.
                    // For 1920-wide media, scale 1, x 10 and a 16:9 project: cx = 960 - 0.1 · 1920
                    // / 1.778 = 852.
                    float cx = mw / 2 - position[0] / 100 * width / aspect, cy = mh / 2 + position[1] / 100 * height;
                    Fcp7Importer.SetFrame(trackEvent, KeyFrame(element, key.Key), cx, cy, width, height);
                }
                foreach (KeyValuePair<string, string> key in Keys((XmlElement)transform.SelectSingleNode("param[@name='rotation']")))
                {
                    // Degrees become radians by dividing by 180/π, applied to the keyframe
                    // GetKeyframeIndex gives for that frame.
                    trackEvent.VideoMotion.Keyframes[VegasCommon.GetKeyframeIndex(trackEvent, KeyFrame(element, key.Key))].Rotation = Floats(key.Value)[0] / 57.2957795;
                }
            }
            XmlElement rect = (XmlElement)element.SelectSingleNode("adjust-crop/trim-rect");
            if (rect != null)
            {
                // Set after the transform block, so a clip with both transform and crop ends with
                // ScaleToFill false.
                trackEvent.VideoMotion.ScaleToFill = false;
                Func<string, Dictionary<string, string>> side = name => Keys((XmlElement)rect.SelectSingleNode("param[@name='" + name + "']")).ToDictionary(k => k.Key, k => k.Value);
                Dictionary<string, string> left = side("left"), right = side("right"), top = side("top"), bottom = side("bottom");
                // Times come from left; when right, top or bottom lacks the same time, the
                // dictionary lookup throws KeyNotFoundException.
                foreach (string time in left.Keys)
                {
                    float l = Floats(left[time])[0], r = Floats(right[time])[0], t = Floats(top[time])[0], b = Floats(bottom[time])[0];
                    // Crop percentages become a smaller frame: left = right = 10 with aspect 1.778
                    // give scaleX = 20/177.8 ≈ 0.112, so the width is 0.888 · mw with the centre
                    // unmoved.
                    float scaleX = (l + r) / (100 * aspect), centerX = (l - r) / (200 * aspect);
                    // top 10, bottom 0 give scaleY 0.1 and centerY 0.05, so the height is 0.9 · mh
                    // and the centre 0.55 · mh.
                    float scaleY = (t + b) / 100, centerY = (t - b) / 200;
                    Fcp7Importer.SetFrame(trackEvent, KeyFrame(element, time), mw / 2 + centerX * mw, mh / 2 + centerY * mh, mw * (1 - scaleX), mh * (1 - scaleY));
                }
            }
        }
    }
}
