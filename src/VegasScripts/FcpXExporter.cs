/*
 * Builds an FCPXML 1.2 document for a Vegas project in memory and writes it to a file. The
 * constructor creates the fcpxml root and project element. FcpXResources then adds the project
 * format and project reference, and FcpXSequence adds the main sequence format; this order matters
 * because asset start times later read the project frame duration back from the resources element.
 * Each AddSequenceItem call logs the event and track settings the export drops, adds the event's
 * media resources once, and has the sequence write the clip, fetching the media's format id
 * through a delegate. Nested projects are read and written recursively as media elements that hold
 * their own sequence.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml;
using System.IO;
using System.Collections;

using ScriptPortal.Vegas;
using Resources = ProjectInterchange.Resources;

namespace VegasScripts
{
    /// <summary>
    /// Implements IExporter by driving FcpXResources and FcpXSequence over one shared XmlDocument.
    /// Only sequence items produce output; bins, markers, regions and media items are dropped, and
    /// some of them are logged.
    /// </summary>
    public class FcpXExporter : IExporter
    {
        /// <summary>
        /// Builds the document skeleton immediately, so the resources and main sequence format
        /// exist before any AddSequenceItem call.
        /// </summary>
        public FcpXExporter(string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            myProject = project;
            this.outputFile = outputFile;

            doc = new XmlDocument();
            XmlProcessingInstruction xmlProcessingInstruction = doc.CreateProcessingInstruction("xml", "version=\"1.0\"");
            doc.AppendChild(xmlProcessingInstruction);

            XmlElement eltFcpXml = doc.CreateElement("fcpxml");
            eltFcpXml.SetAttribute("version", "1.2");
            doc.AppendChild(eltFcpXml);

            string strProjectTitle = myProject.Summary.Title;
            // An empty title still needs a name, because the same string goes into both the
            // project element and the projectRef resource.
            if (strProjectTitle.Length == 0)
                strProjectTitle = "Untitled Project 1";

            XmlElement eltProject = XmlHelper.AddChild(eltFcpXml, "project");
            eltProject.SetAttribute("name", strProjectTitle);

            this.log = log;
            resources = new FcpXResources(eltProject, this.log, vegas, myProject, 
                                            createUndoBlock, disposeUndoBlock, outputFile);
            // Must run before any asset is exported, because ExportAsset converts start timecodes
            // using the frame duration of the project format element written here.
            resources.ExportProjectFormat();
            resources.ExportProjectRef(strProjectTitle);

            sequence = new FcpXSequence(eltProject, this.log, myProject);
            sequence.ExportMainSequenceFormat();
        }

        /// <summary>
        /// Bins have no counterpart in the output, so nothing is recorded for them.
        /// </summary>
        void IExporter.AddBin(string parentBin, MediaBin bin)
        { }

        /// <summary>
        /// Media items add nothing here; their resources are written later, when an event
        /// references them. Only subclips are reported.
        /// </summary>
        void IExporter.AddMediaItem(string parentBin, Media mediaItem)
        {
            if (mediaItem.IsSubclip())
            {
                log.Invoke(String.Format(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.IgnoreLogMediaSubclip,
                    mediaItem.FilePath)
                    );
                return;
            }
        }

        /// <summary>
        /// Reports, through the log callback, the event and track settings that the FCPXML output
        /// does not carry. The event is still exported.
        /// </summary>
        private void LogIgnored(TrackEvent trackEvent)
        {
            // Track-level settings are reported only while handling the track's event at index 0,
            // so each track is logged once rather than once per event.
            bool isFirstEventOnTrack = trackEvent == trackEvent.Track.Events[0];

            // A fade-in gain other than 1 is reported as an opacity loss for video events and as a
            // volume loss for audio events.
            if (trackEvent.FadeIn.Gain != 1)
            {
                string strLog = (trackEvent.IsVideo() ?
                    Resources.FcpXExport.FcpXExportRes.IgnoreLogEventOpacity : Resources.FcpXExport.FcpXExportRes.IgnoreLogEventVolume);
                log.Invoke(String.Format(strLog,
                    trackEvent.Start, trackEvent.Track.DisplayIndex)
                    );
            }

            if (trackEvent.IsAudio() && ((AudioEvent)trackEvent).Normalize)
            {
                log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogEventNormalize,
                trackEvent.Start, trackEvent.Track.DisplayIndex)
                );
            }

            if (trackEvent.Mute)
            {
                log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogEventMute,
                    trackEvent.Start, trackEvent.Track.DisplayIndex)
                    );
            }

            if (trackEvent.Group != null && trackEvent.Group.Count > 0)
            {
                log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogEventGroup,
                    trackEvent.Start, trackEvent.Track.DisplayIndex)
                    );
            }

            if (trackEvent.Takes.Count > 1)
            {
                log.Invoke(String.Format(Resources.Fcp7Export.Fcp7ExportRes.IgnoreLogEventTakes,
                    trackEvent.Start, trackEvent.Track.DisplayIndex)
                    );
            }

            // This call passes a third format argument, the target name, in addition to the start
            // and track index.
            if (VegasCommon.IsEventLooped(trackEvent))
            {
                log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.WarningLogEventLooped,
                    trackEvent.Start, trackEvent.Track.DisplayIndex, "FCP X")
                    );
            }

            // Track-level checks. The casts to VideoTrack and AudioTrack are guarded by the
            // event's own media type.
            if (isFirstEventOnTrack)
            {
                if (trackEvent.IsVideo() && ((VideoTrack)trackEvent.Track).CompositeLevel != 1)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackCompositeLevel,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.Track.Envelopes.FindByType(EnvelopeType.Opacity) != null)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackOpacityEnvelope,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.IsAudio() && ((AudioTrack)trackEvent.Track).Volume != 1)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackVolume,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.Track.Envelopes.FindByType(EnvelopeType.Volume) != null)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackVolumeEnvelope,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.IsAudio() && ((AudioTrack)trackEvent.Track).PanX != 0)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackPan,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.Track.Envelopes.FindByType(EnvelopeType.Pan) != null)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackPanEnvelope,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.Track.Mute)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackMute,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.Track.Envelopes.FindByType(EnvelopeType.TrackMute) != null)
                {
                    log.Invoke(String.Format(Resources.Fcp7Export.Fcp7ExportRes.IgnoreLogTrackMuteEnvelope,
                        trackEvent.Track.DisplayIndex)
                        );
                }

                if (trackEvent.Track.Solo)
                {
                    log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogTrackSolo,
                        trackEvent.Track.DisplayIndex)
                        );
                }
            } // isFirstEventOnTrack
        }

        // trackEvents must be same list used to access trackEventIndex
        public void AddSequenceItem(int trackEventIndex, TrackEvents trackEvents)
        {
            // Logging happens first, against the caller's list, before any resources or clips are
            // written.
            LogIgnored(trackEvents[trackEventIndex]);

            // The track index is captured so the same track's event list can be fetched from the
            // project after the resources export.
            int trackIndex = trackEvents[trackEventIndex].Track.Index;
            resources.ExportTrackEvent(trackEventIndex, trackEvents, sequence);
            // The sequence receives the track's events as read back from myProject, so
            // trackEventIndex must refer to the same event in that list as in the caller's list.
            trackEvents = myProject.Tracks[trackIndex].Events;
            // The delegate lets the sequence look up the format id that the resources step just
            // stored for the media. Media without video has no stored id and yields null.
            sequence.ExportTrackEvent(trackEventIndex, trackEvents, new VegasScripts.FcpXResources.MediaFormatIdDelegate(resources.GetMediaFormatId));
        }

        /// <summary>
        /// Markers are not exported. Each one is only logged with its label and position.
        /// </summary>
        void IExporter.AddSequenceMarker(Marker marker)
        {
            log.Invoke(
                String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogMarker,
                    marker.Label, marker.Position)
                );
        }

        /// <summary>
        /// Regions are dropped in the same way as markers.
        /// </summary>
        void IExporter.AddSequenceRegion(Region region)
        {
            log.Invoke(
                String.Format(Resources.FcpXExport.FcpXExportRes.IgnoreLogRegion,
                    region.Label, region.Position)
                );
        }

        void IExporter.Export()
        {
            // The document is written as UTF-8, indented with one tab per nesting level.
            XmlTextWriter writer = new XmlTextWriter(outputFile, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.Indentation = 1;
            writer.IndentChar = '\t';
            doc.WriteTo(writer);
            writer.Close();
        }

        private readonly LogCallback log;

        private readonly XmlDocument doc;
        private readonly FcpXResources resources;
        private readonly FcpXSequence sequence;
        private readonly string outputFile;

        private readonly Project myProject;
    }

    /// <summary>
    /// Maintains the resources element: formats, the project reference, assets, nested-project
    /// media and effects. It assigns the r-prefixed ids and remembers which format id belongs to
    /// each media.
    /// </summary>
    public class FcpXResources
    {
        public FcpXResources(XmlElement eltProject, LogCallback log, Vegas vegas, Project project, 
            Action createUndoBlock, Action disposeUndoBlock, string outputFile)
        {
            this.eltResources = XmlHelper.AddChild(eltProject, "resources");
            this.log = log;
            this.myVegas = vegas;
            this.myProject = project;
            this.createUndoBlock = createUndoBlock;
            this.disposeUndoBlock = disposeUndoBlock;
            this.outputDir = (Path.GetDirectoryName(outputFile) + "\\");
        }

        /// <summary>
        /// Every read of this property consumes an id. The first read returns "r3" and leaves
        /// idInternal at 4, so callers must read it once per element and store the result.
        /// </summary>
        private string currResourceId { get { return resourceIDPrefix + (idInternal++).ToString() ; } }

        /// <summary>
        /// Only the upper-first and lower-first orders map to a value. Any other order leaves the
        /// fieldOrder attribute off the element.
        /// </summary>
        private void ExportFieldOrder(XmlElement elt, VideoFieldOrder order)
        {
            string strOrderValue = null;
            switch (order)
            {
                case VideoFieldOrder.UpperFieldFirst: strOrderValue = "upper first"; break;
                case VideoFieldOrder.LowerFieldFirst: strOrderValue = "lower first"; break;
            }
            if (strOrderValue == null)
                return;
            elt.SetAttribute("fieldOrder", strOrderValue);
        }

        /// <summary>
        /// Appends a format element to resources. An unsupported frame rate or field order throws
        /// after the element is already appended with its id and name.
        /// </summary>
        private void ExportFormat(string id, double frameRate, VideoFieldOrder fieldOrder, string width, string height, string formatString)
        {
            XmlElement eltFormat = XmlHelper.AddChild(eltResources, "format");
            eltFormat.SetAttribute("id", id);
            if (formatString != null)
                eltFormat.SetAttribute("name", formatString);

            string strFrameDuration = FcpXCommon.GetFrameDuration(frameRate, fieldOrder);
            if (strFrameDuration == null)
                throw new Exception(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.ErrorInvalidFrameRate);
            eltFormat.SetAttribute("frameDuration", strFrameDuration);

            ExportFieldOrder(eltFormat, fieldOrder);

            eltFormat.SetAttribute("width", width);
            eltFormat.SetAttribute("height", height);
        }

        public void ExportProjectFormat()
        {
            string strFormat = FcpXCommon.GetFormatString(myProject.Video.Width, myProject.Video.Height,
                myProject.Video.FrameRate, myProject.Video.FieldOrder, myProject.Video.PixelAspectRatio);
            // An unknown combination of size, rate, field order and aspect ratio is only warned
            // about. The undefined format string is still written as the name.
            if (strFormat == FcpXCommon.UndefinedFormat)
                log.Invoke(Resources.FcpXExport.FcpXExportRes.WarningLogUndefinedFormat);
            ExportFormat(projectFormatId, myProject.Video.FrameRate, myProject.Video.FieldOrder,
                myProject.Video.Width.ToString(), myProject.Video.Height.ToString(), strFormat);
        }

        public void ExportProjectRef(string projectName)
        {
            XmlElement eltProjectRef = XmlHelper.AddChild(eltResources, "projectRef");
            eltProjectRef.SetAttribute("id", projectRefId);
            eltProjectRef.SetAttribute("name", projectName);
        }

        /// <summary>
        /// Deduplicates media by looking for an existing element. Nested projects match on the
        /// media name, which is the file name without its extension; other media match on the
        /// asset's export path.
        /// </summary>
        bool IsMediaExported(Media media)
        {
            bool retVal = false;

            // https://developer.mozilla.org/PL/docs/Web/XPath/Functions/string#Examples
            // "The double quotation mark is used to alternate the escape character here in this example. 
            // Instead, you could use the closing chevron like in the query /analects//*[contains(.,']')]
            // alternatively, you could use the &apos; character to escape the apostrophe."
            string pathToElement;
            if (VegasCommon.IsNestedProject(media))
                pathToElement = "./media[@name = \"" + 
                    Path.GetFileNameWithoutExtension(media.FilePath) + "\"]";
            else
                pathToElement = "./asset[@src = \"" + 
                    FcpXCommon.GetExportPath(media.FilePath) + "\"]";
            if (eltResources.SelectSingleNode(pathToElement) != null)
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// Appends an asset with a fresh id that points at the project reference. Its start
        /// attribute is the media's start timecode, expressed in the project's frame duration.
        /// </summary>
        private void ExportAsset(Media media)
        {
            XmlElement eltAsset = XmlHelper.AddChild(eltResources, "asset");
            eltAsset.SetAttribute("id", currResourceId);
            eltAsset.SetAttribute("name", Path.GetFileNameWithoutExtension(media.FilePath));
            eltAsset.SetAttribute("projectRef", projectRefId);
            eltAsset.SetAttribute("src", FcpXCommon.GetExportPath(media.FilePath));
            eltAsset.SetAttribute("start",
                FcpXSequence.GetDuration(VegasCommon.GetStartTimecode(media),
                    FcpXSequence.GetProjectFrameDurationFromResources(eltResources))
                    );
            // For a subclip, the space check uses the parent file's path, because that is the file
            // on disk.
            string path = (media.IsSubclip() ? ((Subclip)media).ParentMedia.FilePath : media.FilePath);
            if (Path.GetFileName(path).Contains(" "))
            {
                log.Invoke(String.Format(Resources.FcpXExport.FcpXExportRes.WarningLogMediaNameContainsSpaces,
                    path));
            }
            if (media.HasVideo())
                eltAsset.SetAttribute("hasVideo", "1");
            if (media.HasAudio())
                eltAsset.SetAttribute("hasAudio", "1");
        }

        /// <summary>
        /// Writes every usable event of a nested project into that project's sequence element.
        /// Events without an active take, or with generated media, are logged and skipped. Each
        /// remaining event first gets its resources, which may recurse into further nested
        /// projects, and then its clip.
        /// </summary>
        private void ExportSequence(XmlElement eltSequence, FcpXSequence sequence, Project project)
        {
            for (int iTrack = 0; iTrack < project.Tracks.Count; iTrack++)
            {
                Track track = project.Tracks[iTrack];
                for (int iEvent = 0; iEvent < track.Events.Count; iEvent++)
                {
                    Take take = track.Events[iEvent].ActiveTake;
                    if (take == null)
                    {
                        log.Invoke(String.Format(Resources.Export.ExportRes.IgnoreLogEventNoTake,
                            track.Events[iEvent].Start, track.DisplayIndex)
                            );
                        continue;
                    }

                    if (VegasCommon.IsMediaGenerated(take.Media))
                    {
                        log.Invoke(String.Format(Resources.Export.ExportRes.IgnoreLogEventGenerated,
                            track.Events[iEvent].Start, track.DisplayIndex)
                            );
                        continue;
                    }
                    
                    ExportTrackEvent(iEvent, track.Events, sequence);
                    sequence.ExportTrackEventInternal(eltSequence, iEvent, track.Events, 
                        new VegasScripts.FcpXResources.MediaFormatIdDelegate(this.GetMediaFormatId));
                }
            }
        }

        /// <summary>
        /// Opens the nested project and disposes of it when the using block ends, so all of its
        /// tracks must be exported inside the block. The media element gets a fresh id.
        /// </summary>
        private void ExportNestedMedia(string nestedProjectPath, FcpXSequence sequence)
        {
            using (Project nestedProject = myVegas.ReadProject(nestedProjectPath))
            {
                XmlElement eltMedia = XmlHelper.AddChild(eltResources, "media");
                eltMedia.SetAttribute("id", currResourceId);
                eltMedia.SetAttribute("name", Path.GetFileNameWithoutExtension(nestedProjectPath));
                eltMedia.SetAttribute("projectRef", projectRefId);

                // The spine is created empty here. ExportSequence then fills it from the nested
                // project's tracks.
                XmlElement eltSequence = XmlHelper.AddChild(eltMedia, "sequence");
                sequence.ExportFormat(eltSequence, nestedProject);
                XmlHelper.AddChild(eltSequence, "spine");

                ExportSequence(eltSequence, sequence, nestedProject);
            }
        }

        /// <summary>
        /// For a new video media, the first id read goes to its format and the next goes to its
        /// asset or media element. For example, the first video file yields format r3 and asset r4.
        /// Media without video gets no format and no entry in exportedMediaIds.
        /// </summary>
        private void ExportMediaResources(Media media, FcpXSequence sequence)
        {
            // The check happens before the format is added, so media already present does not get
            // a second format element.
            if (IsMediaExported(media))
                return;

            if (media.HasVideo())
            {
                exportedMediaIds[media] = currResourceId;
                VideoStream videoStream = media.GetVideoStreamByIndex(0);
                ExportFormat((string)exportedMediaIds[media], videoStream.FrameRate, videoStream.FieldOrder, 
                    videoStream.Width.ToString(), videoStream.Height.ToString(), null);
            }

            // Nested projects return early, so they get a media element with a sequence instead of
            // an asset.
            if (VegasCommon.IsNestedProject(media))
            {
                ExportNestedMedia(media.FilePath, sequence);
                return;
            }
             
            ExportAsset(media);
        }
 
        public delegate string MediaFormatIdDelegate(Media media);
        /// <summary>
        /// The Hashtable indexer returns null for media that was never stored, meaning media
        /// without video or not yet exported.
        /// </summary>
        public string GetMediaFormatId(Media media)
        {
            return (string) exportedMediaIds[media];
        }

        /// <summary>
        /// Effects are matched by name, so each effect appears once in resources however many
        /// events use it.
        /// </summary>
        private bool IsEffectAlreadyExported(string effectName)
        {
            bool retVal = false;
            if (eltResources.SelectSingleNode("./effect[ @name = \"" + effectName + "\"]") != null)
                retVal = true;
            return retVal;
        }

        /// <summary>
        /// Chooses "Cross Dissolve" when the preceding event has a transition and this event's
        /// fade-in has no transition object. An effect element is added only the first time that
        /// name is needed.
        /// </summary>
        private void ExportTrackEventTransition(int trackEventIndex, TrackEvents trackEvents)
        {
            string strEffectName = ""; // Blanking assigned so I can change if I want to pass in other options.
            if (VegasCommon.TrackEventHasTransition(trackEventIndex - 1, trackEvents)
                && trackEvents[trackEventIndex].FadeIn.Transition == null)
            {
                strEffectName = "Cross Dissolve";
            }

            if (strEffectName == "" || IsEffectAlreadyExported(strEffectName))
                return;

            XmlElement eltEffect = XmlHelper.AddChild(eltResources, "effect");
            eltEffect.SetAttribute("id", currResourceId);
            eltEffect.SetAttribute("name", strEffectName);
            eltEffect.SetAttribute("uid", FcpXCommon.GetEffectUid(strEffectName));
        }

        // trackEvents must be same list used to access trackEventIndex
        public void ExportTrackEvent(int trackEventIndex, TrackEvents trackEvents, FcpXSequence sequence)
        {
            // A subclip is replaced by its parent media, so resources describe the whole source
            // file and subclips of one file share one asset.
            Media currentMedia = trackEvents[trackEventIndex].ActiveTake.Media;
            if (currentMedia.IsSubclip())
                currentMedia = ((Subclip)currentMedia).ParentMedia;
            ExportMediaResources(currentMedia, sequence);

            ExportTrackEventTransition(trackEventIndex, trackEvents);
        }

        private readonly XmlElement eltResources;
        private readonly LogCallback log;
        private readonly Action createUndoBlock;
        private readonly Action disposeUndoBlock;

        private readonly Vegas myVegas;
        private readonly Project myProject;
        private readonly string outputDir;

        /// <summary>
        /// These fixed ids are claimed by the project format and the project reference; dynamic ids
        /// start after them.
        /// </summary>
        public const string projectFormatId = "r1";
        public const string projectRefId = "r2";

        private const string resourceIDPrefix = "r";

        /// <summary>
        /// Evaluates to 3, derived from "r2", so generated ids never collide with the two fixed
        /// ones.
        /// </summary>
        private uint idInternal = UInt32.Parse(FcpXResources.projectRefId.Substring(1)) + 1;

        /// <summary>
        /// Maps each exported Media object to the id string of its format element. Only media with
        /// video is added.
        /// </summary>
        private Hashtable exportedMediaIds = new Hashtable();
    }
}
