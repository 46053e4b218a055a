using System;
using ScriptPortal.Vegas;

namespace VegasScripts
{
    public class AEExporter : IExporter
    {
        public AEExporter(string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
        }

        public void AddBin(string parentBin, MediaBin bin) { }
        public void AddMediaItem(string parentBin, Media mediaItem) { }
        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents) { }
        public void AddSequenceMarker(Marker marker) { }
        public void AddSequenceRegion(Region region) { }
        public void Export() { throw new NotImplementedException(); }
    }
}
