using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ScriptPortal.Vegas;
using System.Windows.Forms;
using ProjectInterchange.Resources.Fcp7Import;
using System.Runtime.InteropServices;
using System.Globalization;

namespace VegasScripts
{
    /// <summary>
    /// Common static methods for comunication with Vegas APIs and
    /// entities used by both import and export.
    /// </summary>
    public class VegasCommon
    {
        public const string ProjectInterchangeHelper = "ProjectInterchangeHelper.dll";

        [DllImport( ProjectInterchangeHelper, CharSet = CharSet.Unicode)]
        private static extern int GetTrackChannels(char[] path, int[] channels);

        [DllImport(ProjectInterchangeHelper, CharSet = CharSet.Unicode)]
        private static extern int IsMovFile(char[] path);

        [DllImport(ProjectInterchangeHelper, CharSet = CharSet.Unicode)]
        public static extern int GetStartTimeCode(char[] path);

        public static bool IsNTSC(double rate) {
            // Fractional rates such as 29.97 round up but floor down, so they differ; integer
            // rates match.
            return Math.Round(rate) != Math.Floor(rate);
        }

        public static bool IsDropFrame(double rate)
        {
            return IsNTSC(rate);
        }

        public static bool IsAnamorphic(double PAR)
        {
            // Exact double comparison, so only these two values computed the same way count.
            if (1.4567901234567902 == PAR || 1.2121212121212122 == PAR)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Format file path for usage in export. Currently needed since
        /// on Windows Media is referenced to by e.g. "file://localhost/c:/myMovie.mp4"
        /// </summary>
        /// <param name="filePath">path to be formatted</param>
        /// <returns>formatted path</returns>
        public static string GetExportPath(string filePath)
        {
            // Full path first so relative paths become absolute before the scheme is prepended.
            string path = Path.GetFullPath(filePath);

            // The location of the media in importers and exporters is always specified with forward slashes.
            path = path.Replace("\\", "/");
            path = "file://localhost/" + path;
            return path;
        }

        /// <summary>
        /// Check if track event has transition using FCP rules.
        /// </summary>
        /// <param name="trackEventIdx"></param>
        /// <param name="events"></param>
        public static bool TrackEventHasTransition(int trackEventIdx, TrackEvents events)
        {
            // Vegas does not have explicit info on transistions so FCP rule is used to
            // determine if event has transition. Based on that model Vegas imports might
            // not support transistions from other systems since only fade length > 1 is 
            // used to determine if event has transitions.
            return trackEventIdx >= 0 && trackEventIdx < events.Count &&
                trackEventIdx+1  < events.Count &&
                (events[trackEventIdx].End > events[trackEventIdx+1].Start &&
                events[trackEventIdx+1].FadeIn.Length.FrameCount > 0);
        }

        public static int GetAudioEventChannelCount(AudioEvent trackEvent)
        {
  
            int count = trackEvent.ActiveTake.AudioChannelCount;
            // A two-channel take used as one side only counts as mono.
            if (count == 2 && trackEvent.Channels != AudioTrackChannels.Stereo)
            {
                count = 1;
            }
            
           return count; 
        }
        public static int GetAudioEventFirstChannelIndex( AudioEvent trackEvent)
        {
            
            int firstChannelIndex = trackEvent.ActiveTake.FirstAudioChannelIndex;
            if (trackEvent.ActiveTake.AudioChannelCount == 2 &&
                trackEvent.Channels == AudioTrackChannels.RightChannel)
            {
                // Only the right channel of a stereo take selected gives index 1.
                firstChannelIndex = 1;
            }  
            return firstChannelIndex;
        }


        /// <summary>
        /// Determine if media is generated (i.e. bars and tone) or not
        /// </summary>
        /// <param name="media">Vegas media object to check</param>
        /// <returns>true if media is generated, false otherwise</returns>
        public static bool IsMediaGenerated(Media media)
        {
            return media.Generator != null;
        }

        /// <summary>
        /// Determine if media is itself a project file of the host (.veg)
        /// </summary>
        public static bool IsNestedProject(Media media)
        {
            return Path.GetExtension(media.FilePath).ToLower() == ".veg";
        }

        /// <summary>
        /// Check if media is a quicktime movie
        /// </summary>
        /// <param name="filePath">Full path to a media file</param>
        /// <returns>true if it is a quicktime, false otherwise</returns>
        public static bool IsMovFile(string filePath)
        {
            return IsMovFile((filePath + "\0").ToCharArray()) == 1;
        }

        /// <summary>
        /// Return the start timecode of the source media, if any. Property is supported
        /// with MXF media and QuickTime.
        /// </summary>
        /// <param name="media">Vegas media object</param>
        /// <returns>Start timecode</returns>
        public static long GetStartTimecode(Media media)
        {
            return media.TimecodeIn.FrameCount;
        }

        /// <summary>
        /// Check how many channels track has.
        /// </summary>
        /// <param name="audioStream">Stream to fetch info from</param>
        /// <param name="channels">array to be filled with sub track metadata</param>
        /// <returns>Amount of sub tracks</returns>
        public static int GetTrackChannels(AudioStream audioStream, int[] channels)
        {
            int subTrackCount = GetTrackChannels((audioStream.Parent.FilePath + "\0").ToCharArray(), channels);

            // The native helper returns -1 when it cannot read the layout; MXF files then get a
            // guessed layout.
            if (subTrackCount == -1 && Path.GetExtension(audioStream.Parent.FilePath).ToLower() == ".mxf")
            {
                // Assume that MXF contains 8 sud-track IMX interleaved audio if MXF contains 
                // IMX video as Avid does.
                VideoStream vs = audioStream.Parent.GetVideoStreamByIndex(0);
                if (vs != null && !vs.IsOffline && vs.Format.Contains("IMX"))
                {
                    subTrackCount = 1;
                    // One sub-track holding all eight channels.
                    channels[0] = 8;
                }
                else
                {
                    subTrackCount = audioStream.Channels;
                    for (int i = 0; i < subTrackCount; i++)
                    {
                        // One channel per sub-track; channels must be large enough for the
                        // stream's channel count.
                        channels[i] = 1;
                    }
                }
            }

            return subTrackCount;
        }

        /// <summary>
        /// Identify where the selected channels in Vegas sequence mapped in the
        /// source file in terms of sub track numbering.
        /// </summary>
        /// <param name="trackEvent">Sequence event to check</param>
        /// <param name="channelIdx">channel index to check</param>
        /// <param name="chanIdxInTrack">channel index inside sub-track</param>
        /// <returns>the sub-track index for selected channels</returns>
        public static int GetTrackForChannel(AudioEvent trackEvent, int channelIdx, ref int chanIdxInTrack)
        {
            int subTrackIdx = -1;

            char[] path = (trackEvent.ActiveTake.MediaPath + "\0").ToCharArray();
            // Subclips are looked up through their parent file, since the channel layout belongs
            // to that file.
            if (trackEvent.ActiveTake.Media.IsSubclip())
            {
                path = (((Subclip)trackEvent.ActiveTake.Media).ParentMedia.FilePath + "\0").ToCharArray();

            }
            // Fixed to match the native interface's maximum channel count.
            int[] subTracks = new int[20]; // Max channels argument in primitive interface hard coded to 20
            int subTrackCount = GetTrackChannels(path, subTracks);

            int chanIdxSum = 0;
            for (int i = 0; i < subTrackCount; i++)
            {
                // Sub-tracks hold consecutive channels; e.g. sizes 2,2 put channel 3 in sub-track
                // 1 as its second channel.
                if (channelIdx >= chanIdxSum && channelIdx < chanIdxSum + subTracks[i])
                {
                    subTrackIdx = i;
                    chanIdxInTrack = channelIdx - chanIdxSum;
                    break;
                }
                chanIdxSum += subTracks[i];
            }

            // Fallback when the helper gave no match or no layout.
            if (subTrackIdx == -1)
            {
                int channelCount = GetAudioEventChannelCount(trackEvent);

                // track index = source stream index - 1(video) and one based index
                // right channel has index 1
                subTrackIdx = trackEvent.SourceStreamIndex - 1;
                if( channelCount == 2 && GetAudioEventFirstChannelIndex(trackEvent) != channelIdx)
                {
                    // The second channel of a stereo pair goes to the next sub-track.
                    subTrackIdx++;
                }

                chanIdxInTrack = 0;

                VideoStream vs = trackEvent.ActiveTake.Media.GetVideoStreamByIndex(0);
                if (vs != null && !vs.IsOffline && vs.Format.Contains("IMX"))
                {
                    // Interleaved IMX audio keeps all channels in one sub-track, so the channel
                    // index carries over.
                    chanIdxInTrack = channelIdx;
                }
            }

            return subTrackIdx;
        }


        /// <summary>
        /// Get log file path based on project and time
        /// </summary>
        /// <param name="projectOutputFile"></param>
        public static string GetLogOutputFile(string projectOutputFile)
        {
            DateTime dt = DateTime.Now;
            // Fields are not zero-padded, so names do not sort by time.
            return projectOutputFile + '_' +
                        dt.Day + '-' + dt.Month + '-' + dt.Year + '_' +
                        dt.Hour + '-' + dt.Minute + '-' + dt.Second + ".log";
        }

        public static float GetLineLength(VideoMotionVertex A, VideoMotionVertex B)
        {
            return (float)Math.Sqrt(Math.Pow(A.X - B.X, 2.0) + Math.Pow((A.Y - B.Y), 2.0));
        }

        private static bool HasSizeMismatch(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
        {
            VideoStream vs = (VideoStream)trackEvent.ActiveTake.MediaStream;
            if (vs != null && !vs.IsOffline)
            {
                float w = vs.Width;
                float h = vs.Height;

                float itemKeyframeWidth = GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float itemKeyframeHeight = GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);
                // Exact float comparison: any difference between media frame size and keyframe
                // bounds counts as a mismatch.
                return (h != itemKeyframeHeight || w != itemKeyframeWidth);
            }

            return false;
        }

        private static bool HasPositionChange(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
        {
            VideoStream vs = (VideoStream)trackEvent.ActiveTake.MediaStream;
            if (vs != null && !vs.IsOffline)
            {
                // Keyframe corners are scaled by 50 below, so the media size is scaled alike; a
                // centred frame has TopLeft plus BottomRight equal to the frame size.
                int w = 50 * vs.Width;
                int h = 50 * vs.Height;

                // The cast truncates, limiting the comparison to a hundredth of a pixel at the
                // centre.
                int itemKeyframeWidth = (int)((keyframe.TopLeft.X + keyframe.BottomRight.X) * 50.0f);
                int itemKeyframeHeight = (int)((keyframe.TopLeft.Y + keyframe.BottomRight.Y) * 50.0f);

                return (w != itemKeyframeWidth || h != itemKeyframeHeight);
            }

            return false;
        }

        public static bool IsPanCropScale(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
        {
            return trackEvent.VideoMotion.ScaleToFill && HasSizeMismatch(trackEvent, keyframe);
        }

        public static bool IsPanCropCrop(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
        {
            return !trackEvent.VideoMotion.ScaleToFill && HasSizeMismatch(trackEvent, keyframe);
        }

        public static bool IsPanCropRotate(VideoEvent trackEvent, VideoMotionKeyframe keyframe)
        {
            return trackEvent.VideoMotion.ScaleToFill && keyframe.Rotation != 0.0;
        }

        /// <summary>
        /// The first keyframe that differs from the unmodified frame decides the type; without one
        /// the result stays ExportNotSet.
        /// </summary>
        public static PanCropExport GetPanCropExportType(VideoEvent trackEvent)
        {
            PanCropExport export = PanCropExport.ExportNotSet;
            foreach (VideoMotionKeyframe keyframe in trackEvent.VideoMotion.Keyframes)
            {
                bool hasPositionChange = HasPositionChange(trackEvent, keyframe);
                bool hasSizeMismatch = HasSizeMismatch(trackEvent, keyframe);
                bool hasRotationChange = (keyframe.Rotation != 0.0);

                if (hasPositionChange || hasSizeMismatch || hasRotationChange)
                {
                    // Scale
                    if (IsPanCropScale(trackEvent, keyframe) ||
                        trackEvent.VideoMotion.ScaleToFill && !trackEvent.MaintainAspectRatio && hasPositionChange && !hasRotationChange)
                    {
                        export = PanCropExport.Scale;
                        break;
                    }

                    // Crop
                    else if (IsPanCropCrop(trackEvent, keyframe) ||
                        !trackEvent.VideoMotion.ScaleToFill && hasPositionChange)
                    {
                        export = PanCropExport.Crop;
                        break;
                    }

                    // Rotate
                    else if (IsPanCropRotate(trackEvent, keyframe) ||
                        (trackEvent.VideoMotion.ScaleToFill && hasPositionChange && !hasSizeMismatch))
                    {
                        export = PanCropExport.Rotate;
                        break;
                    }

                    // A changed keyframe that fits no single category is reported as mixed.
                    export = PanCropExport.Mixed;
                    break;
                }
            }
            return export;
        }

        /// <summary>
        /// When importing timeline with clips from other systems all media paths in imported
        /// file might not reference valid paths in local file system. This is always the case
        /// when using different OS.
        /// </summary>
        /// <param name="pathInImportedFile">Path to media in imported file</param>
        /// <param name="mediaLocations">Locations in which new media paths are searched for</param>
        /// <returns>Existing media paths relating to media in imported file</returns>
        public static string GetImportMediaPath(string pathInImportedFile, List<string> mediaLocations)
        {
            // Paths in the imported file may be URL-encoded.
            pathInImportedFile = Uri.UnescapeDataString(pathInImportedFile);

            if (File.Exists(pathInImportedFile))
            {
                return Path.GetFullPath(pathInImportedFile);
            }

            string mediaFileName = Path.GetFileName(pathInImportedFile);
            foreach (string mediaLocation in mediaLocations)
            {
                // Only the file name is tried in each location, not the original subfolders.
                string mediaLocationPath = mediaLocation + "/" + mediaFileName;
                if (File.Exists(mediaLocationPath))
                {
                    return mediaLocationPath;
                }
            }

            OpenFileDialog dialog = new OpenFileDialog();
            // A name without an extension gives an empty extension.
            string extension = Path.GetExtension(pathInImportedFile).TrimStart('.');
            dialog.Filter = extension + " files|*." + extension + "| All files|*.*";
            dialog.CheckFileExists = true;
            dialog.AddExtension = true;
            dialog.Title = String.Format(Fcp7ImportRes.MissingMediaDlgTitle, mediaFileName);
            dialog.FileName = mediaFileName;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Remembering the chosen folder lets later missing files in it be found without
                // asking again.
                mediaLocations.Add(Path.GetDirectoryName(dialog.FileName));
                return dialog.FileName;
            }

            // Cancelling the dialog aborts with an exception rather than returning a path.
            throw new Exception("cancelled");
        }

        /// <summary>
        /// Get track envelopes. Create new envelopes if required.
        /// </summary>
        /// <param name="track"></param>
        /// <param name="type"></param>
        public static Envelope GetTrackEnvelope(Track track, EnvelopeType type)
        {
            Envelope envelope = track.Envelopes.FindByType(type);
            if (envelope == null)
            {
                envelope = new Envelope(type);
                track.Envelopes.Add(envelope);
            }
            return envelope;
        }

        /// <summary>
        /// Determine if event has speed change
        /// </summary>
        /// <param name="trackEvent"></param>
        public static bool EventHasSpeedChange(TrackEvent trackEvent)
        {
            Envelope envelope = null;
            // Only video events are checked for a rate envelope; audio relies on playback rate
            // alone.
            if (trackEvent.IsVideo())
                envelope = ((VideoEvent)trackEvent).Envelopes.FindByType(EnvelopeType.EventRate);
            return (trackEvent.PlaybackRate != 1.0) || (envelope != null);
        }

        /// <summary>
        /// Determine if event is looped
        /// </summary>
        /// <param name="trackEvent"></param>
        public static bool IsEventLooped(TrackEvent trackEvent)
        {
            return (!EventHasSpeedChange(trackEvent) && !EventIsReversed(trackEvent) &&
                trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount > trackEvent.ActiveTake.Media.Length.FrameCount);
        }

        /// <summary>
        /// Determine if tracks event is reversed
        /// </summary>
        /// <param name="trackEvent"></param>
        public static bool EventIsReversed(TrackEvent trackEvent)
        {
            return (trackEvent.ActiveTake.Media.IsSubclip() && ((Subclip)trackEvent.ActiveTake.Media).IsReversed);
        }

        /// <summary>
        /// Method for finding a keyframe based on time. Create a new keyframe if required.
        /// </summary>
        /// <param name="trackEvent"></param>
        /// <param name="whenFrameCount"></param>
        public static int GetKeyframeIndex(VideoEvent trackEvent, long whenFrameCount)
        {
            int index = -1;
            // always at least one pan/crop keyframe in FCP
            // set to preceding keyframe even if there's no keyframe at this time
            int previousKeyframesIndex = 0;
            for (int i = 0; i < trackEvent.VideoMotion.Keyframes.Count; i++)
            {
                VideoMotionKeyframe keyframe = trackEvent.VideoMotion.Keyframes[i];
                if (keyframe.Position.FrameCount < whenFrameCount)
                {
                    previousKeyframesIndex = i;
                    continue;
                }

                if (keyframe.Position.FrameCount == whenFrameCount)
                {
                    index = i;
                    break;
                }
            }
            if (index == -1)
            {
                // Indexed before adding, so the keyframe list must not be empty.
                VideoMotionKeyframe previousKeyframe = trackEvent.VideoMotion.Keyframes[previousKeyframesIndex];
                Project project = trackEvent.Project;
                Timecode when = ProjectTimecode.FromFrames(project, whenFrameCount);
                VideoMotionKeyframe newKeyframe = new VideoMotionKeyframe(project, when);
                trackEvent.VideoMotion.Keyframes.Add(newKeyframe);

                // After the insert the new keyframe is assumed to sit at previous+1, making the
                // old next keyframe previous+2.
                VideoMotionKeyframe nextKeyframe = (previousKeyframesIndex + 2) < trackEvent.VideoMotion.Keyframes.Count ?
                            trackEvent.VideoMotion.Keyframes[previousKeyframesIndex + 2] : null;
                if (nextKeyframe != null)
                {
                    float fraction = (float)(whenFrameCount - previousKeyframe.Position.FrameCount) / (float)(nextKeyframe.Position.FrameCount - previousKeyframe.Position.FrameCount);

                    float w = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
                    float h = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;

                    float startKeyframeWidth = GetLineLength(previousKeyframe.BottomRight, previousKeyframe.BottomLeft);
                    float startKeyframeHeight = GetLineLength(previousKeyframe.BottomLeft, previousKeyframe.TopLeft);

                    // Ratios of media size to keyframe size are interpolated rather than the sizes
                    // themselves.
                    float startXRatio = w / startKeyframeWidth;
                    float startYRatio = h / startKeyframeHeight;

                    float endKeyframeWidth = GetLineLength(nextKeyframe.BottomRight, nextKeyframe.BottomLeft);
                    float endKeyframeHeight = GetLineLength(nextKeyframe.BottomLeft, nextKeyframe.TopLeft);
                    float endXRatio = w / endKeyframeWidth;
                    float endYRatio = h / endKeyframeHeight;

                    float xScale = startXRatio + (endXRatio - startXRatio) * fraction;
                    float yScale = startYRatio + (endYRatio - startYRatio) * fraction;

                    float width = w / xScale;
                    float height = h / yScale;

                    // Centre of the default bounds, kept so resizing below does not move the box.
                    VideoMotionVertex C = new VideoMotionVertex((newKeyframe.TopLeft.X + newKeyframe.BottomRight.X) / 2.0f, (newKeyframe.TopLeft.Y + newKeyframe.BottomRight.Y) / 2.0f);

                    newKeyframe.Bounds = new VideoMotionBounds(0.0f, 0.0f, width, 0.0f, width, height, 0.0f, height);

                    VideoMotionVertex S = new VideoMotionVertex((newKeyframe.TopLeft.X + newKeyframe.BottomRight.X) / 2.0f, (newKeyframe.TopLeft.Y + newKeyframe.BottomRight.Y) / 2.0f);

                    float dx = C.X - S.X;
                    float dy = C.Y - S.Y;

                    // Shifts the resized bounds back onto the saved centre.
                    newKeyframe.Bounds = new VideoMotionBounds(newKeyframe.TopLeft.X + dx, newKeyframe.TopLeft.Y + dy, newKeyframe.TopRight.X + dx, newKeyframe.TopRight.Y + dy, newKeyframe.BottomRight.X + dx, newKeyframe.BottomRight.Y + dy, newKeyframe.BottomLeft.X + dx, newKeyframe.BottomLeft.Y + dy);
                    newKeyframe.Center = new VideoMotionVertex(previousKeyframe.Center.X + (nextKeyframe.Center.X - previousKeyframe.Center.X) * fraction, previousKeyframe.Center.Y + (nextKeyframe.Center.Y - previousKeyframe.Center.Y) * fraction);
                    newKeyframe.Rotation = previousKeyframe.Rotation + (nextKeyframe.Rotation - previousKeyframe.Rotation) * fraction;
                    newKeyframe.Smoothness = previousKeyframe.Smoothness;
                    newKeyframe.Type = previousKeyframe.Type;
                }
                // Assumes the inserted keyframe sorts directly after the preceding one.
                index = previousKeyframesIndex + 1;
            }

            return index;
        }

        /// <summary>
        /// Round a timecode to the nearest sample
        /// </summary>
        /// <param name="tc"></param>
        public static long GetSamples(Timecode tc)
        {
            // Relies on the sample ruler format printing an integer number that
            // NumberStyles.Number can parse.
            return long.Parse(tc.ToString(RulerFormat.Samples), NumberStyles.Number);
        }

        /// <summary>
        /// Determine if a tape has drop frame format.
        /// </summary>
        /// <param name="media"></param>
        public static bool IsDropFrame(Media media)
        {
            return (media.RulerFormat == RulerFormat.TimecodeWithFramesDF);
        }
    }
}
