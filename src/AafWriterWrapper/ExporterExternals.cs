/*
 * Binds the entry points of the native ProjectInterchangeHelper.dll that build and write an AAF
 * file, all using the Cdecl calling convention. CreateAafWriterContext hands back an opaque IntPtr
 * context, and every other call takes that context as its last argument. FreeAafWriterContext
 * releases it, so the handle must stay valid from creation until after WriteAafFile. Between those
 * calls, clips and their tracks are described, a composition is set up and given tracks, and
 * clips, fillers, transitions, effects and markers are appended to those tracks.
 */
using System;
using System.Runtime.InteropServices;

namespace AafWriterWrapper
{
    /// <summary>
    /// [Flags] lets the values be combined bitwise. Default is zero and so means no option, while
    /// (flags &amp; ExportAudioEffects) != 0 tests the single defined bit.
    /// </summary>
    [Flags]
    public enum AAFExportFlags
    {
        Default = 0,
        ExportAudioEffects = 1
    };
    public static class ExporterExternals
    {
        /// <summary>
        /// The context arrives through the out parameter, which leaves the UInt32 return value free
        /// for the native result.
        /// </summary>
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 CreateAafWriterContext(out IntPtr context);
        /// <summary>
        /// An IntPtr is not tracked by the garbage collector, so the native context is only
        /// released when this is called.
        /// </summary>
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeAafWriterContext(IntPtr context);
        /// <summary>
        /// Strings cross as null-terminated UTF-16 (LPWStr). The byte[] UMIDs go as pointers to
        /// their first element with no length passed, and bool is marshalled as a 4-byte Win32 BOOL
        /// by default. editrate_num over editrate_denom gives the rate as a fraction, for example
        /// 30000 and 1001 for 29.97.
        /// </summary>
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AddClip(
                [MarshalAs(UnmanagedType.LPWStr)]string clipName,
                [MarshalAs(UnmanagedType.LPWStr)]string clipPath,
                Int64 duration,
                Int64 startTc,
                bool isDropFrame,
                byte[] materialUMID,
                byte[] sourceUMID,
                UInt32 editrate_num,
                UInt32 editrate_denom,
                IntPtr context);
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AddSubClip(
                [MarshalAs(UnmanagedType.LPWStr)]string subClipName,
                [MarshalAs(UnmanagedType.LPWStr)]string path,
                Int64 duration,
                Int64 startTc,
                IntPtr context);
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AddClipTrack(Int32 clipId, bool isTrackVideo, UInt32 editrate_num, UInt32 editrate_denum, Int64 duration, IntPtr context);
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 SetVideoTrackInfo(Int32 clipId, UInt32 trackId, UInt32 width, UInt32 height, IntPtr context);
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 SetAudioTrackInfo(Int32 clipId, UInt32 trackId, UInt32 numChannels, UInt32 bitDepth, UInt32 sampleRate, Int64 samples, IntPtr context);

        /// <summary>
        /// TCnum and TCdenum give the timecode rate as a fraction, like the clip edit rates,
        /// whereas AddTrackToComposition below takes a plain double.
        /// </summary>
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 InitComposition(
                UInt32 TCnum,
                UInt32 TCdenum,
                Int64 duration,
                bool dropFrame,
                Int64 startTc,
                [MarshalAs(UnmanagedType.LPWStr)]string name,
                IntPtr context);

        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 AddTrackToComposition(double editRate, bool isVideo, IntPtr context);

        /// <param name="isSubClip"> True if the clip is a subClip and clips indexes are needed </param>
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AppendClipToTrack(
                Int32 trackId,
                Int64 inPoint,
                Int64 duration,
                bool isSubClip,
                Int32 sourceClipIndex,
                Int32 sourceTrackIndex,
                IntPtr context);
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AppendFiller(Int32 trackId, Int64 duration, IntPtr context);
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AppendTransition(Int32 trackId, Int64 cutPoint, Int64 duration, IntPtr context);
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 WriteAafFile(
                [MarshalAs(UnmanagedType.LPWStr)]string outputFile,
                IntPtr context);

        /// <summary>
        /// position is an unsigned 32-bit value, so unlike the Int64 durations it cannot be
        /// negative and tops out at 4,294,967,295.
        /// </summary>
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AddMarker(
                UInt32 position,
                [MarshalAs(UnmanagedType.LPWStr)]string name,
                IntPtr context);

        // Timewarp effects
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AppendSpeedEffect(
                Int32 trackId,
                bool isVideo,
                Int64 duration,
                double[] effectParams,
                Int32 paramsCount,
                double[] points,
                Int32 pointsCount,
                IntPtr context);

        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AppendVideoCompositeEffect(
                Int32 trackId,
                Int64 duration,
                double[] effectParams,
                Int32 paramsCount,
                double[] points,
                Int32 pointsCount,
                IntPtr context);

        // Audio Effects
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AppendVolumeEffect(
                Int32 trackId,
                Int64 duration,
                double[] effectParams,
                Int32 paramsCount,
                double[] points,
                Int32 pointsCount,
                IntPtr context);

        /// <summary>
        /// Only a pointer crosses the boundary for each double[], so paramsCount and pointsCount
        /// are what tell the native side how many elements to read. The same holds for the other
        /// effect calls.
        /// </summary>
        [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AppendPanEffect(
                Int32 trackId,
                Int64 duration,
                double[] effectParams,
                Int32 paramsCount,
                double[] points,
                Int32 pointsCount,
                IntPtr context);
    }
}
