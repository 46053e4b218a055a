using ScriptPortal.Vegas;
using System.Collections.Generic;

namespace VegasScripts
{
    /// <summary>
    /// Class responsible for exporting envelope data, providing methods to convert
    /// Vegas envelope data to interchange format.
    /// </summary>
    public static class EnvelopeExporter
    {
        /// <summary>
        /// Helper method used when envelope points are beyond the clip boundaries and
        /// exporting clip based envelopes. 
        /// </summary>
        /// <param name="startKeyframe">Start keyframe</param>
        /// <param name="endKeyframe">End keyframe</param>
        /// <param name="intermediateFrame">Get frame between the start and end keyframes</param>
        private static double GetIntermediateValue(Keyframe startKeyframe, Keyframe endKeyframe, long intermediateFrame)
        {
            // The fraction is 0 at the start keyframe and 1 at the end one; a frame outside that
            // span extrapolates. Equal frame positions divide by zero, which in float arithmetic
            // yields infinity or NaN rather than an exception.
            float f = ((float)intermediateFrame - (float)startKeyframe.when)
                / (float)(endKeyframe.when - startKeyframe.when);
            // Linear interpolation, e.g. values 0.2 and 0.6 at frames 10 and 20, frame 15 gives
            // 0.4.
            return startKeyframe.value + (endKeyframe.value - startKeyframe.value) * f;
        }

        /// <summary>
        /// Exports track envelope for export of track envelopes based on only the specified 
        /// import clips.
        /// </summary>
        public static List<Keyframe> TrackToClipBasedExport(TrackEvent trackEvent, EnvelopeType type)
        {
            List<Keyframe> keyframes = new List<Keyframe>();

            Envelope envelope = trackEvent.Track.Envelopes.FindByType(type);
            if (envelope == null)
            {
                return keyframes;
            }

            // Last point seen before the event start, kept so a ramp crossing the start can be cut
            // at the boundary.
            Keyframe startExtendedKeyframe = null;
            // Last point already exported inside the event; once set, the start ramp has been
            // handled.
            Keyframe endExtendedKeyframe = null;
            foreach (EnvelopePoint point in envelope.Points)
            {
                // Track envelope positions are in project frames; they are rebased to
                // take-relative frames before export.
                Keyframe keyframe = new Keyframe( point.X.FrameCount, point.Y );
                // Skip process keyframes until the according clip start frame has been achieved
                if (keyframe.when < trackEvent.Start.FrameCount)
                {
                    // Only the nearest preceding point matters, so each earlier one overwrites it.
                    startExtendedKeyframe = keyframe;
                    continue;
                }
                // The first point past the event end closes the ramp; every later point is ignored
                // by the breaks below.
                if (keyframe.when > trackEvent.End.FrameCount)
                {
                    if (endExtendedKeyframe != null)
                    {
                        // A point sitting exactly on the event end was exported already, so no
                        // extra boundary point is needed.
                        if (endExtendedKeyframe.when == trackEvent.End.FrameCount)
                        {
                            break;
                        }
                        
                        // calulate ramp value at clip end
                        double clip_end_y = GetIntermediateValue(endExtendedKeyframe, keyframe, trackEvent.End.FrameCount);

                        // export ramp at exactly clip end
                        long clip_end_where = trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount;
                        // Take offset plus length is the event end in source frames; e.g. offset
                        // 100, length 50 gives 150.
                        keyframes.Add(new Keyframe(clip_end_where, clip_end_y));
                        break;
                    }
                    else if (startExtendedKeyframe != null)
                    {
                        // calculate ramp value at clip start
                        double clip_start_y = GetIntermediateValue(startExtendedKeyframe, keyframe, trackEvent.Start.FrameCount);
                        // export ramp at exactly clip start
                        keyframes.Add(new Keyframe(trackEvent.ActiveTake.Offset.FrameCount, clip_start_y));

                        // calculate ramp value at clip end
                        double clip_end_y = GetIntermediateValue(startExtendedKeyframe, keyframe, trackEvent.End.FrameCount);

                        // export ramp at exactly clip end
                        long clip_end_where = trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount;
                        // Both boundary points come from the same ramp because no point lies
                        // inside the event, so the envelope spans it with a single segment.
                        keyframes.Add(new Keyframe(clip_end_where, clip_end_y));
                    }
                    // Reached with no surrounding points only when the envelope has no point
                    // before the event; nothing is exported then.
                    break;
                }
                else
                {
                    // Add a start boundary point only for the first inside point, and only when
                    // that point is not already at the event start.
                    if (endExtendedKeyframe == null && startExtendedKeyframe != null &&
                        keyframe.when != trackEvent.Start.FrameCount)
                    {
                        // calulate ramp value at clip start
                        double clip_start_y = GetIntermediateValue(startExtendedKeyframe, keyframe, trackEvent.Start.FrameCount);
                        
                        // export ramp at exactly clip start
                        keyframes.Add(new Keyframe(trackEvent.ActiveTake.Offset.FrameCount, clip_start_y));
                    }

                    // export the point
                    long where = trackEvent.ActiveTake.Offset.FrameCount + (keyframe.when - trackEvent.Start.FrameCount);
                    // Event start maps to the take offset; e.g. offset 100, event start 500, point
                    // at 520 gives 120.
                    keyframes.Add(new Keyframe(where, keyframe.value));

                    endExtendedKeyframe= keyframe;

                }
            }
            // Empty when the track has no envelope of this type or no point reaches into the
            // event.
            return keyframes;
        }

    }
}
