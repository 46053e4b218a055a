/*
 * Adds two Media helpers used by the AAF export: reading a source UMID kept in the media's custom
 * data, and converting a timecode into a frame count at the media's own video rate.
 */
using System;
using ScriptPortal.Vegas;
using ScriptPortal.MediaSoftware.Tools;
using MediaComposerExtensions;

namespace VegasScripts
{
    /// <summary>
    /// Extension for Media class
    /// </summary>
    public static class MediaExtension
    {
        /// <summary>
        /// Key under which the source UMID bytes are stored in Media.CustomData.
        /// </summary>
        static readonly Guid SourceUMIDCustomDataID = new Guid("1D83C637-1C86-4914-905F-296D089EB598");

        /// <summary> 
        /// Gets the source UMID 
        /// </summary>
        /// <returns> The source UMID if it exists, null otherwise </returns>
        public static UMID GetSourceUMID(this Media media)
        {
            byte[] umidBytes = media.CustomData.GetBytes(SourceUMIDCustomDataID);
            UMID umid = null;
            if (umidBytes != null)
            {
                try
                {
                    // Bytes the UMID constructor rejects are treated like missing data and give
                    // null.
                    umid = new UMID(umidBytes);
                }
                catch (Exception)
                {
                    umid = null;
                }

            }

            return umid;
        }

        /// <summary> 
        /// Convert time(frame) to frame count in media frame rate 
        /// </summary>
        public static Int64 GetFrameCountByMediaRate(this Media media, Timecode timecode)
        {
            if (media.HasVideo() == false)
            {
                // Media without video has no stream rate, so the timecode's own frame count is
                // returned unchanged.
                return timecode.FrameCount;
            }

            VideoStream stream = media.GetVideoStreamByIndex(0);
            double streamFrameRate = stream.GetFrameRate();
            double vegasFrameRate = timecode.FrameRate;

            // Rates are compared after rounding to three decimals, so 29.97002997 and 29.97 count
            // as equal and the count is kept.
            if (double.Parse(streamFrameRate.ToString("0.000")).Equals(double.Parse(vegasFrameRate.ToString("0.000"))))
            {
                return timecode.FrameCount;
            }

            // Otherwise the time in seconds is multiplied by the stream rate, and any fraction
            // rounds up: 2000 ms at 23.976 fps gives 47.952, returned as 48.
            double frameCount = (timecode.ToMilliseconds() / 1000) * streamFrameRate;
            return (Int64)(frameCount + ((frameCount % 1) > 0 ? 1 : 0));
        }
    }
}
