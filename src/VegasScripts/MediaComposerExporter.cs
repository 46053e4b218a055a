/*
 * Turns a Vegas project into an AAF file for Media Composer by driving one Exporter instance. The
 * constructor creates the AAF writer context and initializes the composition at the project frame
 * rate, so media and events can be added right after construction. AddMediaItem registers each
 * media item as a clip or subclip. AddSequenceItem places track events, which look up their media
 * by MediaID and so need that media added first. Export writes the file and frees the writer
 * context, after which the instance can't be used again; features the AAF output drops are only
 * reported through the log callback.
 */
using System;
using System.IO;
using ProjectInterchange.Resources.Fcp7Export;
using ProjectInterchange.Resources.FcpXExport;
using ProjectInterchange.Resources.ProToolsExport;
using ScriptPortal.Vegas;
using AafWriterWrapper;
using MediaComposerExtensions;
using Track = AafWriterWrapper.Track;

namespace VegasScripts
{
    /// <summary>
    /// Vegas project MediaComposer exporter
    /// </summary>
    public class MediaComposerExporter : IExporter
    {
        #region Private members

        private readonly LogCallback log;
        private readonly string outputFile;
        private readonly Project myProject;

        private readonly Exporter aafExporter;

        /// <summary>
        /// Delegate to call undo block
        /// </summary>
        private readonly Action createUndoBlock;
        /// <summary>
        /// Delegate to dispose undo block
        /// </summary>
        private readonly Action disposeUndoBlock;
        #endregion

        #region Constructor/IDisposable

        /// <summary>
        /// Construct Media Composer exporter
        /// </summary>
        public MediaComposerExporter(string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            this.outputFile = outputFile;
            this.myProject = project;
            this.log = log;

            // Hands the log to EnvelopeRemap, which Exporter uses when remapping volume and pan
            // envelopes.
            EnvelopeRemap.SetLogCallback(this.log);

            this.createUndoBlock = createUndoBlock;
            this.disposeUndoBlock = disposeUndoBlock;

            // Only audio effects are enabled, so volume and pan effects are written for audio
            // events alongside the speed and video composite effects Exporter always considers.
            this.aafExporter = new Exporter(AAFExportFlags.ExportAudioEffects);

            // Rounding to three decimals before the lookup turns a rate such as 29.97002997 into
            // 29.97, the same form every other GetEditRateInfo call in this file uses.
            var frameRate = EditRateInfo.GetEditRateInfo(double.Parse(myProject.Video.FrameRate.ToString("0.000")));
            // InitSequence also caches the project sample and frame rates, which later track
            // creation and speed-effect decisions compare against, so it must run before any event
            // is added.
            this.aafExporter.InitSequence(frameRate.editRateNum, frameRate.editRateDenom, this.myProject);
        }

        #endregion

        #region IExporter implementation

        /// <summary>
        /// Bins are ignored; media is registered flat through AddMediaItem whatever its parent bin.
        /// </summary>
        void IExporter.AddBin(string parentBin, MediaBin bin)
        {
        }

        void IExporter.AddMediaItem(string parentBin, Media media)
        {
            // skip offline media
            if (media.IsOffline())
            {
                // Offline media is logged and never registered, so events using it must also be
                // skipped, as AddSequenceItem does.
                log(String.Format(ProToolsExportRes.IgnoreLogOfflineMedia, media.FilePath));
                return;
            }

            // handle subclip differently
            if (media.IsSubclip())
            {
                Subclip mediaSubclip = (Subclip)media;

                String parentMediaUri = new Uri(mediaSubclip.ParentMedia.FilePath).AbsoluteUri;
                Int64 startInternal = media.GetFrameCountByMediaRate(mediaSubclip.Start);
                // Duration is the length of the subclip owning the first video stream, or the
                // first audio stream when there is no video, in media frames; media with neither
                // gives 0.
                var durationInternal = media.HasVideo() ? media.GetFrameCountByMediaRate(((Subclip)media.GetVideoStreamByIndex(0).Parent).Length) :
                        media.HasAudio() ? media.GetFrameCountByMediaRate(((Subclip)media.GetAudioStreamByIndex(0).Parent).Length) : 0;

                // The subclip's own FilePath serves as its name, and its MediaID is mapped to the
                // returned AAF id so events using it can find it.
                this.aafExporter.AddSubClip(media.FilePath, parentMediaUri, durationInternal, startInternal, media.MediaID);

                return;
            }

            Clip clip = new Clip
            {
                Name = Path.GetFileName(media.FilePath),
                Path = media.FilePath,
                Duration = media.Length.FrameCount,
                StartTc = media.GetFrameCountByMediaRate(ProjectTimecode.FromFrames(myProject, VegasCommon.GetStartTimecode(media))),
                IsDropFrame = VegasCommon.IsDropFrame(media),
                MaterialUMID = media.GetUMID(),
                SourceUMID = media.GetSourceUMID(),
                mediaID = media.MediaID
            };

            // The path is passed as a null-terminated char array, and a result of -1 marks a MOV
            // file without embedded timecode.
            if (VegasCommon.IsMovFile(media.FilePath) && VegasCommon.GetStartTimeCode((media.FilePath + "\0").ToCharArray()) == -1)
            {
                // MC doesn't support drop-frame for timecode-less media
                clip.IsDropFrame = false;
            }

            // Default
            double rate = myProject.Video.FrameRate;
            // Starts from the project rate rounded to three decimals; this remains the clip edit
            // rate for audio-only media.
            rate = double.Parse(rate.ToString("0.000"));
            EditRateInfo editRateInfo = EditRateInfo.GetEditRateInfo(rate);

            if (media.HasVideo())
            {
                VideoStream videoStream = media.GetVideoStreamByIndex(0);
                // Media with video uses its own stream rate instead, for the clip and for every
                // one of its tracks.
                rate = double.Parse(videoStream.GetFrameRate().ToString("0.000"));
                editRateInfo = EditRateInfo.GetEditRateInfo(rate);

                // The video track is added before any audio track; Exporter numbers tracks from 1
                // in insertion order and, when placing audio events, adds one to the channel
                // number if the media has video, so audio channel 0 lands on track 2.
                Track videoTrack = new Track
                {
                    Duration = media.GetFrameCountByMediaRate(media.Length),
                    EditRateNum = editRateInfo.editRateNum,
                    EditRateDenom = editRateInfo.editRateDenom,
                    Info = new VideoTrackInfo
                    {
                        Width = (uint)videoStream.Width,
                        Height = (uint)videoStream.Height / 2
                    }
                };

                clip.AddTrack(videoTrack);
            }

            // FPC only supports rates from the list above, so if file rate is different, we need to use composition rate
            clip.editRateInfo = editRateInfo;

            if (media.HasAudio())
            {
                AudioStream audioStream = media.GetAudioStreamByIndex(0);
                // each channel is mapped to its own track
                for (int i = 0; i < audioStream.Channels; i++)
                {
                    // One mono track per channel of the first audio stream only, so a stereo file
                    // gives two audio tracks. The AudioTrackInfo setters throw ArgumentException
                    // for a bit depth outside 2 to 64 or a zero sample rate, which leaves the
                    // media unregistered.
                    Track audioTrack = new Track
                    {
                        Duration = media.GetFrameCountByMediaRate(media.Length),
                        EditRateNum = editRateInfo.editRateNum,
                        EditRateDenom = editRateInfo.editRateDenom,
                        Info = new AudioTrackInfo
                        {
                            NumChannels = 1, //mono track
                            AudioBitDepth = audioStream.BitDepth,
                            SampleRate = audioStream.SampleRate,
                            Samples = VegasCommon.GetSamples(audioStream.Length)
                        }
                    };

                    clip.AddTrack(audioTrack);
                }
            }

            // AddClip maps the MediaID to the writer's clip id and then adds each track, throwing
            // InvalidOperationException when the writer reports a failure.
            this.aafExporter.AddClip(clip);
        }

        /// <summary>
        /// Log ignored
        /// </summary>
        private void LogIgnored(TrackEvent trackEvent)
        {
            // Track-level messages below are logged only when this is the track's first event, so
            // each track is reported at most once.
            bool isFirstTrackEvent = trackEvent == trackEvent.Track.Events[0];

            if (trackEvent.FadeIn.Gain != 1 && trackEvent.IsVideo())
            {
                log(String.Format(FcpXExportRes.IgnoreLogEventOpacity, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.IsAudio() && ((AudioEvent)trackEvent).Normalize)
            {
                log(String.Format(FcpXExportRes.IgnoreLogEventNormalize, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Mute)
            {
                log(String.Format(FcpXExportRes.IgnoreLogEventMute, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Group != null && trackEvent.Group.Count > 0)
            {
                log(String.Format(FcpXExportRes.IgnoreLogEventGroup, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Takes.Count > 1)
            {
                log(String.Format(Fcp7ExportRes.IgnoreLogEventTakes, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (VegasCommon.IsEventLooped(trackEvent))
            {
                log(String.Format(FcpXExportRes.WarningLogEventLooped, trackEvent.Start, trackEvent.Track.DisplayIndex, "Media Composer"));
            }
            // Exporter writes a reverse speed only when the media rate matches the project rate;
            // otherwise the speed factor becomes the rate ratio and the reversal is lost, which
            // this message reports.
            if (trackEvent.IsVideo() && trackEvent.ActiveTake.Media.IsSubclip() && 
                (trackEvent.ActiveTake.Media as Subclip).IsReversed &&
                trackEvent.ActiveTake.Media.HasVideo() && 
                trackEvent.ActiveTake.Media.GetVideoStreamByIndex(0).FrameRate != myProject.Video.FrameRate)
            {
                log(String.Format(ProjectInterchange.Resources.Export.ExportRes.IgnoreLogEventReverse, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }

            if (isFirstTrackEvent == false)
            {
                return;
            }
            if (trackEvent.Track.Mute)
            {
                log(String.Format(FcpXExportRes.IgnoreLogTrackMute, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Track.Envelopes.FindByType(EnvelopeType.Mute) != null)
            {
                log(String.Format(Fcp7ExportRes.IgnoreLogTrackMuteEnvelope, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Track.Solo)
            {
                log(String.Format(FcpXExportRes.IgnoreLogTrackSolo, trackEvent.Track.DisplayIndex));
            }
        }

        /// <summary>
        /// Add sequence item
        /// </summary>
        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents)
        {
            var trackEvent = trackEvents[trackEventIndex];
            if (trackEvent.ActiveTake.Media.IsOffline())
            {
                // Offline events never reach the writer, matching AddMediaItem, which never
                // registered their media.
                log(String.Format(ProToolsExportRes.IgnoreLogOfflineEvent, trackEvent.Start, trackEvent.Track.DisplayIndex));
                return;
            }

            // Must be called per track in event order, because Exporter computes filler gaps from
            // the previous event's end and reuses one AAF track per Vegas track; if this throws,
            // nothing is logged for the event.
            this.aafExporter.AddTrackEvent(trackEventIndex, trackEvents);
            LogIgnored(trackEvents[trackEventIndex]);
        }

        void IExporter.AddSequenceMarker(Marker marker)
        {
            this.aafExporter.AddMarker(marker);
        }

        void IExporter.AddSequenceRegion(Region region)
        {
            log(String.Format(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.IgnoreLogRegion, region.Label, region.Position));
        }

        void IExporter.Export()
        {
            if (File.Exists(this.outputFile))
            {
                // The existing file is deleted before writing, so a failed write leaves no file at
                // this path.
                File.Delete(this.outputFile);
            }
            try
            {
                this.aafExporter.WriteFile(outputFile);
            }
            finally
            {
                // The context is freed whether or not WriteFile succeeds.
                aafExporter.FreeAafWriterContext();
            }
        }

        #endregion
    }
}
