// Plain stand-in of the host's scripting API: timecodes in units of 100 ns, counted in frames
// through the frame rate of the project each one was made for.
using System;
using System.Globalization;

namespace ScriptPortal.Vegas
{
    public class Timecode
    {
        public const long NanosPerSecond = 10000000;
        internal readonly Project project;

        public Timecode() : this(null, 0) { }

        internal Timecode(Project project, long nanos)
        {
            this.project = project;
            Nanos = nanos;
        }

        public long Nanos { get; set; }

        public double FrameRate
        {
            get { return project != null ? project.Video.FrameRate : 30.0; }
        }

        public long FrameCount
        {
            get { return (long)Math.Floor(Nanos * FrameRate / NanosPerSecond + 1e-6); }
            set { Nanos = FramesToNanos(value, FrameRate); }
        }

        internal static long FramesToNanos(double frames, double rate)
        {
            return (long)Math.Round(frames * NanosPerSecond / rate);
        }

        public double ToMilliseconds()
        {
            return Nanos / 10000.0;
        }

        public string ToString(RulerFormat format)
        {
            if (format == RulerFormat.Samples)
            {
                int rate = project != null ? (int)project.Audio.SampleRate : 48000;
                return Math.Round(Nanos * (double)rate / NanosPerSecond).ToString(CultureInfo.InvariantCulture);
            }
            // Every format but Samples falls back to the frame form here, while the host formats
            // each ruler format its own way, such as drop-frame timecode for SmpteDrop.
            return ToString();
        }

        /// <summary>Time and frames, as the host's ruler shows it: hh:mm:ss;ff.</summary>
        public override string ToString()
        {
            long frames = FrameCount;
            long perSecond = (long)Math.Round(FrameRate);
            long seconds = frames / perSecond;
            return string.Format("{0}{1:00}:{2:00}:{3:00};{4:00}", frames < 0 ? "-" : "",
                Math.Abs(seconds / 3600), Math.Abs(seconds / 60 % 60), Math.Abs(seconds % 60), Math.Abs(frames % perSecond));
        }

        internal Project Project { get { return project; } }

        public static Timecode operator +(Timecode a, Timecode b) { return new Timecode(a.project ?? b.project, a.Nanos + b.Nanos); }
        public static Timecode operator -(Timecode a, Timecode b) { return new Timecode(a.project ?? b.project, a.Nanos - b.Nanos); }
        public static bool operator <(Timecode a, Timecode b) { return a.Nanos < b.Nanos; }
        public static bool operator >(Timecode a, Timecode b) { return a.Nanos > b.Nanos; }
        public static bool operator <=(Timecode a, Timecode b) { return a.Nanos <= b.Nanos; }
        public static bool operator >=(Timecode a, Timecode b) { return a.Nanos >= b.Nanos; }

        internal Timecode Copy(Project owner)
        {
            return new Timecode(owner, Nanos);
        }
    }

    public static class ProjectTimecode
    {
        public static Timecode FromFrames(Project project, long frames)
        {
            return new Timecode(project, Timecode.FramesToNanos(frames, project.Video.FrameRate));
        }

        public static Timecode FromNanos(Project project, long nanos)
        {
            return new Timecode(project, nanos);
        }

        public static Timecode FromMilliseconds(Project project, double milliseconds)
        {
            return new Timecode(project, (long)Math.Round(milliseconds * 10000.0));
        }

        /// <summary>Reads hh:mm:ss;ff (or with ':' or '.' before the frames).</summary>
        public static Timecode FromString(Project project, string text)
        {
            string[] parts = text.Split(':', ';', '.');
            long hours = long.Parse(parts[0]), minutes = long.Parse(parts[1]), seconds = long.Parse(parts[2]);
            long frames = parts.Length > 3 ? long.Parse(parts[3]) : 0;
            double rate = project.Video.FrameRate;
            long perSecond = (long)Math.Round(rate);
            return FromFrames(project, ((hours * 60 + minutes) * 60 + seconds) * perSecond + frames);
        }
    }
}
