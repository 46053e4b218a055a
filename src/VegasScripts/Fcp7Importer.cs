/*
 * Builds the current project from a Final Cut Pro 7 xmeml file. Import checks the root element and
 * picks the first sequence that has media. It sets the project format from that sequence, then
 * builds media bins from the project's children, then appends the video tracks and then the audio
 * tracks, and finally adds the sequence markers. Each track places its clipitems as events, turns
 * transitionitems into fades on neighbouring events, and maps filters onto gain, envelopes,
 * playback rate and pan/crop keyframes. All helpers share myProject, through which frame counts
 * become timecodes, and the files cache, so a file element repeated by id resolves to one Media.
 * ImportFormat must run before any event is placed, because Time counts frames at the project rate
 * it sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using ScriptPortal.Vegas;
using ProjectInterchange.Resources.Fcp7Import;

namespace VegasScripts
{
    /// <summary>
    /// Reads a Final Cut Pro 7 XML (xmeml) file into the project, the inverse of Fcp7Exporter:
    /// media in their bins, the sequence format, a track per XML track, an event per clipitem,
    /// transitions as fades, filters as levels, envelopes, speed and pan/crop, and markers.
    /// </summary>
    public class Fcp7Importer : IImporter
    {
        /// <summary>
        /// Set by Import; every frame-to-timecode conversion and every new track, event, bin and
        /// marker goes through it.
        /// </summary>
        private Project myProject;
        private LogCallback log;
        /// <summary>
        /// Each Import call appends the XML file's folder; the list is handed to
        /// VegasCommon.GetImportMediaPath whenever a pathurl is resolved.
        /// </summary>
        private readonly List<string> mediaLocations = new List<string>();
        /// <summary>
        /// Keyed by the file element's id attribute, so every clip that names the same id gets the
        /// same Media instead of adding the file to the pool again.
        /// </summary>
        private readonly Dictionary<string, Media> files = new Dictionary<string, Media>();

        public void Import(string fileName, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            myProject = project;
            this.log = log;
            // Path.GetDirectoryName of the XML path, so media can be looked up beside the XML
            // file.
            mediaLocations.Add(Path.GetDirectoryName(fileName));

            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            // A file whose root is not xmeml throws before the project is touched.
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "xmeml")
            {
                throw new Exception(string.Format(Fcp7ImportRes.ErrorNotXmeml, fileName));
            }
            // The XPath takes the first sequence in document order, at any depth, that has a media
            // child; any other sequences are ignored.
            XmlElement eltSequence = (XmlElement)doc.SelectSingleNode("//sequence[media]");
            if (eltSequence == null)
            {
                throw new Exception(Fcp7ImportRes.ErrorNoSequence);
            }

            // Must come first: Time converts frames with the project frame rate, which
            // ImportFormat sets from the sequence's rate.
            ImportFormat(eltSequence);
            // Only bins directly under /xmeml/project/children are imported; a sequence-only file
            // skips this and its media are added as clips are placed.
            XmlElement eltChildren = (XmlElement)doc.SelectSingleNode("/xmeml/project/children");
            if (eltChildren != null)
            {
                ImportBin(eltChildren, project.MediaPool.RootMediaBin);
            }
            foreach (XmlElement eltTrack in eltSequence.SelectNodes("media/video/track"))
            {
                // The new track's index is the current track count, so tracks append after
                // existing ones, video tracks in XML order before all audio tracks.
                ImportTrack(eltTrack, new VideoTrack(project, project.Tracks.Count, null));
            }
            foreach (XmlElement eltTrack in eltSequence.SelectNodes("media/audio/track"))
            {
                ImportTrack(eltTrack, new AudioTrack(project, project.Tracks.Count, null));
            }
            foreach (XmlElement eltMarker in eltSequence.SelectNodes("marker"))
            {
                // Sequence markers are passed with no media, so they become project markers or
                // regions.
                ImportMarker(eltMarker, null);
            }
        }

        /// <summary>
        /// Reads a direct child element as a whole frame count; a missing element or unparsable
        /// text gives the fallback, so ImportTrack's fallback of -1 treats a missing start or end
        /// the same as an explicit -1.
        /// </summary>
        private static long Frames(XmlElement parent, string name, long fallback = 0)
        {
            XmlElement element = parent[name];
            long value;
            return element != null && long.TryParse(element.InnerText.Trim(), out value) ? value : fallback;
        }

        private static double Number(XmlNode node, double fallback)
        {
            double value;
            // Parses with the invariant culture, so "29.97" reads the same under any system
            // locale; a null node or bad text gives the fallback.
            return node != null && double.TryParse(node.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>timebase, made fractional (x1000/1001) when ntsc is TRUE.</summary>
        private static double FrameRate(XmlElement eltRate)
        {
            // A missing rate or timebase defaults to 30. Example: timebase 30 with ntsc TRUE gives
            // 30 x 1000 / 1001 = 29.97003.
            double timebase = Number(eltRate?["timebase"], 30);
            bool ntsc = eltRate?["ntsc"] != null && eltRate["ntsc"].InnerText.Trim().ToUpper() == "TRUE";
            return ntsc ? timebase * 1000.0 / 1001.0 : timebase;
        }

        private Timecode Time(long frames)
        {
            // Frame counts are read at the project's frame rate, so every XML frame value assumes
            // the sequence rate that ImportFormat applied.
            return ProjectTimecode.FromFrames(myProject, frames);
        }

        private void ImportFormat(XmlElement eltSequence)
        {
            myProject.Video.FrameRate = FrameRate(eltSequence["rate"]);
            XmlElement eltSample = (XmlElement)eltSequence.SelectSingleNode("media/video/format/samplecharacteristics");
            if (eltSample != null)
            {
                // A missing width or height keeps the project's current value, since that value is
                // the fallback; fractional text is truncated by the cast.
                myProject.Video.Width = (int)Number(eltSample["width"], myProject.Video.Width);
                myProject.Video.Height = (int)Number(eltSample["height"], myProject.Video.Height);
                // Compared exactly and case-sensitively; any other text, including a missing
                // element, gives progressive scan.
                string field = eltSample["fielddominance"]?.InnerText;
                myProject.Video.FieldOrder = field == "upper" ? VideoFieldOrder.UpperFieldFirst
                    : field == "lower" ? VideoFieldOrder.LowerFieldFirst : VideoFieldOrder.ProgressiveScan;
            }
            if (eltSequence["name"] != null)
            {
                myProject.Summary.Title = eltSequence["name"].InnerText;
            }
        }

        /// <summary>Bins become media bins; the files of their clips are added to them.</summary>
        private void ImportBin(XmlElement eltChildren, MediaBin bin)
        {
            // Only element children are visited, so whitespace and comment nodes are skipped.
            foreach (XmlElement child in eltChildren.ChildNodes.OfType<XmlElement>())
            {
                if (child.Name == "bin")
                {
                    MediaBin subBin = new MediaBin(myProject, child["name"]?.InnerText ?? "");
                    bin.Add(subBin);
                    if (child["children"] != null)
                    {
                        // Recurses so nested bins are rebuilt under their parent bin.
                        ImportBin(child["children"], subBin);
                    }
                }
                else if (child.Name == "clip")
                {
                    Media first = null;
                    // Any descendant file that carries a pathurl is taken, so files nested under
                    // media/video/track and media/audio/track are both found; id-only references
                    // are skipped here.
                    foreach (XmlElement eltFile in child.SelectNodes(".//file[pathurl]"))
                    {
                        Media media = GetMedia(eltFile);
                        // The first resolved media keeps the clip's markers below.
                        first = first ?? media;
                        // Media reaching the root bin stay there only through the pool; the
                        // Contains check stops a file used twice in one bin from being added
                        // twice.
                        if (media != null && bin != myProject.MediaPool.RootMediaBin && !bin.Contains(media))
                        {
                            bin.Add(media);
                        }
                    }
                    foreach (XmlElement eltMarker in child.SelectNodes("marker"))
                    {
                        // Clip markers belong to the first file's media; a clip with no resolved
                        // file loses its markers.
                        if (first != null) ImportMarker(eltMarker, first);
                    }
                }
            }
        }

        /// <summary>
        /// The media of a file element: a full description is resolved (asking when the file is
        /// missing) and remembered by id; a reference by id alone finds it.
        /// </summary>
        private Media GetMedia(XmlElement eltFile)
        {
            string id = eltFile.GetAttribute("id");
            Media media;
            // A cache hit returns the Media already added, without resolving the path again.
            if (files.TryGetValue(id, out media))
            {
                return media;
            }
            if (eltFile["pathurl"] == null)
            {
                // An id-only file element is resolved by searching the whole document for the
                // element with the same id that has a pathurl; if there is none, null is returned
                // and the caller logs and skips the clip.
                XmlElement full = (XmlElement)eltFile.OwnerDocument.SelectSingleNode("//file[@id='" + id + "' and pathurl]");
                if (full == null) return null;
                eltFile = full;
            }
            string path = VegasCommon.GetImportMediaPath(LocalPath(eltFile["pathurl"].InnerText.Trim()), mediaLocations);
            media = myProject.MediaPool.AddMedia(path);
            // Cached only after a successful AddMedia, under the element's id.
            files[id] = media;
            return media;
        }

        /// <summary>file://localhost/C:/a.mov gives C:/a.mov; file://localhost/Users/a.mov gives /Users/a.mov.</summary>
        private static string LocalPath(string pathurl)
        {
            string path = Regex.Replace(pathurl, "^file://(localhost)?", "", RegexOptions.IgnoreCase);
            // Leading slashes followed by a drive letter and a colon, either literal or
            // percent-encoded as %3A, mark a Windows path. Its slashes are trimmed: /C:/a.mov
            // gives C:/a.mov.
            if (Regex.IsMatch(path, "^/+[A-Za-z](:|%3[Aa])"))
            {
                return path.TrimStart('/');
            }
            return "/" + path.TrimStart('/');
        }

        /// <summary>
        /// Records a placed clip, with openStart and openEnd noting that its XML start or end was
        /// -1, so the fade pass can tell which edges were taken from a transition.
        /// </summary>
        private class ClipEdge
        {
            public XmlElement element;
            public TrackEvent trackEvent;
            public bool openStart;
            public bool openEnd;
        }

        /// <summary>
        /// An event per clipitem; a -1 edge takes the adjoining transition's edge, and each
        /// transition becomes the fades of the clips that meet in it.
        /// </summary>
        private void ImportTrack(XmlElement eltTrack, Track track)
        {
            // The track is added to the project before its events, because events are added
            // through track.Events.
            myProject.Tracks.Add(track);
            if (eltTrack["enabled"] != null && eltTrack["enabled"].InnerText.Trim().ToUpper() == "FALSE")
            {
                track.Mute = true;
            }
            // Only clipitems and transitionitems are kept, in document order; a clip's neighbours
            // are looked up by position in this filtered list.
            List<XmlElement> items = eltTrack.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "clipitem" || e.Name == "transitionitem").ToList();
            // Holds one entry per items entry at the same index: the XmlElement for a transition,
            // a ClipEdge for a clip.
            List<object> placed = new List<object>();
            for (int i = 0; i < items.Count; i++)
            {
                XmlElement item = items[i];
                if (item.Name == "transitionitem")
                {
                    placed.Add(item);
                    continue;
                }
                long start = Frames(item, "start", -1);
                long end = Frames(item, "end", -1);
                bool openStart = start < 0, openEnd = end < 0;
                // An open edge borrows the adjoining transition's edge. Example: a clip with start
                // -1 after a transition from 100 to 130 starts at 100, overlapping it. An open
                // edge with no adjoining transition stays -1, and ImportClipItem rejects the clip.
                if (openStart && i > 0 && items[i - 1].Name == "transitionitem") start = Frames(items[i - 1], "start");
                if (openEnd && i + 1 < items.Count && items[i + 1].Name == "transitionitem") end = Frames(items[i + 1], "end");
                TrackEvent trackEvent = ImportClipItem(item, track, start, end);
                // Added even when trackEvent is null, so indices stay aligned with items for the
                // neighbour lookups below.
                placed.Add(new ClipEdge { element = item, trackEvent = trackEvent, openStart = openStart, openEnd = openEnd });
            }
            for (int i = 0; i < placed.Count; i++)
            {
                XmlElement transition = placed[i] as XmlElement;
                if (transition == null) continue;
                // The fade length is the transition's span: from 100 to 130 gives 30 frames.
                Timecode length = Time(Frames(transition, "end") - Frames(transition, "start"));
                ClipEdge before = i > 0 ? placed[i - 1] as ClipEdge : null;
                ClipEdge after = i + 1 < placed.Count ? placed[i + 1] as ClipEdge : null;
                // The following clip fades in when its start was taken from this transition or it
                // starts exactly at the transition's start frame.
                if (after?.trackEvent != null && (after.openStart || after.trackEvent.Start.FrameCount == Frames(transition, "start")))
                {
                    after.trackEvent.FadeIn.Length = length;
                }
                // The preceding clip fades out when its end was taken from this transition or it
                // ends exactly at the transition's end frame.
                if (before?.trackEvent != null && (before.openEnd || before.trackEvent.End.FrameCount == Frames(transition, "end")))
                {
                    before.trackEvent.FadeOut.Length = length;
                }
            }
        }

        private TrackEvent ImportClipItem(XmlElement item, Track track, long start, long end)
        {
            XmlElement eltFile = item["file"];
            Media media = eltFile == null ? null : GetMedia(eltFile);
            // Uses the media's first video or first audio stream, chosen by the kind of track.
            MediaStream stream = media == null ? null : track.IsVideo() ? (MediaStream)media.GetVideoStreamByIndex(0) : media.GetAudioStreamByIndex(0);
            // No usable stream, an unresolved start, or an end not after the start means the clip
            // is logged with its start and track, then skipped with null.
            if (stream == null || start < 0 || end <= start)
            {
                log(string.Format(Fcp7ImportRes.IgnoreLogClipItem, item["name"]?.InnerText, start, track.DisplayIndex));
                return null;
            }
            TrackEvent trackEvent = track.IsVideo()
                ? (TrackEvent)new VideoEvent(myProject, Time(start), Time(end - start))
                : new AudioEvent(myProject, Time(start), Time(end - start));
            track.Events.Add(trackEvent);
            trackEvent.AddTake(stream, true);
            // The clip's in point becomes the take offset; a missing in reads 0, and a negative
            // one is raised to 0.
            trackEvent.ActiveTake.Offset = Time(Math.Max(Frames(item, "in"), 0));
            if (item["enabled"] != null && item["enabled"].InnerText.Trim().ToUpper() == "FALSE")
            {
                trackEvent.Mute = true;
            }
            AudioStream audio = stream as AudioStream;
            XmlNode trackIndex = item.SelectSingleNode("sourcetrack/trackindex");
            // sourcetrack/trackindex is 1-based and picks one channel of a multichannel audio
            // stream. Example: trackindex 2 on a stereo file gives channel 1; a trackindex of 5 is
            // clamped to 1.
            if (audio != null && audio.Channels > 1 && trackIndex != null)
            {
                int channel = (int)Number(trackIndex, 1) - 1;
                trackEvent.ActiveTake.SetAudioChannels(Math.Min(Math.Max(channel, 0), audio.Channels - 1), 1);
            }
            // Filters are applied after the take is set, because ProjectFrame needs the take
            // offset to place keyframes.
            foreach (XmlElement eltEffect in item.SelectNodes("filter/effect"))
            {
                ImportFilter(eltEffect, trackEvent);
            }
            foreach (XmlElement eltMarker in item.SelectNodes("marker"))
            {
                // Here media is never null, so clipitem markers go onto the media, not the
                // project.
                ImportMarker(eltMarker, media);
            }
            return trackEvent;
        }

        private static XmlElement Parameter(XmlElement eltEffect, string id)
        {
            // Selects the effect's direct parameter child whose parameterid text equals id.
            return (XmlElement)eltEffect.SelectSingleNode("parameter[parameterid='" + id + "']");
        }

        /// <summary>The parameter's keyframes (clip frames, value), or its value at 0 when it has none.</summary>
        private static List<KeyValuePair<long, XmlElement>> Values(XmlElement eltParam)
        {
            List<KeyValuePair<long, XmlElement>> values = new List<KeyValuePair<long, XmlElement>>();
            // A missing parameter gives an empty list, so callers place no keyframes for it.
            if (eltParam == null) return values;
            foreach (XmlElement kf in eltParam.SelectNodes("keyframe"))
            {
                // Keyframe times are clip frames, truncated to whole frames; a keyframe without a
                // value element keeps a null value.
                values.Add(new KeyValuePair<long, XmlElement>((long)Number(kf["when"], 0), kf["value"]));
            }
            // The static value is used only when there are no keyframes, and it is placed at clip
            // frame 0.
            if (values.Count == 0 && eltParam["value"] != null)
            {
                values.Add(new KeyValuePair<long, XmlElement>(0, eltParam["value"]));
            }
            return values;
        }

        private void ImportFilter(XmlElement eltEffect, TrackEvent trackEvent)
        {
            string id = eltEffect["effectid"]?.InnerText.Trim();
            switch (id)
            {
                case "audiolevels":
                    // audiolevels is a plain gain factor, whereas opacity is in percent and is
                    // divided by 100 to match the fade envelope's 0 to 1 range.
                    ImportLevels(Parameter(eltEffect, "level"), trackEvent, EnvelopeType.Volume, 1.0);
                    break;
                case "opacity":
                    ImportLevels(Parameter(eltEffect, "opacity"), trackEvent, EnvelopeType.Fade, 100.0);
                    break;
                case "audiopan":
                    // Only keyframed pan is imported, with its sign flipped; a static pan with no
                    // keyframes leaves the event unchanged.
                    List<Keyframe> pan = Parameter(eltEffect, "pan")?.SelectNodes("keyframe").Cast<XmlElement>()
                        .Select(kf => new Keyframe(ProjectFrame(trackEvent, (long)Number(kf["when"], 0)), -Number(kf["value"], 0))).ToList();
                    if (pan != null && pan.Count > 0)
                    {
                        EnvelopeImporter.ClipToTrackBasedImport(EnvelopeType.Pan, trackEvent, pan);
                    }
                    break;
                case "timeremap":
                    // Speed is a percentage: 50 gives a playback rate of 0.5, and a missing speed
                    // gives 1.
                    trackEvent.PlaybackRate = Number(Parameter(eltEffect, "speed")?["value"], 100) / 100.0;
                    // A reversed clip is logged, not applied.
                    if (Parameter(eltEffect, "reverse")?["value"]?.InnerText.Trim().ToUpper() == "TRUE")
                    {
                        log(string.Format(Fcp7ImportRes.IgnoreLogFilter, "reverse", trackEvent.Start, trackEvent.Track.DisplayIndex));
                    }
                    break;
                case "basic":
                    if (trackEvent.IsVideo()) ImportBasicMotion(eltEffect, (VideoEvent)trackEvent);
                    break;
                case "crop":
                    if (trackEvent.IsVideo()) ImportCrop(eltEffect, (VideoEvent)trackEvent);
                    break;
                case "deformation":
                    // Distort's aspect only restates the frame shape the scale keyframes already hold.
                    break;
                default:
                    // Unknown effects are logged by their name, or by their effectid when the name
                    // is missing.
                    log(string.Format(Fcp7ImportRes.IgnoreLogFilter, eltEffect["name"]?.InnerText ?? id, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    break;
            }
        }

        /// <summary>Clip frames (from the take offset) to project frames.</summary>
        private static long ProjectFrame(TrackEvent trackEvent, long clipFrame)
        {
            // Example: an event at frame 200 with a take offset of 50 puts clip frame 80 at
            // project frame 230.
            return trackEvent.Start.FrameCount + clipFrame - trackEvent.ActiveTake.Offset.FrameCount;
        }

        private void ImportLevels(XmlElement eltParam, TrackEvent trackEvent, EnvelopeType type, double scale)
        {
            // With no parameter, the event's gain and envelopes stay untouched.
            if (eltParam == null) return;
            // A missing static value reads as scale / scale = 1, meaning full level; keyframe
            // values are scaled in the same way.
            ApplyLevels(trackEvent, type, Number(eltParam["value"], scale) / scale, eltParam.SelectNodes("keyframe").Cast<XmlElement>()
                .Select(kf => new KeyValuePair<long, double>((long)Number(kf["when"], 0), Number(kf["value"], scale) / scale)));
        }

        /// <summary>
        /// The static level becomes the event's gain; keyframes (clip frame, level), divided by it,
        /// become the track envelope (the inverse of level = gain x envelope).
        /// </summary>
        internal static void ApplyLevels(TrackEvent trackEvent, EnvelopeType type, double gain, IEnumerable<KeyValuePair<long, double>> levels)
        {
            // The static level is kept as the event's gain.
            trackEvent.FadeIn.Gain = gain;
            // Example: gain 0.5 with a keyframe level of 0.25 gives an envelope point of 0.5. A
            // gain of 0 or less divides by 1, so no division by zero occurs.
            List<Keyframe> keyframes = levels.Select(l => new Keyframe(ProjectFrame(trackEvent, l.Key), l.Value / (gain > 0 ? gain : 1))).ToList();
            // Without keyframes, no envelope is created and only the gain is set.
            if (keyframes.Count > 0)
            {
                EnvelopeImporter.ClipToTrackBasedImport(type, trackEvent, keyframes);
            }
        }

        private static void Coordinate(XmlElement value, out double horiz, out double vert)
        {
            // Missing coordinates read as 0, which is the centre of the frame.
            horiz = Number(value?["horiz"], 0);
            vert = Number(value?["vert"], 0);
        }

        /// <summary>Scale and center (the inverse of ExportPanCropScale) and rotation.</summary>
        private void ImportBasicMotion(XmlElement eltEffect, VideoEvent trackEvent)
        {
            // Sizes come from the source stream, not from the project, since pan/crop frames are
            // in source pixels.
            VideoStream stream = (VideoStream)trackEvent.ActiveTake.MediaStream;
            float w = stream.Width, h = stream.Height;
            XmlElement scale = Parameter(eltEffect, "scale"), center = Parameter(eltEffect, "center"), rotation = Parameter(eltEffect, "rotation");
            if (scale != null || center != null)
            {
                trackEvent.VideoMotion.ScaleToFill = true;
                Dictionary<long, XmlElement> centers = Values(center).ToDictionary(v => v.Key, v => v.Value);
                Dictionary<long, XmlElement> scales = Values(scale).ToDictionary(v => v.Key, v => v.Value);
                // One keyframe is placed at each time either parameter has a keyframe; the other
                // parameter falls back to its static value there. Without keyframes, both lists
                // hold only time 0.
                foreach (long when in centers.Keys.Union(scales.Keys).OrderBy(k => k))
                {
                    double factor = Number(scales.ContainsKey(when) ? scales[when] : scale?["value"], 100) / 100.0;
                    double horiz, vert;
                    Coordinate(centers.ContainsKey(when) ? centers[when] : center?["value"], out horiz, out vert);
                    float width = (float)(w / factor), height = (float)(h / factor);
                    // Example: a 1920x1080 source with scale 200 and center (0.25, 0) gives factor
                    // 2, a 960x540 frame, cx = 960 - 0.25 x 960 = 720 and cy = 540.
                    float cx = (float)(w / 2 - horiz * width), cy = (float)(h / 2 - vert * height);
                    SetFrame(trackEvent, when, cx, cy, width, height);
                }
            }
            foreach (KeyValuePair<long, XmlElement> value in Values(rotation))
            {
                VideoMotionKeyframe keyframe = trackEvent.VideoMotion.Keyframes[VegasCommon.GetKeyframeIndex(trackEvent, value.Key)];
                // Degrees become radians with the sign flipped: 90 gives -π/2.
                keyframe.Rotation = -Number(value.Value, 0) * Math.PI / 180.0;
            }
        }

        /// <summary>Crop edges in percent (the inverse of ExportPanCropCrop).</summary>
        private void ImportCrop(XmlElement eltEffect, VideoEvent trackEvent)
        {
            VideoStream stream = (VideoStream)trackEvent.ActiveTake.MediaStream;
            float w = stream.Width, h = stream.Height;
            string[] sides = { "left", "right", "top", "bottom" };
            // For each side, a map from keyframe time to value element.
            Dictionary<string, Dictionary<long, XmlElement>> values = sides.ToDictionary(s => s, s => Values(Parameter(eltEffect, s)).ToDictionary(v => v.Key, v => v.Value));
            // A side's value at a time is its keyframe there, else its static value, else 0.
            Func<string, long, double> at = (side, when) => Number(values[side].ContainsKey(when) ? values[side][when] : Parameter(eltEffect, side)?["value"], 0);
            // Keyframes are placed at every time any side has one, in ascending order.
            foreach (long when in values.Values.SelectMany(v => v.Keys).Distinct().OrderBy(k => k))
            {
                double left = at("left", when), right = at("right", when), top = at("top", when), bottom = at("bottom", when);
                // Example: a 1920-wide source with left 10 and right 20 gives width 1920 x 0.7 =
                // 1344, and cx = 960 + 5 x 19.2 = 1056.
                float width = (float)(w * (1 - (left + right) / 100)), height = (float)(h * (1 - (top + bottom) / 100));
                float cx = (float)(w / 2 + (right - left) / 2 * w / 100), cy = (float)(h / 2 + (bottom - top) / 2 * h / 100);
                SetFrame(trackEvent, when, cx, cy, width, height);
            }
        }

        /// <summary>Frames the pan/crop keyframe at the event frame around a centre.</summary>
        internal static void SetFrame(VideoEvent trackEvent, long when, float cx, float cy, float width, float height)
        {
            // Uses the keyframe at event frame when, as chosen by VegasCommon.GetKeyframeIndex,
            // and overwrites its bounds and centre.
            VideoMotionKeyframe keyframe = trackEvent.VideoMotion.Keyframes[VegasCommon.GetKeyframeIndex(trackEvent, when)];
            // Corners in order: top-left, top-right, bottom-right, bottom-left, making a width by
            // height box around (cx, cy).
            keyframe.Bounds = new VideoMotionBounds(cx - width / 2, cy - height / 2, cx + width / 2, cy - height / 2,
                cx + width / 2, cy + height / 2, cx - width / 2, cy + height / 2);
            keyframe.Center = new VideoMotionVertex(cx, cy);
        }

        /// <summary>A marker with out -1 is a point; with an out it is a region. On a clip, the media's.</summary>
        private void ImportMarker(XmlElement eltMarker, Media media)
        {
            // A missing in reads 0; a missing out reads -1, which makes the marker a point.
            long markerIn = Frames(eltMarker, "in");
            long markerOut = Frames(eltMarker, "out", -1);
            string name = eltMarker["name"]?.InnerText ?? "";
            if (media == null)
            {
                // An out value makes a region whose length is out minus in, counted at the project
                // rate.
                if (markerOut < 0) myProject.Markers.Add(new Marker(Time(markerIn), name));
                else myProject.Regions.Add(new Region(Time(markerIn), Time(markerOut - markerIn), name));
            }
            else if (markerOut < 0)
            {
                // On media, the marker times stay as the XML gives them, as positions in that
                // media.
                media.Markers.Add(new MediaMarker(Time(markerIn), name));
            }
            else
            {
                media.Regions.Add(new MediaRegion(Time(markerIn), Time(markerOut - markerIn), name));
            }
        }
    }
}
