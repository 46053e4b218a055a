/*
 * Returns a video stream's frame rate, doubled for AVC streams whose field order is upper or lower
 * field first.
 */
using ScriptPortal.Vegas;

namespace MediaComposerExtensions
{
	public static class VideoStreamExt
	{
		public static double GetFrameRate(this VideoStream vStream)
		{
			if ( vStream.Format == "AVC" && (vStream.FieldOrder == VideoFieldOrder.UpperFieldFirst || vStream.FieldOrder == VideoFieldOrder.LowerFieldFirst))
				return 2.0 * vStream.FrameRate;
			return vStream.FrameRate;
		}
	}
}
