using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ScriptPortal.Vegas;
using AafParserWrapper;
using ProjectInterchange;
using Track = ScriptPortal.Vegas.Track;
using Effect = AafParserWrapper.Effect;
using Transition = AafParserWrapper.Transition;
using Event = AafParserWrapper.Event;

namespace VegasScripts
{
    public enum TrackType
    {
        TRACK_VIDEO,
        TRACK_AUDIO,
        TRACK_UNKNOWN
    };

    /// <summary>
    /// Builds a project from an AAF file in four passes: media, then tracks and events, then Pro
    /// Tools fade cleanup, then markers. Per-import state (media pool lookup, sequence edit rate)
    /// lives in fields, so one instance imports one file at a time.
    /// </summary>
    public class AafImporter : IImporter
    {
        Project myProject;
        List<string> mediaLocations = new List<string>();
        /// <summary>
        /// Maps clip Id to the Media added for it. Clips with no path or no resolvable file get no
        /// entry, so lookups for them yield null.
        /// </summary>
        Hashtable mediaReferences = new Hashtable();
        /// <summary>
        /// Stays -1 until ImportSequence sets it from the timecode or first track. Every frame
        /// conversion after that divides by it.
        /// </summary>
        double seqEditRate = -1;
        LogCallback log;


        /// <summary>
        /// Clips must be imported before the sequence because events find their media by clip Id in
        /// mediaReferences.
        /// </summary>
        public void Import(string fileName, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            this.myProject = project;
            this.log = log;

            AafFile aafFile = null;
            try
            {
                aafFile = new AafFile(fileName);

                if (aafFile == null)
                {
                    throw new Exception(ProjectInterchange.Resources.AafImport.AafImportRes.ErrorAafParser);
                }

                ImportClips(aafFile);
                ImportSequence(aafFile);
                // Runs after ImportSequence because it wipes the fade lengths set there from
                // transitions.
                if (aafFile.IsPTFile())
                {
                    RemoveQuickfadeAudioEdits();
                }
                ImportMarkers(aafFile);
            }
            catch (Exception ex)
            {
                // An exception whose message is exactly "cancelled" ends the import quietly.
                // Everything else is rethrown, and the finally still disposes the parser.
                if (ex.Message == "cancelled") return;
                else throw;
            }
            finally
            {
                if (aafFile != null)
                {
                    aafFile.Dispose();
                }
            }
        }

        // Reset the fade lengths of all events on audio tracks
        private void RemoveQuickfadeAudioEdits()
        {
            foreach (Track t in myProject.Tracks)
            {

                if (!t.IsAudio())
                { // skip video track
                    continue;
                }

                foreach (TrackEvent ev in t.Events)
                {
                    // Zeroes both fades on every audio event, including crossfades rebuilt from
                    // transitions. Video events keep theirs.
                    ev.FadeIn.Length = ProjectTimecode.FromNanos(myProject, 0);
                    ev.FadeOut.Length = ProjectTimecode.FromNanos(myProject, 0);
                }
            }
        }

        #region import clips
        /// <summary>
        /// Linear search. Returns the first clip with a matching Id, or null if there is none.
        /// </summary>
        private Clip FindClip(List<Clip> clips, string id)
        {
            Clip clip = null;
            foreach (Clip c in clips)
            {
                if (c.Id == id)
                {
                    clip = c;
                    break;
                }
            }

            return clip;
        }

        private void ImportClips(AafFile aafFile)
        {
            foreach (Clip c in aafFile.GetClips())
            {
                if (c.Path == null)
                { // ignore clips with no path
                    continue;
                }

                // test if path is file path or URI
                Uri uriResult;
                // Strips the Windows long-path prefix so the path can parse as a URI or be
                // resolved as a plain path.
                String localPath = c.Path.Replace("\\\\?\\", "");
                if (Uri.TryCreate(localPath, UriKind.Absolute, out uriResult))
                {
                    localPath = uriResult.LocalPath;
                }

                // May return null when the media cannot be located, and the clip is then left out
                // of mediaReferences.
                string filePath = VegasCommon.GetImportMediaPath(localPath, mediaLocations);

                // add media to project media pool
                if (null != filePath)
                {
                    Media media = myProject.MediaPool.AddMedia(filePath);
                    mediaReferences[c.Id] = media;
                }
            }
        }
        #endregion

        #region import sequence
        private void ImportSequence(AafFile aafFile)
        {
            // With no tracks, the frame rate, start time and ruler format are left untouched.
            if (aafFile.GetTracks().Count == 0)
            {
                return;
            }

            //set timecode info
            TimeCodeInfo tcInfo = aafFile.GetTimeCode();

            //if VideoTelecineFlags are used, takes the higher frame rate value
            seqEditRate = GetEditRate((tcInfo.FrameRate > 0) ? tcInfo.FrameRate : aafFile.GetTracks()[0].editRate);

            // set frame rate 
            myProject.Video.FrameRate = seqEditRate;

            // set start Tc
            myProject.Ruler.StartTime = ProjectTimecode.FromFrames(myProject, tcInfo.StartTc);

            // set timecode format to ndf if formerly df and source is ndf
            myProject.Ruler.Format = (myProject.Ruler.Format == RulerFormat.SmpteDrop && !tcInfo.Drop) ? RulerFormat.SmpteNonDrop : myProject.Ruler.Format; 

            //helpers
            Timecode offset = ProjectTimecode.FromNanos(myProject, 0);
            // offset and duration are reused for every event through FrameCount. offset is the
            // running playhead in project frames and is reset for each track.
            Timecode duration = ProjectTimecode.FromNanos(myProject, 0);

            foreach (AafParserWrapper.Track t in aafFile.GetTracks())
            {
                offset.FrameCount = 0;
                // Tracks whose events reference no known clip track are skipped entirely and get
                // no project track.
                TrackType trackType = GetTrackType(aafFile.GetClips(), t);
                // track type determined by referenced clips
                if (trackType == TrackType.TRACK_UNKNOWN) continue;
                bool isVideo = trackType == TrackType.TRACK_VIDEO;

                Track vegTrack = AddTrack(isVideo);
                long transitionOvlp = 0;

                // Events are processed strictly in order. A transition's overlap is carried in
                // transitionOvlp to the next clip event, or taken off the previous event's
                // fade-out, so reordering the loop breaks the timeline.
                for (int i = 0; i < t.NumEvents(); i++)
                {
                    Event ev = t[i];
                    // Converts the event length from track edit-rate units into sequence frames.
                    duration.FrameCount = GetFrameNum(ev.Duration, t.editRate, seqEditRate);

                    // ignore events of zero length
                    if (duration.FrameCount == 0) 
                    {
                        continue; 
                    }

                    // import clips
                    if (ev is NamedEvend)
                    {
                        // Invalid clip events still take up time so that later events stay in
                        // place, but no event is created for them.
                        if (!ValidateEvent(aafFile.GetClips(), ev))
                        {
                            offset.FrameCount += duration.FrameCount;
                            continue;
                        }

                        Timecode fadeIn = ProjectTimecode.FromNanos(myProject, 0);
                        Timecode fadeOut = ProjectTimecode.FromNanos(myProject, 0);
                        // A transition before this clip becomes this clip's fade-in, and the clip
                        // starts earlier by the same amount so the two events overlap. For
                        // example, at offset 100 with a 10-frame transition, the event starts at
                        // 90 with a 10-frame fade-in.
                        fadeIn.FrameCount = transitionOvlp;
                        offset.FrameCount -= transitionOvlp;
                        transitionOvlp = 0;

                        // The fade-out is always zero here. A later transition followed by filler
                        // may set it on this event afterwards.
                        TrackEvent trackEv = AddEvent(vegTrack, offset, duration, fadeIn, fadeOut, isVideo);

                        //add media to track event
                        Media media = (mediaReferences[(ev as NamedEvend).Id] as Media);
                        if (null != media)
                        {
                            MediaStream ms = GetMediaStream(media, isVideo);
                            trackEv.AddTake(ms, true);
                            // The take offset is the source in-point converted to sequence frames.
                            trackEv.ActiveTake.Offset = ProjectTimecode.FromFrames(myProject, GetFrameNum((ev as NamedEvend).InPoint, t.editRate, seqEditRate));

                            // map audio channels
                            if (!isVideo)
                            {
                                byte hasVideo = Convert.ToByte(FindClip(aafFile.GetClips(), (ev as NamedEvend).Id).HasVideo);
                                // PhysicalNumber is treated as 1-based, so 1 selects source
                                // channel 0.
                                int srcChannel = (ev as NamedEvend).PhysicalNumber - 1;

                                // Sources with more than two channels get one channel picked out.
                                // Mono or stereo sources are mapped as left/right.
                                if ((ms as AudioStream).Channels > 2)
                                { // map channel
                                    trackEv.ActiveTake.SetAudioChannels(srcChannel, 1);
                                }
                                else
                                { // map to left/right
                                    (trackEv as AudioEvent).Channels = AudioTrackChannels.Stereo;
                                }
                            }
                        }
                    }
                    // import effects
                    else if (ev is Effect)
                    {
                        // check if filter supported
                        if (vegTrack.IsAudio())
                        {
                            // Effects are applied against the whole track, so they take the track
                            // and index rather than the event alone.
                            ImportAudioEffects(vegTrack, t, i, aafFile.GetClips());
                        }
                        else if (vegTrack.IsVideo())
                        {
                            ImportVideoEffects(vegTrack, t, i);
                        }
                    }
                    else if (ev is Transition)
                    {
                        log(string.Format(ProjectInterchange.Resources.AafImport.AafImportRes.LogTransitionConvertToCrossFade, vegTrack.Index, offset));
                        long transitionDur = GetFrameNum(ev.Duration, t.editRate, seqEditRate);

                        // in case there are no more events after the transition, it will not be added to
                        // the track. we must account for overlaping in the playhead advancement
                        if (((i + 1) < t.NumEvents()) && (t[i + 1] is Filler))
                        {
                            Timecode fadeOutLen = ProjectTimecode.FromNanos(myProject, 0);
                            fadeOutLen.FrameCount = transitionDur;
                            vegTrack.Events[vegTrack.Events.Count - 1].FadeOut.Length = fadeOutLen;

                            offset.FrameCount -= transitionDur;
                        }
                        else
                        {
                            // used to set fade-in length on next event
                            transitionOvlp = transitionDur;
                        }
                    }

                    // don't advance time line if these events where added separately (our representation of cross-fade)
                    if (!(ev is Transition) && !(ev is Effect))
                    {
                        offset.FrameCount += duration.FrameCount;
                    }
                }           
            }
        }

        //import supported video effects
        private void ImportVideoEffects(Track vegTrack, AafParserWrapper.Track t, int eventIdx)
        {
            // Only composite effects become keyframes. Opacity parameters are scaled by 0.01, so a
            // value of 100 maps to 1.0.
            if ((t[eventIdx] as Effect).Type == EffectType.EFFECT_COMPOSITE)
            {
                AddKeyFrames(EnvelopeType.Composite, vegTrack, t, eventIdx, 0.01, 0.0);
            }
        }

        //import supported audio effects
        private void ImportAudioEffects(Track vegTrack, AafParserWrapper.Track t, int eventIdx, List<Clip> clips)
        {
            Event ev = t[eventIdx];

            // check if volume is clip/track volume (in Protools AAF contains no KeyFrames nor parameters)
            int trackClipsCnt = GetTrackClipsCnt(t, clips);
            if ((ev as Effect).Type == EffectType.EFFECT_VOL)
            {
                // A static gain (one parameter and no keyframes) is applied either to the whole
                // track or to the last clip. Parameters[0] is cast to float as it stands.
                if (((ev as Effect).KeyFrames.Count == 0) && ((ev as Effect).Parameters.Count != 0))
                {
                    float vol = (float)((ev as Effect).Parameters[0]);
                    NamedEvend prevClipEv = FindPreviousClipEvent(t, eventIdx, clips);

                    // set track volume if gain effect is over all clips in that track
                    if ((vegTrack.Events.Count == trackClipsCnt) && (vegTrack.Length.FrameCount == GetFrameNum(ev.Duration, t.editRate, seqEditRate)))
                    {
                        (vegTrack as AudioTrack).Volume = vol;
                    }
                    // set clip volume (if it isn't already set) but use vol given by effect
                    else if ((null != prevClipEv)
                        && (prevClipEv.Duration == ev.Duration)
                        && (vol <= 1))
                    {
                        vegTrack.Events[vegTrack.Events.Count - 1].FadeIn.Gain = vol;
                    }
                }

                // Volume keyframes are used unscaled. This call does nothing when the effect has
                // no keyframes.
                AddKeyFrames(EnvelopeType.Volume, vegTrack, t, eventIdx, 1.0, 0.0);
            }
            else if ((ev as Effect).Type == EffectType.EFFECT_PAN)
            {
                if (((ev as Effect).KeyFrames.Count == 0) && ((ev as Effect).Parameters.Count != 0) && (vegTrack.Events.Count == trackClipsCnt))
                {
                    (vegTrack as AudioTrack).PanX = (float)((ev as Effect).Parameters[0]) * 2.0f - 1.0f;
                }

                // Keyframe pan uses the same 0..1 to -1..1 mapping and is then negated inside
                // AddKeyFrames.
                AddKeyFrames(EnvelopeType.Pan, vegTrack, t, eventIdx, 2.0, -1.0);
            }
            else
            {
                log(ProjectInterchange.Resources.AafImport.AafImportRes.LogImportEffectUnknown);
            }
        }
        #endregion

        #region import markers
        private void ImportMarkers(AafFile aafFile)
        {
            foreach (AafParserWrapper.Marker m in aafFile.GetMarkers())
            {
                // Marker positions are taken as project frames with no edit-rate conversion.
                ScriptPortal.Vegas.Marker vegMarker = new ScriptPortal.Vegas.Marker(
                    ProjectTimecode.FromFrames(myProject, m.Position),
                    m.Message);
                
                myProject.Markers.Add(vegMarker);
            }
        }
        #endregion

        #region import helpers
        /// <summary>
        /// The first clip event that references an existing clip track decides the type of the
        /// whole track.
        /// </summary>
        private TrackType GetTrackType(List<Clip> clips, AafParserWrapper.Track t)
        {
            for (int i = 0; i < t.NumEvents(); i++)
            {
                Event ev = t[i];
                if (ev is NamedEvend)
                {
                    Clip clip = FindClip(clips, (ev as NamedEvend).Id);
                    if (null != clip)
                    {
                        if (TrackExist(clip, (ev as NamedEvend).TrackNumber))
                        {
                            if (clip.IsTrackVideo((ev as NamedEvend).TrackNumber))
                            {
                                return TrackType.TRACK_VIDEO;
                            }
                            else
                            {
                                return TrackType.TRACK_AUDIO;
                            }
                        }
                    }
                }
            }
            return TrackType.TRACK_UNKNOWN;
        }

        private bool TrackExist(Clip clip, int key)
        {
            foreach (DictionaryEntry t in clip.GetTrackTypes())
            {

                // Equals on the boxed key is exact about type, so only an int key with the same
                // value matches.
                if (t.Key.Equals(key))
                {
                    return true;
                }
            }
            return false;
        }

        // in some cases events point to clip which doesn't have the referenced track type
        // these are not created in vegas and therefore excluded from timeline calculations
        private bool ValidateEvent(List<Clip> clips, Event e)
        {
            Clip clip = FindClip(clips, (e as NamedEvend).Id);
            if ((null != clip) && TrackExist(clip, (e as NamedEvend).TrackNumber))
            {
                return true;
            }

            return false;
        }

        // there must be no other events between effect event and clip event
        // which the effect is applied on
        private NamedEvend FindPreviousClipEvent(AafParserWrapper.Track t, int eventIdx, List<Clip> clips)
        {
            // Only the nearest clip event is looked at. If it is invalid the result is null, and
            // the search does not go further back.
            for (int i = eventIdx - 1; i >= 0; i--)
            {
                if (t[i] is NamedEvend)
                {
                    if (ValidateEvent(clips, t[i]))
                    {
                        return (t[i] as NamedEvend);
                    }

                    return null;
                }
            }

            return null;
        }

        //void events are skipped in the count
        private int GetTrackClipsCnt(AafParserWrapper.Track t, List<Clip> clips)
        {
            int cnt = 0;
            for (int i = 0; i < t.NumEvents(); i++)
            {
                if ((t[i] is NamedEvend) && ValidateEvent(clips, t[i]))
                {
                    cnt++;
                }
            }

            return cnt;
        }

        //event start is considered where clip/filler ev start, after transitions reducing for the overlap
        private long GetEffectStartTime(AafParserWrapper.Track t, int eventIdx)
        {
            long ret = 0;
            for (int i = eventIdx; i >= 0; i--)
            {
                if ((t[i] is NamedEvend) || (t[i] is Filler))
                {
                    ret += t[i].Duration;
                }
                else if (t[i] is Transition)
                {
                    ret -= t[i].Duration;
                }
            }
            return ret - t[eventIdx].Duration;
        }

        // for each keyframe time in the track event, calc its exact
        // placement on entire timeline, so a curve will be imported
        // identically (compared to the source aaf file)
        private void AddKeyFrames(EnvelopeType envType, Track vegTrack, AafParserWrapper.Track t, int eventIdx, double mult, double sum)
        {
            // Effects without both keyframes and parameters add no envelope points.
            if (((t[eventIdx] as Effect).KeyFrames.Count > 0) && ((t[eventIdx] as Effect).Parameters.Count > 0))
            {
                // Every keyframe needs its own parameter value. The error text names only Volume
                // or Pan, so composite effects are reported as Pan.
                if ((t[eventIdx] as Effect).KeyFrames.Count != (t[eventIdx] as Effect).Parameters.Count)
                {
                    throw new Exception(string.Format(ProjectInterchange.Resources.AafImport.AafImportRes.ErrorInvalidEffectKeyFrames,
                        envType.Equals(EnvelopeType.Volume) ? "Volume" : "Pan"));
                }

                Envelope env = VegasCommon.GetTrackEnvelope(vegTrack, envType);
                long effStart = GetFrameNum(GetEffectStartTime(t, eventIdx), t.editRate, seqEditRate);
                for (int i = 0; i < ((t[eventIdx] as Effect).Parameters.Count); i++)
                {
                    Timecode kfTc = ProjectTimecode.FromFrames(myProject,
                        GetFrameNum((t[eventIdx] as Effect).KeyFrames[i], t.editRate, seqEditRate) + effStart);
                    // The value is rescaled with mult and then offset by sum. Pan: 0.75*2-1 = 0.5,
                    // and after negation -0.5.
                    double kfVal = ((double)(t[eventIdx] as Effect).Parameters[i] * mult) + sum;

                    // ch.Pan (-1 Left, 1 Right), OpenVideo (0 Left, 1 Right)
                    if (envType == EnvelopeType.Pan) kfVal = -kfVal;

                    // overwrite existing points (must be identical size anyway)
                    EnvelopePoint pt = env.Points.GetPointAtX(kfTc);
                    if (pt == null)
                    {
                        pt = new EnvelopePoint(kfTc, kfVal, CurveType.Linear);
                        env.Points.Add(pt);
                    }
                    else
                    {
                        pt.Y = kfVal;
                    }
                }
            }
        }

        private MediaStream GetMediaStream(Media media, bool isVideo)
        {
            // The first stream of the needed type is used. If the media has none, an offline
            // stream is created so the take can still be added.
            MediaStream ms = !isVideo ? media.GetAudioStreamByIndex(0) : media.GetVideoStreamByIndex(0);
            if (null == ms)
            {
                ms = media.CreateOfflineStream(isVideo ? MediaType.Video : MediaType.Audio);
            }
            return ms;
        }

        /// <summary>
        /// Map the timecode frame rate of the AAF file to the project frame rate
        /// (i.e. 59.94 for 60).
        /// NOTE: this is the only place you need to approximate a frame rate
        /// </summary>
        /// <param name="tcFrameRate">Timecode Frame Rate from AAF file</param>
        /// <returns>project frame rate</returns>
        private double GetEditRate(double tcFrameRate)
        {
            // Rounds to an integer before matching, so 23.976 and 24 both give 23.98, and 29.97
            // and 30 both give 29.97. Any other rate aborts the import.
            switch ((int)Math.Round(tcFrameRate))
            {
                case 24: 
                    return 23.98;
                case 25: 
                    return 25.0;
                case 30: 
                    return 29.97; 
                case 50: 
                    return 50.0; 
                case 60: 
                    return 59.94; 
                default: 
                    throw new Exception(string.Format(ProjectInterchange.Resources.AafImport.AafImportRes.ErrorUnkownEditRate, tcFrameRate)); 
            }
        }

        private long GetFrameNum(long time, double editRate, double frameRate)
        {
            long ret = time;
            // Conversion only happens when the rounded rates differ. Matching rates, or a
            // frameRate of 0, return the time unchanged.
            if (frameRate != 0 && Math.Round(editRate) != Math.Round(frameRate))
            {
                double frameNum = (time * frameRate) / editRate;
                // The scaled value is rounded up to a whole frame. For example, time 10 at 25 to
                // 29.97 gives 11.988, which is fractional, so the result is 12.
                ret = (long)frameNum + (((frameNum % 1) == 0) ? 0 : 1);
            }

            return ret;
        }

        #endregion

        #region import helpers
        /// <summary>
        /// Add a new track to the project.
        /// </summary>
        /// <param name="isVideo">track media type</param>
        /// <returns>the new track</returns>
        private Track AddTrack(bool isVideo)
        {
            // New tracks always go at the end, so tracks keep their AAF order after any existing
            // tracks.
            int index = myProject.Tracks.Count;
            Track track = null;
            if (isVideo == false)
            {
                track = new AudioTrack(myProject, index, "");
                myProject.Tracks.Add(track);
            }
            else
            {
                track = new VideoTrack(myProject, index, "");
                myProject.Tracks.Add(track);
            }
            return track;
        }

        /// <summary>
        /// Dynamically choose between Audio events or Video events according to the track type
        /// </summary>
        /// <param name="track">track which event will be added to</param>
        /// <param name="tcStart">event start time</param>
        /// <param name="tcLength">event length</param>
        /// <param name="fadeIn">fade in length</param>
        /// <param name="fadeOut">fade out length</param>
        /// <param name="isVideo">track type</param>
        /// <returns>track event which was added to the track</returns>
        private TrackEvent AddEvent(Track track, Timecode tcStart, Timecode tcLength, Timecode fadeIn, Timecode fadeOut, bool isVideo)
        {
            TrackEvent ev = null;
            if (isVideo == false)
            {
                ev = new AudioEvent(myProject, tcStart, tcLength);
            }
            else
            {
                ev = new VideoEvent(myProject, tcStart, tcLength);
            }

            // Fades are set only after the event is added to the track.
            track.Events.Add(ev);

            ev.FadeIn.Length = fadeIn;
            ev.FadeOut.Length = fadeOut;
            return ev;
        }
        #endregion
    }
}
