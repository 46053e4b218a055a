using System;
using System.Collections.Generic;


using ScriptPortal.Vegas;
using ScriptPortal.MediaSoftware.Tools;
using VegasScripts;

using System.Linq;

namespace AafWriterWrapper
{
	/// <summary> 
	/// Class that exports a Vegas project as an AAF file.
	/// </summary> 
	class Exporter
	{
        /// <summary>
        /// Signature shared by the native effect writers passed to ExportEffectInternal; params and
        /// points are parallel arrays of equal length, one entry per keyframe.
        /// </summary>
        private delegate UInt32 ExportEffectDelegate(Int32 trackId, Int64 duration, Double[] effectParams, Int32 paramsCount, Double[] points, Int32 pointsCount, IntPtr context);
		
		/// <summary> 
		/// Constructor. Initializes the AAF exporter	
		/// </summary> 
		/// <param name="flags">Extra flags  to be used at export</param>
		/// @throws ArgumentException If the exporter context could not be created
        public Exporter(AAFExportFlags flags)
        {
            // The native writer hands back an opaque context that every later call must receive; a
            // zero handle or a non-zero status means nothing else can proceed.
            UInt32 retVal = ExporterExternals.CreateAafWriterContext(out context);

            if (context == IntPtr.Zero || retVal != 0)
            {
                throw new System.ArgumentException();
            }

            this.flags = flags;            
        }
		
		/// <summary> 
		/// Frees exporter resources 
		/// </summary> 
		public void FreeAafWriterContext()
		{
			//Frees memory used by the aafWriter instance 
			ExporterExternals.FreeAafWriterContext(context);
		}

        /// <summary>
        /// Appends the hexadecimal error code to an exception message
        /// </summary>
        private string AppendErrorCode(string exceptionMsg, int errorCode)
        {
            // The code is printed in upper-case hex, so -2 appears as 0xFFFFFFFE.
            return String.Format(exceptionMsg + "(error code: 0x{0} ).", errorCode.ToString("X"));
        }

		/// <summary> 
		/// 	Adds a clip which can later be used to build an AAF composition 
		/// </summary> 
		/// <param name="clip">The clip which should be added</param> 
		/// <exception cref="System.ArgumentException">Thrown if clip is not valid</exception> 
		/// @see Clip 
		public void AddClip(Clip clip)
        {
            if (clip.Name == null || clip.Path == null)
            {
                throw new ArgumentException("Clip data not set");
            }

            // A non-negative return is the writer's id for this clip, and later steps refer to the
            // clip by it; a negative return is an error code.
            Int32 retVal = ExporterExternals.AddClip(clip.Name, clip.Path, clip.Duration, clip.StartTc, clip.IsDropFrame, clip.GetMaterialUMIDBytes(), clip.GetSourceUMIDBytes(), clip.editRateInfo.editRateNum, clip.editRateInfo.editRateDenom, context);
            if (retVal < 0)
            {
                throw new InvalidOperationException(AppendErrorCode("Failed to add clip", retVal));
            }
            else
            {
                // Keyed by Vegas media ID so AppendClipToTrack can find the writer id of an
                // event's media. A repeated media ID replaces the earlier entry.
                this.clipMediaIDToIdMap[clip.mediaID] = retVal;
            }

            UInt32 trackCount = (UInt32)clip.GetTracksCount();
            // Tracks are added in clip order, and the writer numbers them from 1, which is why i +
            // 1 is passed below.
            for (UInt32 i = 0; i < trackCount; i++)
            {
                Track track = clip.GetTrack(i);

                UInt32 sdkReturn = ExporterExternals.AddClipTrack(retVal,
                                                                         track.IsVideoTrack(),
                                                                         track.EditRateNum,
                                                                         track.EditRateDenom,
                                                                         track.Duration,
                                                                         context);
                if (sdkReturn != 0)
                {
                    throw new InvalidOperationException(AppendErrorCode("Failed to add track", (int)sdkReturn));
                }

                if (track.IsVideoTrack())
                {
                    VideoTrackInfo videoTrackInfo = track.Info as VideoTrackInfo;
                    if (videoTrackInfo != null)
                    {
                        // Width and height are only sent when the Info is a VideoTrackInfo; a
                        // video track with other Info gets none.
                        sdkReturn = ExporterExternals.SetVideoTrackInfo(retVal, i + 1, videoTrackInfo.Width, videoTrackInfo.Height, context);
                        if (sdkReturn != 0)
                        {
                            throw new InvalidOperationException(AppendErrorCode("Failed to set video info for track " + i, (int)sdkReturn));
                        }
                    }
                }
                else
                {
                    AudioTrackInfo audioTrackInfo = track.Info as AudioTrackInfo;
                    if (audioTrackInfo != null)
                    {
                        sdkReturn = ExporterExternals.SetAudioTrackInfo(retVal, i + 1, audioTrackInfo.NumChannels, audioTrackInfo.AudioBitDepth, audioTrackInfo.SampleRate, audioTrackInfo.Samples, context);
                        if (sdkReturn != 0)
                        {
                            throw new InvalidOperationException(AppendErrorCode("Failed to set audio info for track " + i, (int)sdkReturn));
                        }
                    }
                }
            }

        }

        /// <summary> 
        /// 	Instruct the exporter to begin initializing a composition 
        /// </summary>
        /// <param name="TCnum">Timecode numerator which will be used to express timecode</param>
        /// <param name="TCdenum">Timecode denumerator which will be used to express timecode</param>
        /// <param name="project">The Vegas project providing length, start, ruler format and title of the composition</param>
        public void InitSequence(
                    UInt32 TCnum,
                    UInt32 TCdenum,
                    Project project)
        {

            // Both rates are cached here because AddTrackEvent reads them, so this method must run
            // before any events are added.
            this.sampleRate = project.Audio.SampleRate;
            this.frameRate = project.Video.FrameRate;

            // The drop-frame flag is true when the ruler shows drop-frame timecode, and an empty
            // title is written as "Untitled".
            Int32 retVal = (Int32)ExporterExternals.InitComposition(TCnum,
                                                                    TCdenum,
                                                                    project.Length.FrameCount,
                                                                    project.Ruler.Format == RulerFormat.SmpteDrop, //dropFrame, 
                                                                    project.Ruler.StartTime.FrameCount,
                                                                    (project.Summary.Title != String.Empty)? project.Summary.Title : "Untitled",
                                                                    context);
            if (retVal != 0)
            {
                throw new Exception(AppendErrorCode("Failed to init composition", retVal));
            }
        }

        /// <summary> 
        /// 	Applies an speed effect to Vegas trackEvent and adds it to an AAF track
        /// </summary>
        /// <param name="trackEvent">Vegas TrackEvent</param>
        /// <param name="aafTrackId">AAFWriter track on which the effect will be applied</param> 
        /// <param name="effectParams">Speed effect to be written</param>
        private void ExportSpeedEffect(TrackEvent trackEvent, int aafTrackId, double[] effectParams)
        {
            // The same array is passed both as the effect parameters and as the points; element 0
            // is the speed factor and element 1 is the offset compensation.
            UInt32 retVal = ExporterExternals.AppendSpeedEffect(aafTrackId, trackEvent.IsVideo(), trackEvent.Length.FrameCount, effectParams, effectParams.Length, effectParams, effectParams.Length, context);
            if (retVal != 0)
            {
                throw new Exception(AppendErrorCode("AppendEffect failed", (int)retVal));
            }
        }

        /// <summary> 
        /// 	Applies a video composite effect to Vegas video trackEvent and adds it to an AAF track 
        /// </summary>
        /// <param name="trackEvent">Vegas TrackEvent</param>
        /// <param name="aafTrackId">AAFWriter track on which the effect will be applied</param> 
        private void ExportVideoCompositeEffect(VideoEvent trackEvent, int aafTrackId)
        {
            // When there is no envelope, a single keyframe at 0 with value 1 stands for the
            // constant level. It is then scaled like an envelope point, so a track level of 0.5
            // gives 50.
            List<Keyframe> keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.CompositeLevel);
            if (keyframes.Count == 0)
            {
                if (((VideoTrack)trackEvent.Track).CompositeLevel == 1.0f) // no envelope and no composite level offset -> do nothing
                {
                    return;
                }
                // no envelope but composite level != 1 so export the track composite level
                keyframes.Add(new Keyframe(0, 1));
            }
            // Keyframe values are multiplied by the track composite level and converted to
            // percent, so an envelope value of 0.8 on a 0.5 track becomes 40.
            for (int i = 0; i < keyframes.Count(); i++)
            {
                keyframes[i].value *= ((VideoTrack)trackEvent.Track).CompositeLevel * 100;
            }

            ExportEffectInternal(trackEvent, aafTrackId, keyframes, ExporterExternals.AppendVideoCompositeEffect);
        }

        /// <summary> 
        /// 	Applies a volume effect to Vegas audio trackEvent and adds it to an AAF track the effect currently supports keyframes 
        /// </summary>
        /// <param name="trackEvent">Vegas TrackEvent</param>
        /// <param name="aafTrackId">AAFWriter track on which the effect will be applied</param>
        private void ExportVolumeEffect(AudioEvent trackEvent, int aafTrackId)
        {
            List<Keyframe> keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.Volume);
            // The remap runs before the empty check, so it decides whether any envelope points
            // remain to export.
            keyframes = EnvelopeRemap.Remap(trackEvent, keyframes, EnvelopeRemap.VegasToFCPVolumePointRemap);

            if (keyframes.Count == 0)
            {
                // With no points and unity fade gain and track volume there is nothing to write.
                // Otherwise one constant keyframe holds volume times gain, so 0.5 × 0.8 gives 0.4.
                if (trackEvent.FadeIn.Gain == 1.0f && ((AudioTrack)trackEvent.Track).Volume == 1.0f) // no envelope and no volume level offset -> do nothing
                {
                    return;
                }
                // no envelope but volume offset != 0 so export the track volume
                keyframes.Add(new Keyframe(0, ((AudioTrack)trackEvent.Track).Volume * trackEvent.FadeIn.Gain));
            }
            ExportEffectInternal(trackEvent, aafTrackId, keyframes, ExporterExternals.AppendVolumeEffect);
        }
        /// <summary> 
        /// 	Applies a pan effect to Vegas audio trackEvent and adds it to an AAF track the effect currently supports keyframes 
        /// </summary>
        /// <param name="trackEvent">Vegas TrackEvent</param>
        /// <param name="aafTrackId">AAFWriter track on which the effect will be applied</param>
        /// <param name="chanIdx">Audio channel index</param>
        private void ExportPanEffect(AudioEvent trackEvent, int aafTrackId, uint chanIdx)
        {
            List<Keyframe> keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.Pan);

            if (keyframes.Count == 0)
            {
                if (((AudioTrack)trackEvent.Track).PanX == 0) // no envelope and no pan level offset -> do nothing
                {
                    return;
                }
                // no envelope but pan offset != 0 so export the track panning
                keyframes.Add(new Keyframe(0, 0));
                keyframes.Add(new Keyframe(trackEvent.Length.FrameCount, 0));
            }

            keyframes = EnvelopeRemap.PanRemap(trackEvent, chanIdx, keyframes);

            foreach (Keyframe kf in keyframes)
            {
                // Pan values from -1..1 are mapped to 0..1: -1 becomes 0, 0 becomes 0.5, and 1
                // stays 1.
                kf.value = (kf.value + 1) / 2;
            }

            ExportEffectInternal(trackEvent, aafTrackId, keyframes, ExporterExternals.AppendPanEffect);
        }

        /// <summary> 
        /// 	Applies a clip based effect to Vegas trackEvent and adds it to an AAF track 
        /// </summary>
        /// <param name="trackEvent">Vegas TrackEvent</param>
        /// <param name="aafTrackId">AAFWriter track on which the effect will be applied</param>
        /// <param name="keyframes">effect keyframes</param>
        /// <param name="exportDelegate">Effect specific delegate used at export</param>
        private void ExportEffectInternal(TrackEvent trackEvent, int aafTrackId,
                                            List<Keyframe> keyframes, ExportEffectDelegate exportDelegate)
        {
            double[] effectParams = new double[keyframes.Count];
            double[] points = new double[keyframes.Count];
            int idx = 0;
            keyframes.ForEach(a =>
            {
                effectParams[idx] = a.value;
                // Positions become a fraction of the event length, measured from the take offset.
                // With offset 10, length 100 and a keyframe at 60, the position is 0.5. A
                // zero-length event divides by zero here.
                points[idx++] = (double)(a.when - trackEvent.ActiveTake.Offset.FrameCount) / (trackEvent.Length.FrameCount);
            });

            UInt32 retVal = exportDelegate(aafTrackId, trackEvent.Length.FrameCount,effectParams, effectParams.Length, points, points.Length,context);
            if (retVal != 0)
            {
                throw new Exception(AppendErrorCode("AppendEffect failed", (int)retVal));
            }
        }

		/// <summary> 
		/// 	Adds a TrackEvent to the composition. Must be called after InitComposition(). Calls to AddMediaClip must be made in order 
		/// </summary> 
		/// <param name="trackEventIndex">Index of Vegas track event to be added in the sequence</param>
		/// <param name="trackEvents">The events on the current track</param>
		/// @see InitComposition 
		public void AddTrackEvent(int trackEventIndex, TrackEvents trackEvents)
        {
            TrackEvent trackEvent = trackEvents[trackEventIndex];

            // Video always uses one channel, 0. An audio event is split so that each of its
            // channels is added as a separate call, starting at its first channel.
            uint firstChIdx = (uint)(trackEvent.IsVideo() ? 0 : VegasCommon.GetAudioEventFirstChannelIndex((AudioEvent)trackEvent));
            uint lastChIdx = firstChIdx + (uint)(trackEvent.IsVideo() ? 1 : VegasCommon.GetAudioEventChannelCount((AudioEvent)trackEvent));

            for (uint idx = firstChIdx; idx < lastChIdx; idx++)
			{
                AddTrackEvent(trackEventIndex, trackEvents,  idx);
			}

		}

		/// <summary> 
		/// 	Adds a clip to the composition. Must be called after InitComposition(). Calls to AddMediaClip must be made in order 
		/// </summary> 
		/// <param name="trackEventIdx">Index of Vegas track event to be added in the sequence</param>
		/// <param name="trackEvents">The events on the current track</param>
		/// @see InitComposition 
		private void AddTrackEvent(int trackEventIdx, TrackEvents trackEvents, UInt32 chanIdx)
		{
            TrackEvent trackEvent = trackEvents[trackEventIdx];

			//Check if speed effect is required
            double[] effectParams = new double[2];
            effectParams[0] = 1.0;  //speed factor
            effectParams[1] = 0;  //offset compensation (used by vegas speed change)

            if (trackEvent.ActiveTake.Media.HasVideo())
            {
                VideoStream trackVideoMedia = trackEvent.ActiveTake.Media.GetVideoStreamByIndex(0);
                // A media frame rate that differs from the project rate is written as a speed
                // effect. For example, 25 fps media in a 50 fps project gives a factor of 2.
                if (trackVideoMedia.FrameRate != this.frameRate)
                {
                    effectParams[0] = this.frameRate / trackVideoMedia.FrameRate;
                    // NOTE: No DF -> NDF and NDF -> DF conversion!
                    effectParams[1] = trackEvent.ActiveTake.Offset.FrameCount % (int)(effectParams[0] * 1001);
                }
                else if (trackEvent.IsVideo())
                {
                    if (trackEvent.ActiveTake.Media.IsSubclip() && (trackEvent.ActiveTake.Media as Subclip).IsReversed)
                    {
                        // A reversed subclip is only marked with speed -1 when the rates match; if
                        // they differ, the rate factor wins and LogIgnored reports the reverse as
                        // dropped.
                        effectParams[0] = -1;
                    }
                }
            }

			//Inform the DLL that we want to add a new track
			int trackId;

            // Every channel after the first of a multichannel audio event gets a fresh AAF track.
            // The first channel, and all video, shares one AAF track per Vegas track.
            bool shouldAddNewAafTrack = trackEvent.IsAudio() && VegasCommon.GetAudioEventChannelCount((AudioEvent)trackEvent) > 1 && chanIdx != VegasCommon.GetAudioEventFirstChannelIndex((AudioEvent)trackEvent);

            if (shouldAddNewAafTrack == false)
            {
                // The AAF track is created when a Vegas track index is first seen and reused
                // afterwards, so events must arrive in timeline order per track.
                if (trackIdMap.Keys.Contains(trackEvent.Track.Index) == false)
                {
                    int tmpTrackId = ExporterExternals.AddTrackToComposition(this.sampleRate, trackEvent.Track.IsVideo(), context);
                    if (tmpTrackId < 0)
                    {
                        throw new Exception(AppendErrorCode("AddTrackToComposition failed", tmpTrackId));
                    }
                    trackIdMap[trackEvent.Track.Index] = tmpTrackId;

                }
                trackId = trackIdMap[trackEvent.Track.Index];
            }
            else
            {
                trackId = ExporterExternals.AddTrackToComposition(this.sampleRate, false, context);
                if (trackId < 0)
                {
                    throw new Exception(AppendErrorCode("AddTrackToComposition failed", trackId));
                }
            }
			//if this is not the first clip in the track, we need to account for the previous clip's end
			Int32 retVal = 0;
			Int64 fillerDuration = 0;
            // On a shared track the filler covers the gap since the previous event. A fresh
            // per-channel track starts empty, so its filler runs from zero to the event start.
            // Overlapping events give a negative gap, and no filler is added.
            if (trackEvent.Index != 0 && shouldAddNewAafTrack == false)
			{
                fillerDuration = trackEvents[trackEventIdx].Start.FrameCount 
                    - trackEvents[trackEventIdx - 1].End.FrameCount;
			}
            else
            {
                fillerDuration = trackEvent.Start.FrameCount;
            }

			if (fillerDuration > 0)
			{
				retVal = (Int32)ExporterExternals.AppendFiller(trackId, fillerDuration, context);
                if (retVal != 0)
                {
                    throw new Exception(AppendErrorCode("AppendFiller failed", retVal));
                }
            }

            bool prevTrackEventHasTransition = VegasCommon.TrackEventHasTransition(trackEvent.Index - 1, trackEvents);
			// Check if transition is required 
            if (trackEvent.FadeIn.Length.FrameCount > 0)
			{
				Int64 offset = 0;
                Int64 length = trackEvent.FadeIn.Length.FrameCount;

                // When the previous event also has a transition, the fade-in is centred on the cut
                // by offsetting it half its length: a 20-frame fade gets offset 10.
                if (prevTrackEventHasTransition && shouldAddNewAafTrack == false)
                {
					offset = length / 2;
                }

                retVal = (Int32) ExporterExternals.AppendTransition(trackId, offset, length, context);
                if (retVal != 0)
                {
                    throw new Exception(AppendErrorCode("AppendTransition failed", retVal));
                }
            }

            // AAF track number (just used by serializer)
            int channelIdx = 1;
            if (trackEvent.IsAudio())
            {
                // The AAF track number is 1-based. For media that also has video, audio tracks
                // come after the video track, so channel 0 becomes 2.
                channelIdx = (int)(chanIdx + 1);
                if (trackEvent.ActiveTake.Media.HasVideo())
                {
                    channelIdx++;
                }
            }

            bool isNextTrackEventTransition = VegasCommon.TrackEventHasTransition(trackEvent.Index, trackEvents);
            
            // Add clip
            Int64 duration = trackEvent.Length.FrameCount;
            Int64 startInternal = trackEvent.ActiveTake.Offset.FrameCount;

            if (VegasCommon.EventIsReversed(trackEvent))
            {
                // A reversed event starts from the far end of its take: a take of 200 with an
                // event of 50 starts at 150.
                startInternal = (trackEvent.ActiveTake.Length - trackEvent.Length).FrameCount;
            }

            retVal = (Int32)ExporterExternals.AppendClipToTrack(trackId, startInternal, duration,
                                                trackEvent.ActiveTake.Media.IsSubclip(),
                                                this.clipMediaIDToIdMap[trackEvent.ActiveTake.Media.MediaID], channelIdx, context);
            if (retVal != 0)
            {
                throw new Exception(AppendErrorCode("AppendClipToTrack failed", retVal));
			}

			//Export speed effect
			// ------------------------------------------------------------------------------------------------
            if (effectParams[0] != 1)
			{
                ExportSpeedEffect(trackEvent, trackId, effectParams);
			}

            if (trackEvent.IsAudio() && (this.flags & AAFExportFlags.ExportAudioEffects) == AAFExportFlags.ExportAudioEffects)
			{
                ExportVolumeEffect((AudioEvent)trackEvent, trackId);
                ExportPanEffect((AudioEvent)trackEvent, trackId, chanIdx);
			}

            if (trackEvent.IsVideo())
            {
                ExportVideoCompositeEffect((VideoEvent)trackEvent, trackId);
            }

            // Check if transition is required 
            if (trackEvent.FadeOut.Length.FrameCount > 0 && 
                isNextTrackEventTransition == false)
            {
                retVal = (Int32) ExporterExternals.AppendTransition(trackId, trackEvent.FadeOut.Length.FrameCount, trackEvent.FadeOut.Length.FrameCount, context);
                if (retVal != 0)
                {
                    throw new Exception(AppendErrorCode("AppendTransition failed", retVal));
                }
            }
		}

        /// <summary> 
        /// 	Adds a subclip to the composition. Must be called after InitComposition(). Calls to AddMediaClip must be made in order 
        /// </summary> 
        /// <param name="name">The Vegas subclip name</param>
        /// <param name="outputFile">The Vegas master clip path</param>
        /// <param name="duration">The Vegas master clip duration</param>
        /// <param name="start">The subclip start offset in the master clip</param>
        /// @see InitComposition 
        public void AddSubClip(string name, string outputFile, Int64 duration, Int64 start, UInt32 mediaID)
        {
            Int32 retVal = ExporterExternals.AddSubClip(name, outputFile, duration, start, context);
            if (retVal < 0)
            {
                throw new Exception(AppendErrorCode("AddSubClip failed", retVal));
            }
            // Subclips share the media ID map with clips, so events on subclip media resolve the
            // same way.
            this.clipMediaIDToIdMap[mediaID] = retVal;
        }

		/// <summary> 
		/// 	Saves the AAF to disk. Must be called after InitComposition() and after appending TrackEvents.
		/// </summary> 
		public void WriteFile(string outputFile)
        {
            Int32 retVal = (Int32)ExporterExternals.WriteAafFile(outputFile, this.context);
            if (retVal != 0)
            {
                throw new Exception(AppendErrorCode("WriteAafFile failed", retVal));
            }
        }

        /// <summary> 
        /// Adds a marker to a track in the project.
        /// </summary>
        /// <param name="marker">The marker to add to the project.</param> 
        public void AddMarker(Marker marker)
        {
            // The position is cast to 32 bits, so markers beyond that range wrap around.
            Int32 retVal = (Int32)ExporterExternals.AddMarker((UInt32)marker.Position.FrameCount, marker.Label, context);
            if (retVal != 0)
            {
                throw new Exception(AppendErrorCode("AddMarker failed", retVal));
            }
        }

		#region private members
        // Holder for flags corepsonding to AAF export possible extensions
        private readonly AAFExportFlags flags;
        private Double sampleRate;
        private Double frameRate;
	
		/// <summary> Holds various variables etc. 	</summary> 
        private readonly IntPtr context = IntPtr.Zero;

		/// <summary>
		/// maps Vegas mediaID to AAFWriter Id
		/// used for building AAF project tree. 
		/// </summary>
        Dictionary<uint, int> clipMediaIDToIdMap = new Dictionary<uint, int>();

        /// <summary>
        /// Maps a Vegas track index to its shared AAF track id; the extra per-channel audio tracks
        /// are never stored here.
        /// </summary>
        Dictionary<int, int> trackIdMap = new Dictionary<int, int>();
		#endregion

        }
}
