using System;

namespace AafWriterWrapper
{
	/// <summary> 
	/// Class containing information about tracks 
	/// </summary> 
	public abstract class TrackInfo
	{
		protected TrackInfo() { }
	}

	/// <summary> 
	/// Class containing information about video track
	/// </summary> 
    public class VideoTrackInfo : TrackInfo
    {
        /// <summary>
        /// Width.
        /// </summary>
        private UInt32 width;

        /// <summary>
        /// Height.
        /// </summary>
        private UInt32 height;

        /// <summary>
        /// Gets or sets width.
        /// </summary>
        public UInt32 Width
        {
            get { return width; }
            set
            {
                // The value is unsigned, so this check only rejects 0.
                if (value <= 0)
                {
                    throw new ArgumentException("Clip dimensions must be positive!");
                }

                width = value;
            }
        }

        /// <summary>
        /// Gets or sets height.
        /// </summary>
        public UInt32 Height
        {
            get { return height; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Clip dimensions must be positive!");
                }

                height = value;
            }
        }
    }
	
    /// <summary> 
    /// Class containing information about audio track
    /// </summary>
    public class AudioTrackInfo : TrackInfo
    {
        /// <summary>
        /// Audio numberof channels.
        /// </summary>
        private UInt32 numChannels;

        /// <summary>
        /// Audio media bit depth.
        /// </summary>
        private UInt32 bitDepth;

        /// <summary>
        /// Audio sample rate.
        /// </summary>
        private UInt32 sampleRate;

        /// <summary>
        /// Gets or sets number of channels.
        /// </summary>
        public UInt32 NumChannels
        {
            get { return numChannels; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Number of channels must be positive!");
                }

                numChannels = value;
            }
        }

        /// <summary>
        /// Gets or sets sample bit depth.
        /// </summary>
        public UInt32 AudioBitDepth
        {
            get { return bitDepth; }
            set
            {
                // Bit depths outside 2..64 are rejected.
                if (value < 2 || value > 64)
                {
                    throw new ArgumentException("Invalid audio bit depth value " + value + "!");
                }

                bitDepth = value;
            }
        }

        /// <summary>
        /// Gets or sets sample rate.
        /// </summary>
        public UInt32 SampleRate
        {
            get { return sampleRate; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Audio sample rate must be positive!");
                }

                sampleRate = value;
            }
        }

        /// <summary>
        /// Gets or sets number of samples.
        /// </summary>
        public Int64 Samples { get; set; }
    }

    /// <summary>
    /// Class representing track data
    /// </summary>
    public class Track
    {
        /// <summary>
        /// Edit rate numerator.
        /// </summary>
        private UInt32 editRateNum;
        /// <summary>
        /// Gets or sets the edit rate numerator.
        /// </summary>
        public UInt32 EditRateNum
        {
            get { return editRateNum; }
            set { editRateNum = value; }
        }

        /// <summary>
        /// Edit rate denominator.
        /// </summary>
        private UInt32 editRateDenom;
        /// <summary>
        /// Gets or sets the edit rate denominator.
        /// </summary>
        public UInt32 EditRateDenom
        {
            get { return editRateDenom; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Edit rate must be positive!");
                }

                editRateDenom = value;
            }
        }

        /// <summary>
        /// Track duration.
        /// </summary>
        private Int64 duration;
        /// <summary>
        /// Gets or sets track duration.
        /// </summary>
        public Int64 Duration
        {
            get { return duration; }
            set
            {
                // Zero or negative durations are stored as 0 instead of throwing, unlike the other
                // setters.
                if (value <= 0)
                {
                    duration = 0;

                    return;
                }

                duration = value;
            }
        }

        /// <summary>
        /// Gets or sets track info.
        /// </summary>
        public TrackInfo Info { get; set; }

        /// <summary>
        /// Checks if the track type is video.
        /// </summary>
        /// <returns>True if the track is a video one, false otherwise.</returns>
        public Boolean IsVideoTrack()
        {
            // The track kind comes only from the runtime type of Info; a null Info counts as
            // audio.
            return Info is VideoTrackInfo;
        }
    }
}
