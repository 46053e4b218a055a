namespace VegasScripts
{
    /// <summary>
    /// One point of a clip-based envelope: its position in frames and its value.
    /// </summary>
    public class Keyframe
    {
        public long when;
        public double value;

        public Keyframe(long when, double value)
        {
            this.when = when;
            this.value = value;
        }
    }
}
