/*
 * Builds the sequence element of a Final Cut Pro X style XML export from a Vegas project. The
 * constructor adds a sequence with an empty spine under the given project element, ExportFormat
 * stamps duration, format, timecode and audio attributes on it, and ExportTrackEvent is called
 * once per event to append clip elements. Clip, transition, fade, time map and pan/crop output
 * look up refs and the frame duration in a resources sibling of the sequence, so that element and
 * its format, effect, media and asset entries must exist before events are exported. Events on
 * track 0 go straight into the main spine, while other tracks go into lane spines nested under the
 * spine's first child. Features that cannot be carried over are reported through the log callback,
 * while missing resources or invalid rates throw.
 */
using ProjectInterchange.Resources.Fcp7Export;
using ProjectInterchange.Resources.FcpXExport;
using ScriptPortal.Vegas;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace VegasScripts
{
    /// <summary>
    /// Each instance owns one sequence element, and the loopedEvents list lives across all exported
    /// events so that a given warning is logged once per event.
    /// </summary>
    public class FcpXSequence
    {
        /// <summary>
        /// Created in the constructor; its ParentNode is the project element, whose resources child
        /// is searched for format, effect, media and asset entries.
        /// </summary>
        private readonly XmlElement eltSequence;
        /// <summary>
        /// Receives warning messages formatted from resource strings for things that are dropped or
        /// only partly exported.
        /// </summary>
        private readonly LogCallback log;
        private readonly Project myProject;
        /// <summary>
        /// Events already warned about for time map values outside their media, so CheckTimeptValue
        /// logs that warning only once per event across calls.
        /// </summary>
        private List<TrackEvent> loopedEvents = new List<TrackEvent>();
        public FcpXSequence(XmlElement eltProject, LogCallback log, Project project)
        {
            // The spine is added at once because GetSpine reads eltSequence["spine"] and expects
            // it to exist.
            eltSequence = XmlHelper.AddChild(eltProject, "sequence");
            XmlHelper.AddChild(eltSequence, "spine");
            this.log = log;
            myProject = project;
        }
        //In + duration = end ie two elements in time form that need to be added together
        //time + time = time (no other time relationship)
        //frames + time = frames (e.g 10 frames + 1 second)
        //frames * time = time (e.g 10 frames * 1/24 
        public static string GetDuration(long frameCount, string frameDuration)
        {
            // Splits the rational frame duration at its slash, multiplies the numerator by the
            // frame count and keeps the denominator and suffix unchanged, e.g. 10 frames of
            // "100/2400s" gives "1000/2400s". The result is not reduced, and a string with no
            // slash makes IndexOf return -1 so Substring throws.
            int numPos = frameDuration.IndexOf('/');
            long num = long.Parse(frameDuration.Substring(0, numPos));
            return ((frameCount * num)).ToString() + frameDuration.Substring(numPos);
        }
        private void ExportFormatDuration(XmlElement eltSequence, Project project)
        {
            // Project length in frames becomes the sequence duration, e.g. 240 frames at
            // "100/2400s" gives "24000/2400s".
            long duration = project.Length.FrameCount;
            string frameDuration =
                FcpXCommon.GetFrameDuration(project.Video.FrameRate, project.Video.FieldOrder);
            // A null frame duration means the frame rate and field order pair has no mapping, and
            // the export stops with an exception.
            if (frameDuration == null)
            {
                throw new Exception(FcpXExportRes.ErrorInvalidFrameRate);
            }
            string durationString =
                GetDuration(duration, frameDuration);
            eltSequence.SetAttribute("duration", durationString);
        }
        private void ExportFormatAudioLayout(XmlElement eltSequence, Project project)
        {
            AudioBusMode audioMode = project.Audio.MasterBusMode;
            // Only stereo and surround master bus modes map to a layout; for any other mode the
            // audioLayout attribute is left off.
            string audioLayout = null;
            if (audioMode == AudioBusMode.Stereo)
            {
                audioLayout = "stereo";
            }
            else if (audioMode == AudioBusMode.Surround)
            {
                audioLayout = "surround";
            }
            if (audioLayout != null)
            {
                eltSequence.SetAttribute("audioLayout", audioLayout);
            }
        }

        private void ExportFormatAudioRate(XmlElement eltSequence, Project project)
        {
            // Rates below 32000 Hz are rejected. The rate is then written in kilohertz with
            // invariant culture, so 48000 gives "48k" and 44100 gives "44.1k".
            if (project.Audio.SampleRate < 32000)
            {
                throw new Exception(string.Format(FcpXExportRes.ErrorInvalidAudioRate, project.Audio.SampleRate));
            }
            string audioRate =
                (((float)project.Audio.SampleRate) / 1000).ToString(CultureInfo.InvariantCulture) + "k";
            eltSequence.SetAttribute("audioRate", audioRate);
        }
        /// <summary>
        /// Applies ExportFormat to this instance's own sequence element and project.
        /// </summary>
        public void ExportMainSequenceFormat()
        {
            ExportFormat(eltSequence, myProject);
        }
        public void ExportFormat(XmlElement eltSequence, Project project)
        {
            // Duration is set first, so an invalid frame rate throws before any other attribute is
            // written, while an invalid audio rate throws last, after the other attributes are
            // already set.
            ExportFormatDuration(eltSequence, project);
            // Points at the project format id, the same id GetProjectFrameDurationFromResources
            // searches for.
            eltSequence.SetAttribute("format", FcpXResources.projectFormatId);
            // Only the SMPTE drop ruler format yields DF; every other ruler format is written as
            // NDF.
            eltSequence.SetAttribute("tcFormat",
                project.Ruler.Format == RulerFormat.SmpteDrop ? "DF" : "NDF");
            ExportFormatAudioLayout(eltSequence, project);
            ExportFormatAudioRate(eltSequence, project);
        }
        private string GetProjectFrameDuration()
        {
            // Reads the frame duration from the resources element again on every call, so each
            // caller pays this XPath lookup.
            return GetProjectFrameDurationFromResources(eltSequence.ParentNode["resources"]);
        }
        public static string GetProjectFrameDurationFromResources(XmlElement eltResources)
        {

            // The id is quoted into the XPath, so the format element must carry exactly the
            // project format id; when it is absent this throws rather than returning null.
            XmlElement eltFormat = (XmlElement)
                eltResources.SelectSingleNode("format[@id = \"" + FcpXResources.projectFormatId + "\"]");
            if (eltFormat == null)
            {
                throw new Exception(FcpXExportRes.ErrorFrameDuration);
            }
            // GetAttribute returns an empty string when frameDuration is absent, and GetDuration
            // then throws on the missing slash.
            return eltFormat.GetAttribute("frameDuration");
        }
        private string GetEffectRef(string effectName)
        {
            // Finds the effect resource by its name attribute and returns its id; the name is
            // quoted into the XPath and an absent resource throws.
            XmlElement effectRef = (XmlElement) eltSequence.ParentNode["resources"].SelectSingleNode(
                "./effect[@name = \"" + effectName + "\"]");
            if (effectRef == null)
            {
                throw new Exception("unable to find resource for effect \"" + effectName + "\".");
            }
            return effectRef.Attributes["id"].InnerText;
        }
        private void ExportTrackEventTransition(XmlElement eltParent, XmlElement eltRefElement,
            long offset, long duration, Effect transition)
        {
            //Just export it as a default video transition for now
            string transitionEffectName = "Cross Dissolve";
            // Every transition, whatever its effect, is written as a Cross Dissolve, so an effect
            // resource with that name must exist or GetEffectRef throws; the transition argument
            // is not read here.
            string transitionId =
                GetEffectRef(transitionEffectName);
            XmlElement eltTransitionElement =
                eltParent.OwnerDocument.CreateElement("transition");
            // With a reference element the transition lands immediately before it, the clip it
            // leads into; otherwise it is appended after the parent's current children.
            if (eltRefElement != null)
            {
                eltParent.InsertBefore(eltTransitionElement, eltRefElement);
            }
            else
            {
                eltParent.AppendChild(eltTransitionElement);
            }
            // Offset and duration are frame counts converted with the project frame duration; the
            // caller passes the incoming event's timeline start and fade-in length.
            eltTransitionElement.SetAttribute("offset", GetDuration(offset, GetProjectFrameDuration()));
            eltTransitionElement.SetAttribute("ref", transitionId);
            eltTransitionElement.SetAttribute("name", transitionEffectName);
            eltTransitionElement.SetAttribute("duration", GetDuration(duration, GetProjectFrameDuration()));
        }
        private void ExportTrackEventFade(XmlElement eltParent, string fadeType, long duration, MediaType mediaType)
        {
            // Video fades go on an adjust-blend filter and audio fades on adjust-volume, both
            // through a param named amount.
            string gainFilter = mediaType == MediaType.Video ? "adjust-blend" : "adjust-volume";

            XmlElement eltAmount =
                (XmlElement)eltParent.SelectSingleNode("./" + gainFilter + "/param[@name = \"amount\"]");
            if (eltAmount == null)
            {
                {
                    // With no amount param yet, an existing filter is reused or a new one is
                    // prepended ahead of the clip's other children, and its first param is reused
                    // or created and given the name amount.
                    XmlElement eltFilter = eltParent[gainFilter];
                    if (eltFilter == null)
                    {
                        eltFilter = eltParent.OwnerDocument.CreateElement(gainFilter);
                        eltParent.PrependChild(eltFilter);
                    }
                    eltAmount = eltFilter["param"];
                    if (eltAmount == null)
                    {
                        eltAmount = XmlHelper.AddChild(eltFilter, "param");
                    }
                    eltAmount.SetAttribute("name", "amount");
                }
            }
            // A clip holds at most one fadeIn and one fadeOut; a second of the same kind throws.
            if (eltAmount[fadeType] != null)
            {
                throw new Exception("Clip already contains fade.");
            }
            // Each fade is linear and lasts the given frame count, converted with the project
            // frame duration.
            XmlElement eltFadeIn = XmlHelper.AddChild(eltAmount, fadeType);
            eltFadeIn.SetAttribute("type", "linear");
            eltFadeIn.SetAttribute("duration",
                GetDuration(duration, GetProjectFrameDuration()));
        }
        private void ExportTrackEventFadeIn(XmlElement eltParent, long duration, MediaType mediaType)
        {
            ExportTrackEventFade(eltParent, "fadeIn", duration, mediaType);
        }
        private void ExportTrackEventFadeOut(XmlElement eltParent, long duration, MediaType mediaType)
        {
            ExportTrackEventFade(eltParent, "fadeOut", duration, mediaType);
        }
        /// <summary>
        /// Writes one clip element for an event into the given parent and returns it; it is called
        /// for the main clip in a spine and again for extra audio lanes nested inside that clip.
        /// </summary>
        private XmlElement CreateClipElement(XmlElement eltParent, TrackEvent trackEvent)
        {
            string offset = "";
            // The incoming side is checked at Index - 1 and the outgoing side at Index; when the
            // outgoing check is true the next event's fade-in supplies the overlap length further
            // down.
            bool prevEventIsTransition = VegasCommon.TrackEventHasTransition(trackEvent.Index - 1, trackEvent.Track.Events);
            bool nextEventIsTransition = VegasCommon.TrackEventHasTransition(trackEvent.Index, trackEvent.Track.Events);
            // An event at frame 0 keeps offset empty, so neither a gap nor an offset attribute is
            // written. Later events move their start forward by half an incoming transition
            // rounded up: a 5-frame fade-in at frame 100 gives start frame 103.
            if (trackEvent.Start.FrameCount > 0L)
            {
                long startFrame = trackEvent.Start.FrameCount;
                if (prevEventIsTransition)
                {
                    startFrame += trackEvent.FadeIn.Length.FrameCount / 2 +
                        trackEvent.FadeIn.Length.FrameCount % 2;
                }
                offset = GetDuration(startFrame, GetProjectFrameDuration());
            }
            // A gap fills the time before a track's first event only when the parent is a spine;
            // video and audio parents, such as a clip holding a nested audio lane, get no gap.
            if (offset != "" && trackEvent.Index == 0 && eltParent.Name != "video" && eltParent.Name != "audio")
            {
                XmlElement eltGap = XmlHelper.AddChild(eltParent, "gap");
                eltGap.SetAttribute("duration", offset);
            }

            XmlElement eltSrc = null;
            string src = null;
            // Nested project media becomes a ref-clip pointing at a media resource named after the
            // file without extension, enabling only the event's own media type; other media become
            // video or audio elements pointing at the asset whose src matches the export path.
            if (VegasCommon.IsNestedProject(trackEvent.ActiveTake.Media))
            {
                eltSrc = XmlHelper.AddChild(eltParent, "ref-clip");
                src = "./media[@name = \"" +
                Path.GetFileNameWithoutExtension(trackEvent.ActiveTake.MediaPath)
                + "\"]";
                eltSrc.SetAttribute("srcEnable", trackEvent.MediaType.ToString().ToLower());
            }
            else
            {
                eltSrc = XmlHelper.AddChild(eltParent, trackEvent.IsVideo() ? "video" : "audio");
                Media media = trackEvent.ActiveTake.Media;
                if (media.IsSubclip())
                {
                    // FCPX doesn't support sub clips, so need to export the parent
                    media = ((Subclip)media).ParentMedia;
                }
                src = "./asset[@src = \"" +
                    FcpXCommon.GetExportPath(media.FilePath) + "\"]";
            }
            // The offset attribute is set only when the event starts after frame 0.
            if (offset != "")
            {
                eltSrc.SetAttribute("offset", offset);
            }
            // Both XPaths are evaluated relative to the resources element, so the media or asset
            // must already be registered there or this throws.
            XmlElement eltSrcRef = (XmlElement)(eltSequence.ParentNode["resources"].SelectSingleNode(
                src));
            if (eltSrcRef == null)
            {
                throw new Exception("Failed to get ref element for trackevent.");
            }
            eltSrc.SetAttribute("ref", eltSrcRef.GetAttribute("id"));
            // The duration loses half an incoming transition rounded up and half an outgoing one
            // rounded down, so with a 5-frame overlap the previous clip gives up 2 frames and this
            // clip 3, together the full fade. A 100-frame event with 5 frames in and 4 out yields
            // 100 - 3 - 2 = 95.
            long duration = trackEvent.Length.FrameCount;
            if (prevEventIsTransition)
            {
                //FCPX API doesn't adjust for these for first and last clips
                //on a spine
                duration -= trackEvent.FadeIn.Length.FrameCount / 2 +
                    trackEvent.FadeIn.Length.FrameCount % 2;
            }
            if (nextEventIsTransition)
            {
                duration -= trackEvent.Track.Events[trackEvent.Index + 1].FadeIn.Length.FrameCount / 2;
            }
            eltSrc.SetAttribute("duration", GetDuration(duration, GetProjectFrameDuration()));

            // The start attribute is the source in-point from GetStartAttributeFrameCount, not the
            // timeline position.
            long startAttrFrame = GetStartAttributeFrameCount(trackEvent);
            eltSrc.SetAttribute("start", GetDuration(startAttrFrame, GetProjectFrameDuration()));
            return eltSrc;
        }
        private long GetStartAttributeFrameCount(TrackEvent trackEvent)
        {
            // Starts from the take offset, adds the same rounded-up half of an incoming transition
            // as the timeline start, then the media start timecode in frames: offset 10, a 5-frame
            // transition in and media start 1000 give 1013.
            long value = trackEvent.ActiveTake.Offset.FrameCount;
            bool prevEventIsTransition = VegasCommon.TrackEventHasTransition(trackEvent.Index - 1, trackEvent.Track.Events);
            if (prevEventIsTransition)
            {
                // FCPX API doesn't adjust for these for first and last clips
                // on a spine
                value += trackEvent.FadeIn.Length.FrameCount / 2 +
                    trackEvent.FadeIn.Length.FrameCount % 2;
            }
            long mediaStart = VegasCommon.GetStartTimecode(trackEvent.ActiveTake.Media);
            value += mediaStart;
            // For a speed change or reversal that sum is replaced by the first time map point's
            // time, the same point ExportEventSpeed writes first.
            if (VegasCommon.EventHasSpeedChange(trackEvent) || VegasCommon.EventIsReversed(trackEvent))
            {
                value = GetFirstTimePoint(trackEvent).time.FrameCount;
            }
            return value;
        }
        private XmlElement CreateSpine(XmlElement eltParent, string lane)
        {
            // A lane spine is a child of its parent element and copies the parent's start
            // attribute, when there is one, as its own offset.
            XmlElement eltParentSpine = XmlHelper.AddChild(eltParent, "spine");
            eltParentSpine.SetAttribute("lane", lane);
            if (eltParent.HasAttribute("start"))
            {
                eltParentSpine.SetAttribute("offset", eltParent.Attributes["start"].InnerText);
            }
            return eltParentSpine;
        }
        private XmlElement GetSpine(XmlElement eltSequence, TrackEvent trackEvent)
        {
            XmlElement eltParentSpine = null;
            // Lane numbers are the negated track index, so track 1 is lane -1 and track 3 lane -3;
            // track 0 uses the main spine directly.
            string lane = (-trackEvent.Track.Index).ToString();
            if (trackEvent.Track.Index == 0)
            {
                eltParentSpine = eltSequence["spine"];
            }
            else if (eltSequence["spine"].HasChildNodes)
            {
                // Lane spines hang off whatever element is first in the main spine, are created on
                // first use and found again later by their lane attribute.
                eltParentSpine = (XmlElement)eltSequence["spine"].FirstChild.SelectSingleNode("spine[@lane=\"" + lane + "\"]");
                if (eltParentSpine == null)
                {
                    eltParentSpine = CreateSpine((XmlElement)eltSequence["spine"].FirstChild, lane);
                }
            }
            else
            {
                // When the main spine is still empty, as when no track 0 event has been written
                // yet, a placeholder clip is added to carry the lane spines.
                XmlElement eltParentClip = XmlHelper.AddChild(eltSequence["spine"], "clip");
                //have to give clip a dummy duration or FCPX complains
                eltParentClip.SetAttribute("duration", "0s");
                eltParentSpine = CreateSpine(eltParentClip, lane);
            }


            return eltParentSpine;
        }
        public void ExportTrackEvent(int trackEventIdx, TrackEvents trackEvents, FcpXResources.MediaFormatIdDelegate mediaFormatIdDelegate)
        {
            // A gap is written only for index 0 and lane spines attach to the main spine's first
            // child, so the output depends on the order of these calls.
            ExportTrackEventInternal(eltSequence, trackEventIdx, trackEvents, mediaFormatIdDelegate);
        }
        public void ExportTrackEventInternal(XmlElement eltSequence, int trackEventIdx, TrackEvents trackEvents, FcpXResources.MediaFormatIdDelegate mediaFormatIdDelegate)
        {
            TrackEvent trackEvent = trackEvents[trackEventIdx];
            XmlElement eltParentSpine = GetSpine(eltSequence, trackEvent);
            XmlElement eltClipElement = CreateClipElement(eltParentSpine, trackEvent);
            bool prevEventIsTransition = VegasCommon.TrackEventHasTransition(trackEventIdx - 1, trackEvents);
            // An incoming transition becomes a transition element before the clip, starting at the
            // event's timeline start and lasting its fade-in; otherwise a plain fade-in becomes a
            // fadeIn on the clip's gain filter.
            if (prevEventIsTransition ||
             trackEvents[trackEventIdx].FadeIn.Length.FrameCount > 0)
            {
                long transitionOffset = 0;
                long transitionDuration = trackEvent.FadeIn.Length.FrameCount;
                if (prevEventIsTransition)
                {
                    transitionOffset = trackEvent.Start.FrameCount;
                    ExportTrackEventTransition(eltParentSpine, eltClipElement,
                        transitionOffset, transitionDuration,
                        trackEvent.FadeIn.Transition);
                }
                else
                {
                    ExportTrackEventFadeIn(eltClipElement,
                    trackEvent.FadeIn.Length.FrameCount, trackEvent.MediaType);
                }
                // The fade-in's transition effect is not exported as such, so it is logged with
                // the event start and track display index.
                if (trackEvent.FadeIn.Transition != null)
                {
                    log(string.Format(FcpXExportRes.IgnoreLogEventTransitionEffect,
                        trackEvent.Start, trackEvent.Track.DisplayIndex));
                }
            }
            // The timeMap is appended before any pan/crop filter, and pan/crop key times use the
            // same source start that the time map sets.
            ExportEventSpeed(eltClipElement, trackEvent);
            if (trackEvent.IsVideo())
            {
                ExportPanCrop(eltClipElement, (VideoEvent)trackEvent);
            }
            if (trackEvent.IsAudio())
            {
                // Nested project audio keeps a single element; other audio is split by the source
                // track each of its channels belongs to.
                if (!VegasCommon.IsNestedProject(trackEvent.ActiveTake.Media))
                {
                    // The first channel fixes srcID as its 1-based source track and starts the
                    // srcCh list with its 1-based sub-channel; later channels on the same track
                    // extend that list. E.g. track 0 sub 0, track 0 sub 1 and track 1 sub 0 give
                    // srcID 1, srcCh "1, 2" and a lane -1 audio with srcID 2, srcCh 1.
                    int channelCount = VegasCommon.GetAudioEventChannelCount((AudioEvent)trackEvent);
                    int firstChannelIndex = VegasCommon.GetAudioEventFirstChannelIndex((AudioEvent)trackEvent);
                    int subChannelIndex = -1;
                    int firstTrackIndex =
                        VegasCommon.GetTrackForChannel((AudioEvent)trackEvent, firstChannelIndex, ref subChannelIndex);
                    string firstSrcId = (firstTrackIndex + 1).ToString();
                    eltClipElement.SetAttribute("srcID", firstSrcId);
                    string otherTrackSubChannels = (subChannelIndex + 1).ToString();
                    for (int i = firstChannelIndex + 1; i < firstChannelIndex + channelCount; ++i)
                    {
                        int testSubChannelIndex = -1;
                        int testTrackIndex =
                            VegasCommon.GetTrackForChannel((AudioEvent)trackEvent, i, ref testSubChannelIndex);
                        if (firstTrackIndex == testTrackIndex)
                        {
                            otherTrackSubChannels += ", " +
                                (testSubChannelIndex + 1).ToString();
                        }
                        else
                        {
                            // Lane is firstTrackIndex minus the channel's track, negative for
                            // later tracks; the nested audio is built by CreateClipElement, so it
                            // carries the same offset, ref, duration and start, and further
                            // channels on that track extend its srcCh.
                            int lane = firstTrackIndex - testTrackIndex;
                            XmlElement eltOtherAudio =
                            (XmlElement)
                            eltClipElement.SelectSingleNode((string.Format("audio[ " +
                                "@lane=\"{0}\"]", lane)));
                            if (eltOtherAudio == null)
                            {
                                eltOtherAudio =
                                    CreateClipElement(eltClipElement, trackEvent);
                                eltOtherAudio.SetAttribute("lane",
                                    lane.ToString());
                                eltOtherAudio.SetAttribute("srcID",
                                    (testTrackIndex + 1).ToString());
                                eltOtherAudio.SetAttribute("srcCh",
                                    (testSubChannelIndex + 1).ToString());
                            }
                            else
                            {
                                string subchannels = eltOtherAudio.GetAttribute("srcCh") + ", " +
                                 (testSubChannelIndex + 1).ToString();
                                eltOtherAudio.SetAttribute("srcCh",
                                    subchannels);
                            }
                        }
                    }
                    // Set only after the loop, once every channel on the first source track has
                    // been added to the string.
                    eltClipElement.SetAttribute("srcCh", otherTrackSubChannels);
                }
            }

            // A fade-out is written only when the event has no outgoing transition; the overlap is
            // instead written by the next event's call as its incoming transition.
            if (!VegasCommon.TrackEventHasTransition(trackEventIdx, trackEvents) &&
                trackEvents[trackEventIdx].FadeOut.Length.FrameCount > 0)
            {
                long fadeOutDuration = trackEvent.FadeOut.Length.FrameCount;

                ExportTrackEventFadeOut(eltClipElement,
                    fadeOutDuration, trackEvent.MediaType);
                if (trackEvent.FadeOut.Transition != null)
                {
                    log(string.Format(FcpXExportRes.IgnoreLogEventTransitionEffect,
                        trackEvent.Start, trackEvent.Track.DisplayIndex));
                }
            }
        }
        /// <summary>
        /// One time map point: time is a timeline position, value the source position reached
        /// there, and playbackRate the rate that applies from this point to the next.
        /// </summary>
        private class TimePt
        {
            public Timecode time;
            public Timecode value;
            public double playbackRate;
            public TimePt(Timecode time, Timecode value, double playbackRate)
            {
                this.time = time;
                this.value = value;
                this.playbackRate = playbackRate;
            }
        }

        private TimePt GetTimePoint(TrackEvent trackEvent, TimePt prevTimePt, double timeMilliSec, double playbackRate)
        {
            // The value is extrapolated from the previous point at the previous point's rate:
            // previous time 0 ms, value 1000 ms, rate 2 and new time 500 ms give 1000 + 500 * 2 =
            // 2000 ms. The new rate is stored for the following point.
            Timecode time = ProjectTimecode.FromMilliseconds(myProject, timeMilliSec);
            double valueMilliSec = ((time.ToMilliseconds() - prevTimePt.time.ToMilliseconds()) *
                    prevTimePt.playbackRate + prevTimePt.value.ToMilliseconds());
            Timecode value = ProjectTimecode.FromMilliseconds(myProject, valueMilliSec);
            CheckTimeptValue(valueMilliSec, trackEvent);
            return new TimePt(time, value, playbackRate);
        }
        private void CheckTimeptValue(double valueMilliSec, TrackEvent trackEvent)
        {
            // The allowed range runs from the media start timecode to that start plus the media
            // length, with both ends and the value rounded to whole milliseconds by formatting and
            // parsing back.
            double min = double.Parse(ProjectTimecode.FromFrames(myProject, VegasCommon.GetStartTimecode(trackEvent.ActiveTake.Media)).ToMilliseconds().ToString("0"));
            double max = double.Parse((min + trackEvent.ActiveTake.Media.Length.ToMilliseconds()).ToString("0"));
            valueMilliSec = double.Parse(valueMilliSec.ToString("0"));
            // A value outside the media is logged once per event as a speed change warning; the
            // point itself is kept unchanged.
            if (valueMilliSec < min || valueMilliSec > max)
            {
                if (!loopedEvents.Contains(trackEvent))
                {
                    log(string.Format(FcpXExportRes.WarningLogEventSpeedChange,
                       trackEvent.Start, trackEvent.Track.DisplayIndex));
                    loopedEvents.Add(trackEvent);
                }
            }
        }
        private TimePt GetFirstTimePoint(TrackEvent trackEvent)
        {
            long mediaStart = VegasCommon.GetStartTimecode(trackEvent.ActiveTake.Media);
            long mediaEnd = mediaStart + trackEvent.ActiveTake.Media.Length.FrameCount;
            bool reversed = VegasCommon.EventIsReversed(trackEvent);
            double playbackRate = trackEvent.PlaybackRate;
            // A reversed event negates the rate, and for video it is also multiplied by the
            // playback rate envelope's value at frame 0.
            if (reversed)
            {
                playbackRate = -playbackRate;
            }
            if (trackEvent.IsVideo())
            {
                // Factor in plugin effect on playback rate (this allows us to
                // handle "high quality" and "motion blur" plugin effects
                Envelope speedEnv = ((VideoEvent)trackEvent).Envelopes.FindByType(EnvelopeType.PlaybackRate);
                if (speedEnv != null)
                {
                    playbackRate *= speedEnv.ValueAt(ProjectTimecode.FromFrames(myProject, 0));
                }
            }
            // The time is the source position, media start plus take offset, divided in
            // milliseconds by the absolute rate: at rate 2, a source position of 4000 ms gives
            // 2000 ms. A zero rate leaves it undivided.
            long timeFrame = mediaStart + trackEvent.ActiveTake.Offset.FrameCount;
            Timecode time = ProjectTimecode.FromFrames(myProject, timeFrame);
            if (playbackRate != 0)
            {
                time = ProjectTimecode.FromMilliseconds(myProject,
                    time.ToMilliseconds() / Math.Abs(playbackRate));
            }
            long valueFrame = mediaStart;
            long offset = trackEvent.ActiveTake.Offset.FrameCount;
            // The value starts at media end when a zero-offset event plays backward, a zero-rate
            // event is reversed or an offset event is reversed; from media end the offset is
            // subtracted, so end 500 and offset 20 give frame 480.
            if ((offset == 0 && playbackRate < 0) ||
                (playbackRate == 0 && reversed) ||
                (offset > 0 && reversed))
            {
                valueFrame = mediaEnd;
            }
            if (valueFrame == mediaEnd)
            {
                offset = -offset;
            }
            Timecode value = ProjectTimecode.FromFrames(myProject, valueFrame + offset);
            // The first value is range-checked like every later point.
            CheckTimeptValue(value.ToMilliseconds(), trackEvent);
            return new TimePt(time, value, playbackRate);
        }

        private string GetPreciseDuration(long nanos)
        {
            // Writes the count over 10000000 as a rational seconds string, e.g. 5000000 gives
            // "5000000/10000000s".
            return nanos.ToString() + "/10000000s";
        }
        private void ExportEventSpeed(XmlElement eltClipElement,
            TrackEvent trackEvent)
        {
            bool reversed = VegasCommon.EventIsReversed(trackEvent);
            // Events at normal speed and direction get no timeMap at all.
            if (!VegasCommon.EventHasSpeedChange(trackEvent) && !reversed)
            {
                return;
            }
            Envelope speedEnvelope = null;
            // Only video events supply a playback rate envelope here; for audio the event rate
            // alone drives the map.
            if (trackEvent.IsVideo())
            {
                speedEnvelope =
                    ((VideoEvent)trackEvent).Envelopes.FindByType(
                        EnvelopeType.PlaybackRate);
            }

            XmlElement eltTimeMap = XmlHelper.AddChild(eltClipElement,
                "timeMap");
            List<TimePt> timePts = new List<TimePt>();
            // The first point anchors the map; without an envelope a second point is placed one
            // event length later at the event's playback rate.
            TimePt firstPt = GetFirstTimePoint(trackEvent);
            timePts.Add(firstPt);
            GetProjectFrameDuration();
            if (speedEnvelope == null)
            {
                TimePt lastPt = GetTimePoint(trackEvent, firstPt, firstPt.time.ToMilliseconds()
                    + trackEvent.Length.ToMilliseconds(),
                    trackEvent.PlaybackRate);
                timePts.Add(lastPt);
            }
            else
            {

                // With an envelope each point's rate is its Y value times the event rate, negated
                // when reversed.
                double playbackRate = trackEvent.PlaybackRate;
                if (reversed)
                {
                    playbackRate = -playbackRate;
                }
                TimePt prevPt = firstPt;
                foreach (EnvelopePoint point in speedEnvelope.Points)
                {
                    //First point always at 0 and doesn't seem to adhere to parabolic
                    //or other curve types
                    if (point.X.FrameCount != 0)
                    {
                        // Points at frame 0 are skipped because firstPt stands for them; other
                        // curve types are logged but still written as linear, and the first point
                        // past the event length ends the loop.
                        if (point.Curve != CurveType.Linear)
                        {
                            log(string.Format(FcpXExportRes.IgnoreLogEventPointCurve,
                                 trackEvent.Start + point.X, trackEvent.Track.DisplayIndex));
                        }

                        if (point.X.FrameCount > trackEvent.Length.FrameCount)
                        {
                            break;
                        }
                        // Each point's time is the first point's time plus the envelope X offset,
                        // and its value is extrapolated from the previous kept point.
                        TimePt timePt = GetTimePoint(trackEvent, prevPt, firstPt.time.ToMilliseconds()
                            + point.X.ToMilliseconds(), point.Y * playbackRate);
                        timePts.Add(timePt);
                        prevPt = timePt;
                    }
                }
                //FCPX appears to require points at 0 and length. Create it
                //at last point if there isn't enough points
                if (speedEnvelope.Points.SingleOrDefault(point => point.X.FrameCount == trackEvent.Length.FrameCount) == null)
                {
                    // Reached when no envelope point sits exactly at the event length; the end
                    // point uses the envelope value there. SingleOrDefault throws if several
                    // points share that position.
                    double valueAtEnd = speedEnvelope.ValueAt(trackEvent.Length)
                        * playbackRate;
                    TimePt lastPt = GetTimePoint(trackEvent, prevPt, firstPt.time.ToMilliseconds()
                        + trackEvent.Length.ToMilliseconds(),
                        valueAtEnd);
                    timePts.Add(lastPt);
                }
            }
            // Every point becomes a timept whose time and value are written by GetPreciseDuration,
            // all with linear interpolation.
            foreach (TimePt timePt in timePts)
            {
                XmlElement eltTimePt = XmlHelper.AddChild(eltTimeMap, "timept");
                eltTimePt.SetAttribute("time", GetPreciseDuration(
                     timePt.time.Nanos));
                eltTimePt.SetAttribute("value", GetPreciseDuration(
                     timePt.value.Nanos));
                eltTimePt.SetAttribute("interp", "linear");
            }
        }
        private void ExportPanCrop(XmlElement eltClipElement, VideoEvent trackEvent)
        {
            // The event's pan/crop is classified into one kind and each kind has its own writer;
            // mixed motion is logged and skipped, and any other kind writes nothing.
            PanCropExport panCropScaleType = VegasCommon.GetPanCropExportType(trackEvent);
            PanCropExportDelegate panCropExport = null;
            switch (panCropScaleType)
            {
                case PanCropExport.Scale:
                    panCropExport = ExportPanCropScale;
                    break;
                case PanCropExport.Crop:
                    panCropExport = ExportPanCropCrop;
                    break;
                case PanCropExport.Rotate:
                    panCropExport = ExportPanCropRotate;
                    break;
                case PanCropExport.Mixed:
                    log(string.Format(
                        Fcp7ExportRes.IgnoreLogEventPanCropMixed,
                            trackEvent.Start, trackEvent.Track.DisplayIndex));
                    return;
                default:
                    return;
            }

            panCropExport(eltClipElement, trackEvent);
        }
        /// <summary>
        /// Shared signature of the three pan/crop writers chosen in ExportPanCrop.
        /// </summary>
        private delegate void PanCropExportDelegate(XmlElement eltClipItem, VideoEvent trackEvent);


        private XmlElement CreateParameter(XmlElement eltParent, string name)
        {
            // Starts a keyframed param with empty keyValues and keyTimes, which AddParamKeyframe
            // reads and extends.
            XmlElement eltParam = XmlHelper.AddChild(eltParent, "param");
            eltParam.SetAttribute("name", name);
            eltParam.SetAttribute("keyValues", "");
            eltParam.SetAttribute("keyTimes", "");
            return eltParam;
        }
        private void AddParamKeyframe(XmlElement eltParam, string value, string time)
        {
            XmlAttribute keyValues =
                eltParam.Attributes["keyValues"];
            XmlAttribute keyTimes =
                eltParam.Attributes["keyTimes"];
            // Values and times are appended in step with semicolon separators, so the nth value
            // pairs with the nth time: two calls give keyValues "a;b" and keyTimes "t1;t2".
            if (keyValues.InnerText != "")
            {
                keyValues.InnerText += ";";
            }
            keyValues.InnerText += value;

            if (keyTimes.InnerText != "")
            {
                keyTimes.InnerText += ";";
            }
            keyTimes.InnerText += time;
        }
        /// <summary>
        /// FCPX/FCP7 use an anchor point to position and scale eg. if position is 0,0 and scale is 50,50, the image will shrink
        /// but all edges will touch the boundaries of the media.  If the anchorpoint is instead the middle of the image, then the
        /// edges of the image will be in the middle of the border and will be cut off by the image border.
        /// FCPX doesn't seem to support anchorpoint for adjust-scale so we have to use position to shift the image wanted to 
        /// the center by the amount the images edges would otherwise shift
        /// 
        /// </summary>
        /// <param name="eltClipElement"></param>
        /// <param name="trackEvent"></param>
        private void ExportPanCropScale(XmlElement eltClipElement, VideoEvent trackEvent)
        {
            float mediaWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float mediaHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float mediaCenterX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
            float mediaCenterY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;
            // An existing adjust-transform is reused, but new scale and position params are added
            // to it on every call.
            XmlElement eltAdjustTransformFilter = eltClipElement["adjust-transform"];
            if (eltAdjustTransformFilter == null)
            {
                eltAdjustTransformFilter = XmlHelper.AddChild(eltClipElement,
                    "adjust-transform");
            }
            XmlElement eltScaleParam = CreateParameter(eltAdjustTransformFilter, "scale");
            XmlElement eltPositionParam = CreateParameter(eltAdjustTransformFilter, "position");
            // Key times are the source start from GetStartAttributeFrameCount plus each keyframe
            // position, the same time base as the clip's start attribute.
            long offset = GetStartAttributeFrameCount(trackEvent);

            foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
            {
                if (VegasCommon.IsPanCropCrop(trackEvent, keyframe))
                {
                    log(string.Format(
                        Fcp7ExportRes.IgnoreLogEventCropAfterScale,
                            (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                if (VegasCommon.IsPanCropRotate(trackEvent, keyframe))
                {
                    log(string.Format(
                        Fcp7ExportRes.IgnoreLogEventRotateAfterScale,
                            (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                // Keyframe width and height are its bottom and left edge lengths; a negative
                // length logs and returns, leaving any keys already written.
                float scaleX = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float scaleY = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);
                if (scaleX < 0 || scaleY < 0)
                {
                    log(string.Format(Fcp7ExportRes.IgnoreLogEventNegativeScale,
                       trackEvent.Start, trackEvent.Track.DisplayIndex));
                    return;
                }
                VideoMotionVertex center =
                    new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2,
                        (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
                // Position is the media center's offset from the keyframe center over the keyframe
                // size, as a percent, with X also multiplied by project width over height. Media
                // center X 960, keyframe center 860, width 960 and a 1920x1080 project give
                // (100/960) * 1920/1080 * 100, about 18.5.
                float positionX = ((mediaCenterX - center.X) / scaleX) *
                    myProject.Video.Width / myProject.Video.Height * 100;
                float positionY = ((center.Y - mediaCenterY) / scaleY) *
                    myProject.Video.Height / myProject.Video.Height * 100;
                string time = GetDuration(offset + keyframe.Position.FrameCount, GetProjectFrameDuration());
                AddParamKeyframe(eltPositionParam,
                    string.Format(CultureInfo.InvariantCulture, "{0} {1}", positionX, positionY), time);
                // Scale is media size over keyframe size, so a keyframe half the media width gives
                // 2.
                float scaleXFactor = mediaWidth / scaleX;
                float scaleYFactor = mediaHeight / scaleY;
                AddParamKeyframe(eltScaleParam,
                    string.Format(CultureInfo.InvariantCulture, "{0} {1}", scaleXFactor, scaleYFactor), time);
            }
        }
        /// <summary>
        /// FCPX has no pan/crop equivalent but we want to mimic the information we lose
        /// in the vegas to fcpx and back to vegas conversion, so try to make them appear
        /// similar to the vegas information eg. viewportsize and viewportposition
        /// </summary>
        /// <param name="eltClipElement"></param>
        /// <param name="trackEvent"></param>
        private void ExportPanCropCrop(XmlElement eltClipElement, VideoEvent trackEvent)
        {
            // Crop always adds a new trim-mode adjust-crop with four keyframed edges.
            XmlElement eltAdjustCrop = XmlHelper.AddChild(eltClipElement, "adjust-crop");
            eltAdjustCrop.SetAttribute("mode", "trim");
            XmlElement eltAdjustRect = XmlHelper.AddChild(eltAdjustCrop, "trim-rect");
            XmlElement eltCropLeftParam = CreateParameter(eltAdjustRect, "left");
            XmlElement eltCropRightParam = CreateParameter(eltAdjustRect, "right");
            XmlElement eltCropTopParam = CreateParameter(eltAdjustRect, "top");
            XmlElement eltCropBottomParam = CreateParameter(eltAdjustRect, "bottom");
            float mediaWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float mediaHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float mediaCenterX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
            float mediaCenterY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;


            long offset = GetStartAttributeFrameCount(trackEvent);
            foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
            {
                if (VegasCommon.IsPanCropScale(trackEvent, keyframe))
                {
                    log(string.Format(
                        Fcp7ExportRes.IgnoreLogEventScaleAfterCrop,
                            (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                if (VegasCommon.IsPanCropRotate(trackEvent, keyframe))
                {
                    log(string.Format(
                        Fcp7ExportRes.IgnoreLogEventRotateAfterCrop,
                            (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }

                float scaleX = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float scaleY = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);
                VideoMotionVertex center =
                    new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2,
                        (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
                float cropLeft = 0;
                float cropRight = 0;
                float cropTop = 0;
                float cropBottom = 0;
                // Each edge starts from the keyframe center's shift from the media center as a
                // fraction of media size, added to left and top and taken from right and bottom,
                // then gains half the uncovered fraction. Width 1920 with a centered 960-wide
                // keyframe gives shift 0 and uncovered 0.5, so 0.25 for left and right.
                float centerFracX = (center.X - mediaCenterX) / mediaWidth;
                float centerFracY = (center.Y - mediaCenterY) / mediaHeight;
                cropLeft += centerFracX;
                cropRight -= centerFracX;
                cropTop += centerFracY;
                cropBottom -= centerFracY;
                float scaleFracX = (mediaWidth - scaleX) / mediaWidth;
                float scaleFracY = (mediaHeight - scaleY) / mediaHeight;
                cropLeft += scaleFracX / 2;
                cropRight += scaleFracX / 2;
                cropTop += scaleFracY / 2;
                cropBottom += scaleFracY / 2;
                // Fractions become percents, and left and right are also multiplied by project
                // width over height: 0.25 at 1920x1080 gives about 44.4.
                cropLeft = cropLeft * myProject.Video.Width / myProject.Video.Height * 100;
                cropRight = cropRight * myProject.Video.Width / myProject.Video.Height * 100;
                cropTop = cropTop * myProject.Video.Height / myProject.Video.Height * 100;
                cropBottom = cropBottom * myProject.Video.Height / myProject.Video.Height * 100;

                // All four edges share one key time per keyframe.
                string time = GetDuration(offset + keyframe.Position.FrameCount, GetProjectFrameDuration());
                AddParamKeyframe(eltCropLeftParam, cropLeft.ToString(CultureInfo.InvariantCulture), time);
                AddParamKeyframe(eltCropRightParam, cropRight.ToString(CultureInfo.InvariantCulture), time);
                AddParamKeyframe(eltCropTopParam, cropTop.ToString(CultureInfo.InvariantCulture), time);
                AddParamKeyframe(eltCropBottomParam, cropBottom.ToString(CultureInfo.InvariantCulture), time);

            }
        }
        private void ExportPanCropRotate(XmlElement eltClipElement, VideoEvent trackEvent)
        {
            float mediaCenterX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
            float mediaCenterY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;
            // Rotation always adds a new adjust-transform holding rotation, position and anchor
            // params.
            XmlElement eltAdjustTransformFilter = XmlHelper.AddChild(eltClipElement, "adjust-transform");
            XmlElement eltRotateParam = CreateParameter(eltAdjustTransformFilter, "rotation");
            XmlElement eltPositionParam = CreateParameter(eltAdjustTransformFilter, "position");
            XmlElement eltAnchorParam = CreateParameter(eltAdjustTransformFilter, "anchor");
            long offset = GetStartAttributeFrameCount(trackEvent);
            foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
            {

                if (VegasCommon.IsPanCropScale(trackEvent, keyframe))
                {
                    log(string.Format(
                        Fcp7ExportRes.IgnoreLogEventScaleAfterRotate,
                            (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                if (VegasCommon.IsPanCropCrop(trackEvent, keyframe))
                {
                    log(string.Format(
                        Fcp7ExportRes.IgnoreLogEventCropAfterRotate,
                            (trackEvent.Start + keyframe.Position).ToString(), trackEvent.Track.DisplayIndex));
                }
                float scaleX = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float scaleY = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);
                VideoMotionVertex center =
                    new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2,
                        (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
                // Same center-offset position as in ExportPanCropScale; here it is negated into
                // the anchor with two decimals, while position stays 0 0 at every key.
                float positionX = ((mediaCenterX - center.X) / scaleX) *
                    myProject.Video.Width / myProject.Video.Height * 100;
                float positionY = ((center.Y - mediaCenterY) / scaleY) *
                    myProject.Video.Height / myProject.Video.Height * 100;
                string time = GetDuration(offset + keyframe.Position.FrameCount, GetProjectFrameDuration());
                AddParamKeyframe(eltAnchorParam,
                    string.Format("{0} {1}", (-positionX).ToString("0.00", CultureInfo.InvariantCulture), (-positionY).ToString("0.00", CultureInfo.InvariantCulture)), time);
                AddParamKeyframe(eltPositionParam,
                    string.Format("{0} {1}", 0, 0), time);
                // The keyframe rotation is multiplied by 57.2957795, which is 180/π, and keyed at
                // the same time as the anchor and position.
                AddParamKeyframe(eltRotateParam, (keyframe.Rotation * 57.2957795).ToString(CultureInfo.InvariantCulture),
                    GetDuration(offset + keyframe.Position.FrameCount, GetProjectFrameDuration()));
            }
        }
    }
}
