/*
 * Converts envelope keyframes into the values written for FCP 7 export. Volume points combine
 * track volume, envelope value and fade-in gain, then are scaled or clamped by the static
 * conversion mode. Pan points are merged with track pan and split per stereo channel. Remap
 * applies any per-point delegate to a list, and PanRemap adds a point wherever the merged pan
 * changes sign. The log callback is static, shared by every call.
 */
using ScriptPortal.Vegas;
using System;
using System.Collections.Generic;

using ProjectInterchange.Resources.Fcp7Export;

namespace VegasScripts
{
    public static class EnvelopeRemap
    {
        /// <summary>
        /// Read by VegasToFCPVolumePointRemap; any value other than ScaleDown or CutOffHigher
        /// leaves the volume unchanged.
        /// </summary>
        private static ConvertAudioLevels audioConvertionType;
        private static LogCallback log;

        public const double trackVolumeGainMax = 2.0;

        public const double FCPAudioLevelMaxValue = 3.98109;

        public static Keyframe VegasToFCPVolumePointRemap(TrackEvent trackEvent, Keyframe old)
        {
            // Track Volume & Event Gain & Envelope
            double fcpVolume = ((AudioTrack)trackEvent.Track).Volume * old.value * trackEvent.FadeIn.Gain;
            
            // Example: track volume 1.5, envelope 1.0 and fade-in gain 2.0 give 3.0. ScaleDown
            // halves it to 1.5. CutOffHigher keeps 3.0, because only values above
            // FCPAudioLevelMaxValue are clamped.
            if (audioConvertionType == ConvertAudioLevels.ScaleDown )
            {
                fcpVolume = fcpVolume / trackVolumeGainMax;
            }
            else if (audioConvertionType == ConvertAudioLevels.CutOffHigher && fcpVolume > FCPAudioLevelMaxValue)
            {
                if (log != null)
                {
                    // The warning time is the event start plus the keyframe's frame.
                    log(String.Format(Fcp7ExportRes.WarningLogVolume, trackEvent.Start + ProjectTimecode.FromFrames(trackEvent.Project, old.when)));
                }
                fcpVolume = FCPAudioLevelMaxValue;
            }
            return new Keyframe(old.when, fcpVolume );
        }

        /// <summary>
        /// Maps a pan value into the -1..1 range. For a multi-channel event each channel keeps one
        /// half. The first channel maps 0.75 to 0.5, and any value at or below 0 to -1. The other
        /// channel maps -0.25 to 0.5, and any value at or above 0 to 1. Single-channel events pass
        /// through and are only clamped.
        /// </summary>
        public static float VegasToFCPAudioPan( AudioEvent trackEvent, uint chanIdx, float vegasPanValue)
        {
            float panValue = vegasPanValue;

            // Mono or stereo sound clip -> stereo or quadra audio track
            if (VegasCommon.GetAudioEventChannelCount(trackEvent) > 1)
            {
                if (chanIdx == trackEvent.ActiveTake.FirstAudioChannelIndex)
                {
                    panValue = vegasPanValue > 0 ? (vegasPanValue - 0.5f) * 2.0f : -1.0f;
                }
                else
                {
                    panValue = vegasPanValue < 0 ? (0.5f + vegasPanValue) * 2.0f : 1.0f;
                }
            }

            if (panValue > 1.0f)
            {
                panValue = 1.0f;
            }
            else if (panValue < -1.0f)
            {
                panValue = -1.0f;
            }

            return panValue;
        }

        private static Keyframe AudioPanPointRemap(TrackEvent trackEvent, uint chanIdx, long when, float value)
        {
            double panValue = VegasToFCPAudioPan((AudioEvent)trackEvent, chanIdx, value);
            return new Keyframe(when, panValue);
        }

        /// <summary>
        /// Builds a new list in input order by passing each keyframe, with the event, to the
        /// delegate. The input list is left unchanged, and an empty list gives an empty result.
        /// </summary>
        public static List<Keyframe> Remap(TrackEvent trackEvent, List<Keyframe> keyframes, EnvelopePointRemap remap)
        {
            List<Keyframe> remappedKeyframes = new List<Keyframe>();
            foreach (Keyframe keyframe in keyframes)
            {
                remappedKeyframes.Add( remap( trackEvent, keyframe ));
            }
            return remappedKeyframes;
        }
        
        public static List<Keyframe> PanRemap(TrackEvent trackEvent, uint chanIdx, List<Keyframe> keyframes )
        {
             List<Keyframe> remappedKeyframes = new List<Keyframe>();

            // We need to normalize event pan by adding the pan of the track

            Keyframe previousPoint = null;
            foreach (Keyframe keyframe in keyframes)
            {
             
                // The event pan is negated before the track's PanX is added.
                Keyframe combinedKeyframe = new Keyframe(keyframe.when, (float)(-keyframe.value) + ((AudioTrack)trackEvent.Track).PanX);
                Keyframe remappedKeyframe = 
                    AudioPanPointRemap(trackEvent, chanIdx, keyframe.when, (float)combinedKeyframe.value);

                // When the combined pan crosses zero between two points, the piecewise channel
                // mapping changes branch, so a point is inserted at the crossing to keep the curve
                // shape.
                if(previousPoint != null && (previousPoint.value < 0 && combinedKeyframe.value > 0 ||
                     previousPoint.value > 0 && combinedKeyframe.value < 0))
                 {
                     // create extra point to represent change in L/R issue between points.
                    double slope = (combinedKeyframe.value - previousPoint.value) / (keyframe.when - previousPoint.when);
                    // Solves linearly for the zero crossing and truncates it to a whole frame.
                    // Example: combined -0.4 at frame 10 and 0.6 at frame 20 give a slope of 0.1
                    // per frame and a crossing at frame 14.
                    long extraKeyframeWhen = (long)(previousPoint.when + (-previousPoint.value / slope));
                    // At the crossing the combined pan is zero.
                    double extraKeyframeValue = VegasToFCPAudioPan((AudioEvent)trackEvent, chanIdx, 0);
                    remappedKeyframes.Add(new Keyframe(extraKeyframeWhen, extraKeyframeValue));
                }
                
                remappedKeyframes.Add(remappedKeyframe);

                // Crossing detection uses the combined values, not the remapped ones.
                previousPoint = combinedKeyframe;
            }
            return remappedKeyframes;
        }
        /// <summary>
        /// Replaces the static callback for all later calls; null turns off the volume clamp
        /// warning.
        /// </summary>
        public static void SetLogCallback(LogCallback log)
        {
            EnvelopeRemap.log = log;
        }
    }
}
