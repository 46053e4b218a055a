using System;
using System.IO;
using ScriptPortal.Vegas;

namespace VegasScripts
{
    /// <summary>
    /// Final Cut Pro X names and values: frame durations, video format names, asset URLs and
    /// effect ids.
    /// </summary>
    public static class FcpXCommon
    {
        public const string UndefinedFormat = "FFVideoFormatRateUndefined";

        /// <summary>
        /// The rates FCPX has formats for, with the frame duration it writes and the suffix of its
        /// format names (frame rate for progressive, field rate for interlaced).
        /// </summary>
        private static readonly double[] rates = { 23.976, 24, 25, 29.97, 30, 50, 59.94, 60 };
        private static readonly string[] frameDurations = { "1001/24000s", "100/2400s", "100/2500s", "1001/30000s", "100/3000s", "100/5000s", "1001/60000s", "100/6000s" };
        private static readonly string[] rateNames = { "2398", "24", "25", "2997", "30", "50", "5994", "60" };

        private static int RateIndex(double frameRate)
        {
            return Array.IndexOf(rates, Math.Round(frameRate, 3));
        }

        private static bool IsInterlaced(VideoFieldOrder fieldOrder)
        {
            return fieldOrder == VideoFieldOrder.UpperFieldFirst || fieldOrder == VideoFieldOrder.LowerFieldFirst;
        }

        /// <summary>One frame as a rational time, e.g. "100/2500s" at 25 fps; null for other rates.</summary>
        public static string GetFrameDuration(double frameRate, VideoFieldOrder fieldOrder)
        {
            int index = RateIndex(frameRate);
            return index < 0 ? null : frameDurations[index];
        }

        /// <summary>
        /// The FCPX format name, e.g. FFVideoFormat1080i50 for 1920x1080 at 25 fps upper field
        /// first; UndefinedFormat when FCPX has none for the size, rate and pixel aspect.
        /// </summary>
        public static string GetFormatString(int width, int height, double frameRate, VideoFieldOrder fieldOrder, double pixelAspectRatio)
        {
            bool interlaced = IsInterlaced(fieldOrder);
            int index = RateIndex(interlaced ? frameRate * 2 : frameRate);
            if (index < 0)
            {
                return UndefinedFormat;
            }
            string scan = (interlaced ? "i" : "p") + rateNames[index];
            bool square = Math.Abs(pixelAspectRatio - 1.0) < 0.001;
            if (square && ((width == 1920 && height == 1080) || (width == 1280 && height == 720 && !interlaced)))
            {
                return "FFVideoFormat" + height + scan;
            }
            if (square && (width == 3840 || width == 4096) && height == 2160 && !interlaced)
            {
                return "FFVideoFormat" + width + "x" + height + scan;
            }
            if (!square && interlaced && width == 720 && ((height == 576 && scan == "i50") || (height == 480 && scan == "i5994")))
            {
                return "FFVideoFormatDV" + width + "x" + height + scan;
            }
            return UndefinedFormat;
        }

        /// <summary>The file URL an asset's src holds, e.g. file:///media/my%20clip.mov.</summary>
        public static string GetExportPath(string filePath)
        {
            return new Uri(Path.GetFullPath(filePath)).AbsoluteUri;
        }

        /// <summary>FCPX's uid of a built-in effect; null for one it does not know.</summary>
        public static string GetEffectUid(string effectName)
        {
            return effectName == "Cross Dissolve" ? "FxPlug:4731E73A-8DAC-4113-9A30-AE85B1761265" : null;
        }
    }
}
