using ScriptPortal.Vegas;
using System.Collections.Generic;

namespace VegasScripts
{
    public static class EnvelopeImporter
    {
        public static void ClipToTrackBasedImport(EnvelopeType envelopeType, TrackEvent trackEvent, List<Keyframe> keyframes)
        {
            // Creates the envelope when the track lacks one, so points can always be added.
            Envelope envelope = VegasCommon.GetTrackEnvelope(trackEvent.Track, envelopeType);

            double startValue;
            double endValue;
            if (keyframes.Count > 0)
            {
                startValue = keyframes[0].value;
                endValue = keyframes[keyframes.Count - 1].value;
            }
            else
            {
                // With no keyframes the boundary points fall back to the envelope's neutral value.
                startValue = endValue = envelope.Neutral;
            }
            for (int i = 0; i < keyframes.Count; i++)
            {
                Keyframe keyframe = keyframes[i];
                // A point at frame 0 replaces the first existing point instead of being added,
                // since a new envelope already holds a point there.
                if (keyframe.when == 0 && i == 0)
                {
                    envelope.Points[0].Y = keyframe.value;
                }
                else
                {
                    envelope.Points.AddSafe(new EnvelopePoint(ProjectTimecode.FromFrames(trackEvent.Project, keyframe.when), keyframe.value));
                }
            }

            // if the envelope point at the event start is not present in envelope points then add it
            EnvelopePoint atStart = envelope.Points.GetPointAtFrame(trackEvent.Start.FrameCount);
            // The first point does not count as covering the event start, so a boundary point is
            // still added when it is the one found.
            if (atStart  == null || atStart == envelope.Points[0] )
            {
                envelope.Points.AddSafe(new EnvelopePoint(trackEvent.Start, startValue));
            }
            // if the envelope point one frame before the event end is not present in envelope points then add it
            if (envelope.Points.GetPointAtFrame(trackEvent.End.FrameCount - 1) == null)
            {
                // Plain Add, not AddSafe, and one frame before the end so the value holds up to
                // the event's last frame.
                envelope.Points.Add(new EnvelopePoint(ProjectTimecode.FromFrames(trackEvent.Project, trackEvent.End.FrameCount - 1), endValue));
            }
        }

    }
}
