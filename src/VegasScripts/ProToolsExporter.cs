/*
 * Exports a Vegas project to an AAF file for Pro Tools through an AafWriterWrapper Exporter. The
 * constructor picks a mono AIFF render template that matches the project's audio format. It also
 * starts the AAF sequence at the project frame rate. Each accepted media item is reduced to mono
 * AIFF files: any other format, and multichannel AIFF, is rendered to one file per channel beside
 * the source. The rendered files are added to the project, and timeline events that used the
 * source are switched to them. Every resulting mono file becomes one AAF clip, and sequence events
 * added after that conversion see the rendered takes. Export deletes any existing output, writes
 * the file and frees the writer context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AafWriterWrapper;
using ProjectInterchange.Resources.Fcp7Export;
using ProjectInterchange.Resources.FcpXExport;
using ProjectInterchange.Resources.ProToolsExport;
using ScriptPortal.Vegas;
using Media = ScriptPortal.Vegas.Media;

namespace VegasScripts
{
    public class ProToolsExporter : IExporter
    {
        /// <summary>
        /// Sink for every "ignored" or warning message; it is also handed to EnvelopeRemap in the
        /// constructor.
        /// </summary>
        readonly LogCallback log;
        readonly string outputFile;
        readonly Vegas myVegas;
        readonly Project myProject;
        readonly Exporter aafExporter;
        readonly Action createUndoBlock;
        readonly Action disposeUndoBlock;
        readonly RenderTemplate renderTemplate;
        /// <summary>
        /// Source paths already written as AAF clips, so one path yields at most one clip even if
        /// several media items lead to it.
        /// </summary>
        private List<string> exportedMediaPaths = new List<string>(); 

        /// <summary>
        /// Builds the render template first, so a project whose sample rate and bit depth have no
        /// mono AIFF template fails here with an exception.
        /// </summary>
        public ProToolsExporter(string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            myVegas = vegas;
            myProject = project;
            this.outputFile = outputFile;
            this.log = log;
            EnvelopeRemap.SetLogCallback(this.log);
            this.createUndoBlock = createUndoBlock;
            this.disposeUndoBlock = disposeUndoBlock;
            renderTemplate = GetRenderTemplate();
            aafExporter = new Exporter(AAFExportFlags.Default);
            double frameRate = myProject.Video.FrameRate;
            // Rounds the rate to three decimals so that GetEditRateInfo sees a stable value, e.g.
            // 29.97002997 becomes "29.970" and parses to 29.97.
            frameRate = double.Parse(frameRate.ToString("0.000"));
            EditRateInfo editRateInfo = EditRateInfo.GetEditRateInfo(frameRate);
            aafExporter.InitSequence(editRateInfo.editRateNum, editRateInfo.editRateDenom, myProject);
        }

        /// <summary>
        /// Bins carry nothing into the AAF; media are added flat.
        /// </summary>
        void IExporter.AddBin(string parentBin, MediaBin bin) {}

        /// <summary>
        /// Writes one AAF clip for a media file that is already mono AIFF. It skips a path that has
        /// been seen before and records the path only after the writer accepted the clip.
        /// </summary>
        void AddMediaItemInternal(string parentBin, Media media)
        {
            if (exportedMediaPaths.Contains(media.FilePath))
            {
                return;
            }
            Clip aafClip = new Clip();
            aafClip.Name = Path.GetFileName(media.FilePath);
            aafClip.Path = media.FilePath;
            // Duration is expressed in frames of the media length, at the same rounded edit rate
            // the sequence uses.
            aafClip.Duration = media.Length.FrameCount;
            aafClip.StartTc = VegasCommon.GetStartTimecode(media);
            aafClip.IsDropFrame = VegasCommon.IsDropFrame(media);
            aafClip.mediaID = media.MediaID;

            double frameRate = myProject.Video.FrameRate;
            frameRate = double.Parse(frameRate.ToString("0.000"));

            EditRateInfo editRateInfo = EditRateInfo.GetEditRateInfo(frameRate);
            aafClip.editRateInfo = editRateInfo;

            // Only the first audio stream is read; conversion guarantees it holds a single
            // channel.
            var audioStream = media.GetAudioStreamByIndex(0);
            // One track with NumChannels 1 matches the mono files produced by
            // convertToPtCompatibleMedias.
            int trackMaxCount = 1;
            for (int audioStreamIndex = 0; audioStreamIndex < trackMaxCount; audioStreamIndex++)
            {
                AafWriterWrapper.Track track = new AafWriterWrapper.Track();
                track.Duration = media.Length.FrameCount;
                track.EditRateNum = editRateInfo.editRateNum;
                track.EditRateDenom = editRateInfo.editRateDenom;
                track.Info = new AudioTrackInfo();
                ((AudioTrackInfo)track.Info).NumChannels = 1;
                ((AudioTrackInfo)track.Info).AudioBitDepth = audioStream.BitDepth;
                ((AudioTrackInfo)track.Info).SampleRate = audioStream.SampleRate;
                ((AudioTrackInfo)track.Info).Samples = VegasCommon.GetSamples(audioStream.Length);
                aafClip.AddTrack(track);
            }
            aafExporter.AddClip(aafClip);
            exportedMediaPaths.Add(media.FilePath);
        }

        /// <summary>
        /// Looks up the AIFF renderer and returns the first of its templates with the project's
        /// sample rate and bit depth and exactly one channel. A missing renderer and a missing
        /// template both throw the same audio-format error.
        /// </summary>
        RenderTemplate GetRenderTemplate()
        {
            Renderer aifRenderer = myVegas.Renderers.FindByClassID(Renderer.CLSID_CSfAIFRenderFileClass);
            if (aifRenderer == null)
            {
                throw new Exception(ProToolsExportRes.ErrorLogAudioFormat);
            }
            
            RenderTemplate renderTemplate = aifRenderer.Templates.FirstOrDefault(
                a => a.AudioSampleRate == myProject.Audio.SampleRate 
                    && a.AudioBitsPerSample == (long)myProject.Audio.BitDepth
                    && a.AudioChannelCount == 1
                );

            if (renderTemplate == null)
            {
                throw new Exception(ProToolsExportRes.ErrorLogAudioFormat);
            }
            return renderTemplate;
        }

        /// <summary>
        /// Returns the media to put into the AAF for one source. A mono AIFF source is returned as
        /// is. Anything else is rendered into one mono AIFF per channel in a throwaway project,
        /// each file is added to the main media pool, and matching timeline events are rewired to
        /// the new files.
        /// </summary>
        List<Media> convertToPtCompatibleMedias(Media media)
        {
            // If media is aif then no need to render PCM
            var audioStream = media.GetAudioStreamByIndex(0);
            // Mono AIFF media is passed on unchanged; other AIFF media is split per channel like
            // any other format.
            if (audioStream.FormatFourCCString == "AIFF" && audioStream.Channels == 1)
            {
                return new List<Media> { media };
            }

            List<Media> newMedias = new List<Media>();

            string mediaFilePath = media.FilePath;
            bool isCanceled = false;

            // Maps a channel index to its rendered file path; the event rewiring below looks files
            // up by these indices.
            var renderedMedias = new Dictionary<int, string>();
            // The temporary project is disposed when the block ends, so rendering never touches
            // the user's timeline.
            using (Project tempProject = myVegas.CreateEmptyProject())
            {
                using (new UndoBlock(tempProject, "render to AIFF"))
                {
                    Media tempMedia = tempProject.MediaPool.AddMedia(mediaFilePath);
                    AudioTrack tempAudioTrack = tempProject.AddAudioTrack();
                    AudioStream tempAudioStream = tempMedia.GetAudioStreamByIndex(0);
                    var channels = tempAudioStream.Channels;
                    // Each pass places one event spanning the whole media at time zero, isolates
                    // channel j, renders it, then removes the event so the next pass renders only
                    // its own channel.
                    for (int j = 0; j < channels; j++)
                    {
                        TrackEvent trackEvent = new AudioEvent(tempProject, ProjectTimecode.FromFrames(tempProject, 0), tempMedia.Length, null);
                        tempAudioTrack.Events.Add(trackEvent);
                        trackEvent.AddTake(tempAudioStream, true);
                        // With more than two channels, channel j is picked directly. With one or
                        // two channels, the opposite side is muted instead: j=0 mutes right to
                        // keep left, and j=1 mutes left.
                        if (tempAudioStream.Channels > 2)
                        {
                            trackEvent.ActiveTake.SetAudioChannels(j, 1);
                        }
                        else
                        {
                            ((AudioEvent)trackEvent).Channels = (j == 0) ? ChannelRemapping.MuteRight : ChannelRemapping.MuteLeft;
                        }
                        // Writes next to the source with the channel index appended, e.g.
                        // C:\a\take.wav channel 1 gives C:\a\take1.aif.
                        string outFile = Path.GetDirectoryName(mediaFilePath) + "\\" + Path.GetFileNameWithoutExtension(mediaFilePath) + j + ".aif";
                        // The range runs from frame 0 to one frame past the media length. A cancel
                        // stops the loop, and the exception is thrown only after the temporary
                        // project has been closed.
                        if (RenderStatus.Canceled == tempProject.Render(outFile, renderTemplate, ProjectTimecode.FromFrames(tempProject, 0), ProjectTimecode.FromFrames(tempProject, tempMedia.Length.FrameCount + 1)))
                        {
                            isCanceled = true;
                            break;
                        }
                        renderedMedias[j] = outFile;
                        tempAudioTrack.Events.Remove(trackEvent);
                    }
                }
            }

            if (isCanceled)
            {
                throw new Exception(ProjectInterchangeExporter.ExportCancelledExceptionMsg);
            }

            foreach (string newMediaPath in renderedMedias.Values)
            {
                Media newMedia = myProject.MediaPool.AddMedia(newMediaPath);
                newMedias.Add(newMedia);
            }

            // Collects, before any tracks are added, every audio event on any track whose active
            // take plays the original file.
            var audioTrackEvents = myProject.Tracks.SelectMany(a => a.Events).
                Where(a => a.MediaType == MediaType.Audio && a.ActiveTake.MediaPath == mediaFilePath).ToList();

            foreach (var audioTrackEvent in audioTrackEvents)
            {
                // Index of the first source channel the event plays. For a multichannel event, the
                // next channel goes to a new track directly below the event's track. For example,
                // an event on channels 0–1 keeps file 0, and the new track gets file 1 at the same
                // start, length and offset.
                int index = VegasCommon.GetAudioEventFirstChannelIndex((AudioEvent)audioTrackEvent);
                if (VegasCommon.GetAudioEventChannelCount((AudioEvent)audioTrackEvent) > 1)
                {
                    int pairedIndex = index + 1;
                    AudioStream audioStreamPaired = myProject.MediaPool.Find(renderedMedias[pairedIndex]).GetAudioStreamByIndex(0);
                    TrackEvent trackEventPaired = new AudioEvent(myProject, audioTrackEvent.Start, audioTrackEvent.Length, null);
                    ScriptPortal.Vegas.Track trackPaired = new AudioTrack(myProject, audioTrackEvent.Track.Index + 1, null);
                    myProject.Tracks.Add(trackPaired);
                    trackPaired.Events.Add(trackEventPaired);
                    trackEventPaired.AddTake(audioStreamPaired, true);
                    trackEventPaired.ActiveTake.Offset = audioTrackEvent.ActiveTake.Offset;
                }
                AudioStream renderedAudioStream = myProject.MediaPool.Find(renderedMedias[index]).GetAudioStreamByIndex(0);
                // The offset is saved before the old take is removed and restored on the new take,
                // so the event keeps playing from the same point in the file.
                var prevOffsetTc = audioTrackEvent.ActiveTake.Offset;
                audioTrackEvent.Takes.Remove(audioTrackEvent.ActiveTake);
                audioTrackEvent.AddTake(renderedAudioStream);
                audioTrackEvent.ActiveTake.Offset = prevOffsetTc;
            }

            // Lets Vegas finish processing the media-pool and track changes and refresh its
            // display before the new media are returned.
            myVegas.WaitForIdle();
            myVegas.UpdateUI();

            return newMedias;
        }

        /// <summary>
        /// Filters media before conversion. Subclips, items without audio and offline items are
        /// skipped with a log line. Video presence is only logged, and the audio part still goes
        /// on.
        /// </summary>
        void IExporter.AddMediaItem(string parentBin, Media mediaItem)
        {
            if (mediaItem.IsSubclip())
            {
                log(string.Format(FcpXExportRes.IgnoreLogMediaSubclip, mediaItem.FilePath));
                return;
            }
            if (mediaItem.HasVideo())
            {
                log(string.Format(ProToolsExportRes.IgnoreLogMediaVideoTrack, mediaItem.FilePath));
            }
            if (!mediaItem.HasAudio())
            {
                log(string.Format(ProToolsExportRes.IgnoreLogMediaNoAudio, mediaItem.FilePath));
                return;
            }
            if (mediaItem.IsOffline())
            {
                log(string.Format(ProToolsExportRes.IgnoreLogOfflineMedia, mediaItem.FilePath));
                return;
            }

            foreach(Media newMedia in convertToPtCompatibleMedias(mediaItem)) 
            {
                AddMediaItemInternal(parentBin, newMedia);
            }
        }

        /// <summary>
        /// Logs event- and track-level settings that the AAF export drops. Track-level checks run
        /// only for the first event on a track, so each track reports them once.
        /// </summary>
        void LogIgnored(TrackEvent trackEvent)
        {
            // Compares with Events[0], so the flag marks the track's first event rather than the
            // top track of the project.
            bool bIsTopTrack = trackEvent == trackEvent.Track.Events[0];
            // A fade-in gain other than 1 is reported as opacity for video events and as volume
            // for audio events.
            if (trackEvent.FadeIn.Gain != 1)
            {
                string item = trackEvent.IsVideo() ? FcpXExportRes.IgnoreLogEventOpacity : FcpXExportRes.IgnoreLogEventVolume;
                log(string.Format(item, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.IsAudio() && (trackEvent as AudioEvent).Normalize)
            {
                log(string.Format(FcpXExportRes.IgnoreLogEventNormalize, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Mute)
            {
                log(string.Format(FcpXExportRes.IgnoreLogEventMute, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Group != null && trackEvent.Group.Count > 0)
            {
                log(string.Format(FcpXExportRes.IgnoreLogEventGroup, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (trackEvent.Takes.Count > 1)
            {
                log(string.Format(Fcp7ExportRes.IgnoreLogEventTakes, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
            if (VegasCommon.IsEventLooped(trackEvent))
            {
                log(string.Format(FcpXExportRes.WarningLogEventLooped, trackEvent.Start, trackEvent.Track.DisplayIndex, "Pro Tools"));
            }
            if (bIsTopTrack && trackEvent.IsVideo() && (trackEvent.Track as VideoTrack).CompositeLevel != 1)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackCompositeLevel, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.Track.Envelopes.FindByType(EnvelopeType.CompositeLevel) != null)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackOpacityEnvelope, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.IsAudio() && (trackEvent.Track as AudioTrack).Volume != 1)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackVolume, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.Track.Envelopes.FindByType(EnvelopeType.Volume) != null)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackVolumeEnvelope, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.IsAudio() && (trackEvent.Track as AudioTrack).PanX != 0)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackPan, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.Track.Envelopes.FindByType(EnvelopeType.Pan) != null)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackPanEnvelope, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.Track.Mute)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackMute, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.Track.Envelopes.FindByType(EnvelopeType.Mute) != null)
            {
                log(string.Format(Fcp7ExportRes.IgnoreLogTrackMuteEnvelope, trackEvent.Track.DisplayIndex));
            }
            if (bIsTopTrack && trackEvent.Track.Solo)
            {
                log(string.Format(FcpXExportRes.IgnoreLogTrackSolo, trackEvent.Track.DisplayIndex));
            }
        }

        /// <summary>
        /// Sends one audio event to the AAF writer by index within its track's event collection.
        /// Video events are dropped, with a single log line per track raised at event index 0.
        /// Offline events are logged and skipped.
        /// </summary>
        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents)
        {
            TrackEvent trackEvent = trackEvents[trackEventIndex];
            if (trackEvent.MediaType == MediaType.Video)
            {
                if (trackEvent.Index == 0)
                {
                    log(string.Format(ProToolsExportRes.IgnoreLogSequenceVideoTrack, trackEvent.Track.DisplayIndex));
                }
                return;
            }
            if (trackEvent.ActiveTake.Media.IsOffline())
            {
                log(string.Format(ProToolsExportRes.IgnoreLogOfflineEvent, trackEvent.Start, trackEvent.Track.DisplayIndex));
                return;
            }

            aafExporter.AddTrackEvent(trackEventIndex, trackEvents);
            // Logging runs after the writer accepted the event, so ignored settings are only
            // reported for events that were exported.
            LogIgnored(trackEvents[trackEventIndex]);
        }

        /// <summary>
        /// Markers are forwarded unchanged; the writer places them on the sequence.
        /// </summary>
        void IExporter.AddSequenceMarker(Marker marker)
        {
            aafExporter.AddMarker(marker);
        }

        /// <summary>
        /// Regions have no AAF counterpart here and are only logged with their label and position.
        /// </summary>
        void IExporter.AddSequenceRegion(Region region)
        {
            log(string.Format(FcpXExportRes.IgnoreLogRegion, region.Label, region.Position));
        }

        /// <summary>
        /// Deletes an existing file first so the writer starts from an empty path. The writer
        /// context is freed afterwards, so this exporter cannot write again.
        /// </summary>
        void IExporter.Export()
        {
            if (File.Exists(outputFile))
            {
                File.Delete(outputFile);
            }

            aafExporter.WriteFile(outputFile);
            aafExporter.FreeAafWriterContext();
        }
    }
}
