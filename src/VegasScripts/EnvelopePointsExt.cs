using ScriptPortal.Vegas;
using System.Linq;

namespace VegasScripts
{
    public static class EnvelopePointsExt
    {
        /// <summary>
        /// Nudges the position one nanosecond at a time until free, so points at equal times are
        /// kept in order rather than colliding.
        /// </summary>
        public static void AddSafe(this EnvelopePoints points, EnvelopePoint newPoint)
        {
            while (points.GetPointAtX(newPoint.X) != null)
            {
                newPoint.X.Nanos++;
            }
            points.Add(newPoint);
        }

        public static EnvelopePoint GetPointAtFrame(this EnvelopePoints points, long frame)
        {
            // Several points can fall in the same frame after AddSafe nudged one; the first is
            // returned.
            return points.FirstOrDefault(e => e.X.FrameCount == frame);
        }
    }
}
