namespace AafWriterWrapper
{
    // Possible extensions to the AAF export module
    public enum AAFExportFlags
    {
        // Regular AAF export
        ExportDefault = 0,
        // normal AAF export + audio effects for AAF tracks
        ExportAudioEffects
    };

}
