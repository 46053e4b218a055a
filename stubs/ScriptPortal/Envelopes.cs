// Plain stand-in of the host's scripting API: envelopes whose points are kept in time order,
// markers and regions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ScriptPortal.Vegas
{
    public enum EnvelopeType
    {
        Volume, Pan, Mute, TrackMute, Fade, Opacity, Composite, CompositeLevel, FadeToColor,
        VideoOutputMotionBlur, EventRate, PlaybackRate
    }

    public enum CurveType { Linear, Fast, Slow, Smooth, Sharp, None }

    public class EnvelopePoint
    {
        public EnvelopePoint(Timecode x, double y) : this(x, y, CurveType.Linear) { }

        public EnvelopePoint(Timecode x, double y, CurveType curve)
        {
            X = x;
            Y = y;
            Curve = curve;
        }

        public Timecode X { get; set; }
        public double Y { get; set; }
        public CurveType Curve { get; set; }
    }

    public class EnvelopePoints : IEnumerable<EnvelopePoint>
    {
        private readonly List<EnvelopePoint> list = new List<EnvelopePoint>();

        public int Count { get { return list.Count; } }
        public EnvelopePoint this[int index] { get { return list[index]; } }

        public void Add(EnvelopePoint point)
        {
            int at = list.FindIndex(p => p.X.Nanos > point.X.Nanos);
            list.Insert(at < 0 ? list.Count : at, point);
        }

        /// <summary>The point at exactly this time, or null.</summary>
        public EnvelopePoint GetPointAtX(Timecode x)
        {
            return list.FirstOrDefault(p => p.X.Nanos == x.Nanos);
        }

        public IEnumerator<EnvelopePoint> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Envelope
    {
        public Envelope(EnvelopeType type)
        {
            Type = type;
            Points.Add(new EnvelopePoint(new Timecode(), Neutral));
        }

        public EnvelopeType Type { get; }
        public EnvelopePoints Points { get; } = new EnvelopePoints();

        /// <summary>The value the type has when nothing changes it.</summary>
        public double Neutral
        {
            get { return Type == EnvelopeType.Pan ? 0.0 : 1.0; }
        }

        /// <summary>Linear interpolation between the points around the time.</summary>
        public double ValueAt(Timecode x)
        {
            EnvelopePoint before = Points.LastOrDefault(p => p.X.Nanos <= x.Nanos);
            EnvelopePoint after = Points.FirstOrDefault(p => p.X.Nanos > x.Nanos);
            if (before == null) return after == null ? Neutral : after.Y;
            if (after == null) return before.Y;
            // Each point's Curve is ignored here, so every segment is a straight line. In the
            // host, Fast, Slow, Smooth and Sharp segments follow curves, so values between two
            // points differ from this result. Example: points at 0 s with Y 0 and at 2 s with Y 1,
            // asked at 0.5 s, give f = 0.25 and return 0.25.
            double f = (double)(x.Nanos - before.X.Nanos) / (after.X.Nanos - before.X.Nanos);
            return before.Y + (after.Y - before.Y) * f;
        }
    }

    public class Envelopes : IEnumerable<Envelope>
    {
        private readonly List<Envelope> list = new List<Envelope>();

        public int Count { get { return list.Count; } }
        public void Add(Envelope envelope) { list.Add(envelope); }
        public Envelope FindByType(EnvelopeType type) { return list.FirstOrDefault(e => e.Type == type); }

        internal void CloneInto(Envelopes other, Project project)
        {
            foreach (Envelope envelope in list)
            {
                Envelope copy = new Envelope(envelope.Type);
                copy.Points[0].Y = envelope.Points[0].Y;
                foreach (EnvelopePoint point in envelope.Points.Skip(1))
                {
                    copy.Points.Add(new EnvelopePoint(point.X.Copy(project), point.Y, point.Curve));
                }
                other.Add(copy);
            }
        }

        public IEnumerator<Envelope> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Marker
    {
        public Marker(Timecode position) : this(position, "") { }

        public Marker(Timecode position, string label)
        {
            Position = position;
            Label = label ?? "";
        }

        public Timecode Position { get; set; }
        public string Label { get; set; }
    }

    public class Region : Marker
    {
        public Region(Timecode position, Timecode length) : this(position, length, "") { }
        public Region(Timecode position, Timecode length, string label) : base(position, label) { Length = length; }
        public Timecode Length { get; set; }
    }

    public class MediaMarker : Marker
    {
        public MediaMarker(Timecode position, string label) : base(position, label) { }
    }

    public class MediaRegion : Region
    {
        public MediaRegion(Timecode position, Timecode length, string label) : base(position, length, label) { }
    }

    /// <summary>Markers kept in time order.</summary>
    public class MarkerListBase<T> : IEnumerable<T> where T : Marker
    {
        private readonly List<T> list = new List<T>();

        public int Count { get { return list.Count; } }
        public T this[int index] { get { return list[index]; } }

        public void Add(T marker)
        {
            int at = list.FindIndex(m => m.Position.Nanos > marker.Position.Nanos);
            list.Insert(at < 0 ? list.Count : at, marker);
        }

        public IEnumerator<T> GetEnumerator() { return list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
    }

    public class MarkerList : MarkerListBase<Marker> { }
    public class RegionList : MarkerListBase<Region> { }
    public class MediaMarkerList : MarkerListBase<MediaMarker> { }
    public class MediaRegionList : MarkerListBase<MediaRegion> { }
}
