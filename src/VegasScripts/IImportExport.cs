using ScriptPortal.Vegas;
using System;

namespace VegasScripts
{

	public enum PanCropExport { ExportNotSet, Scale, Crop, Rotate, Mixed };

    public enum ConvertAudioLevels
	{
		/// <summary>
		/// Choices for audio levels the target cannot hold: clip them at the maximum or scale the
		/// whole range down.
		/// </summary>
		CutOffHigher,
		ScaleDown
	}

	/// <summary>
	/// Main export interface that does the actual conversion / writing
	/// </summary>
	public interface IExporter
	{
        /// <summary>
        /// Add an existing (i.e., editable) bin to the root hierarchy.
        /// </summary>
        /// <param name="parentBin">Which bin should we add to?</param>
        /// <param name="bin">What do we need to add?</param>
		void AddBin(string parentBin, MediaBin bin);
        /// <summary>
        /// Add a non-existing (i.e., read-only) media item to the root hierarchy, in the given bin.
        /// </summary>
        /// <param name="parentBin">Where is the underlying file listed in Vegas directly?</param>
        /// <param name="mediaItem">What do we need to add?</param>
		void AddMediaItem(string parentBin, Media mediaItem);

        /// <summary>
        /// Adds a bunch of concurrent media into the sequence at a given index.
        /// </summary>
        /// <param name="trackEventIndex">Where in the sequence do I need to put these guys? Indices must be increasing</param>
        /// <param name="trackEvents">What do I need to put in?</param>
        void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents);

        /// <summary>
        /// Adds a marker to the sequence at the requested place.
        /// </summary>
        /// <param name="marker">What do we need to add?</param>
        void AddSequenceMarker(Marker marker);

        /// <summary>
        /// Adds a region to the sequence at the requested place.
        /// </summary>
        /// <param name="region">What do we need to add?</param>
        void AddSequenceRegion(Region region);

        /// <summary>
        /// Writes the export. Can throw an exception if required parameters are not set.
        /// </summary>
        void Export();
    }


    /// <summary>
    /// Implementations must leave the undo block open when they return; the caller disposes
    /// whichever block is current, so a block an importer disposes without recreating is disposed
    /// twice.
    /// </summary>
    public interface IImporter
	{
		/// <summary>
		/// fileName is a full path from the open dialog. The two actions open and close the
		/// caller's undo block, and log receives each message as plain text.
		/// </summary>
		void Import(string fileName, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock);
	}
	
	/// Used in Exporters
	public delegate Keyframe EnvelopePointRemap(TrackEvent trackEvent, Keyframe old);

	/// Used in Importers
	public delegate PlugInNode GetPluginCallback(string pluginName);

	public delegate void LogCallback(string log);
	/// <summary>
	/// Mirrors the Import signature with an output path, so an exporter can be built with the same
	/// project, log and undo actions an importer receives.
	/// </summary>
	internal delegate IExporter ExporterDelegate(string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock);

}
