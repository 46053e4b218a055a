/*
 * Exports the open editing project to interchange formats (Final Cut Pro 7 XML, Premiere/After
 * Effects project, Final Cut Pro X XML) through per-format exporter objects built from an
 * ArchiveType registry. A command handler shows a save dialog, optionally archives media, clones
 * the project and drives ExportAll, which feeds the exporter the media pool, the tracks' events,
 * markers and regions before calling Export. A second path, ExecuteSteps, runs the same export as
 * the "Export projects" stage of a multi-stage archive job alongside media copying. While an
 * export runs, the exporter, the log file and the list of already exported media IDs are shared
 * instance fields, so only one export should run on an instance at a time. Along the way, project,
 * media, track and event properties that the export does not carry over are written to the log.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using ScriptPortal.Vegas;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ScriptPortal.MediaSoftware;
using ScriptPortal.MediaSoftware.Archive;
using ProjectInterchange.Resources.Export;
using ProjectInterchange.Resources.Import;

namespace VegasScripts
{
    public class ProjectInterchangeExporter : ICustomCommandModule
    {
        /// <summary>
        /// Host application handle, set once by InitializeModule; every command, dialog and clone
        /// goes through it, so GetCustomCommands relies on InitializeModule having run first.
        /// </summary>
        private Vegas myVegas;
        /// <summary>
        /// Exporter for the export in progress; it is replaced on each export and read by ExportAll
        /// and the ExportXxx helpers, so they must run after it is assigned.
        /// </summary>
        private IExporter exporter;
        /// <summary>
        /// Log for the export in progress; it is null outside an export, so the LogIgnored helpers
        /// may only be called while an export runs.
        /// </summary>
        private LogFile logger;
        /// <summary>
        /// Media IDs already handed to the exporter; ExportMediaItem uses it so an item reached
        /// through both the bin walk and the flat pool pass is added only once. Each export starts
        /// with a fresh list.
        /// </summary>
        private List<UInt32> exportedMediaIDs = new List<UInt32>();
        /// <summary>
        /// Settings key choosing which command set GetCustomCommands returns; a missing key is
        /// written back as false.
        /// </summary>
        private static readonly string prefName_useOldCmds = "UseVegas12Commands";
        private XmlSettings m_settings;
        /// <summary>
        /// An exception whose message equals this text is logged as a cancellation rather than as
        /// an error with a stack trace.
        /// </summary>
        public const string ExportCancelledExceptionMsg = "cancelled";

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        /// <summary>
        /// Signature of the callback that writes one project to an output file; ExecuteSteps
        /// supplies it and the step classes below call it.
        /// </summary>
        internal delegate void ExportProjectDelegate(string outputFile, Project project);

        /// <summary>
        /// Archive step that saves a single project through the export callback and then releases
        /// the project and any undo block it holds.
        /// </summary>
        internal class ExportProjectStep : SinglethreadStep
        {
            private ExportProjectDelegate m_exportDelegate;
            readonly SaveProject m_project;

            public ExportProjectStep(SaveProject sp, string newPath, ExportProjectDelegate exportDelegate)
            {
                m_exportDelegate = exportDelegate;
                m_project = sp;
                // The path given here is used only for the progress label; DoWork reads the target
                // path again from the SaveProject.
                m_text = string.Format(LocalizedStrings.Label_Progress_Saving,
                    Path.GetFileName(newPath));

                DoWork += ExportProjectStep_DoWork;
            }

            private void ExportProjectStep_DoWork()
            {
                try
                {
                    // The project is flagged as saved before anything else runs, so it stays
                    // flagged even when the save below throws.
                    m_project.saved = true;
                    string oldPath = m_project.oldPath;
                    string newPath = m_project.newPath;

                    // Without a new path, the target is looked up in the shared namer by the old
                    // path; when both are null there is nothing to look up, so the step throws.
                    if (newPath == null)
                    {
                        if (oldPath == null)
                        {
                            throw new ApplicationException("Failed to save project, unexpectedly");
                        }

                        // The namer is shared between steps, so each lookup and update happens
                        // under its lock.
                        lock (Steps.Namer)
                        {
                            newPath = Steps.Namer.Paths[oldPath];

                            // Remove item from dictionary to ensure not saved multiple times
                            Steps.Namer.MarkCustomCopyFileDone(oldPath);
                        }
                    }

                    // The inner finally releases the undo block whether or not the export callback
                    // throws; the outer finally does the same for the project.
                    try
                    {
                        Project proj = m_project.project;
                        // Save the project.
                        m_exportDelegate(newPath, proj);
                    }
                    finally
                    {
                        if (m_project.undo != null)
                        {
                            // Clean up loose undo.
                            m_project.undo.Dispose();
                            m_project.undo = null;
                        }
                    }

                    // These entries are reached only when the export returns without throwing.
                    Steps.Logger.AddLogEntry("Saved project " + oldPath);
                    Steps.Logger.AddLogEntry("\tto " + newPath);
                }
                finally
                {
                    // The project is disposed and cleared even after a failure, so a SaveProject
                    // cannot be exported twice through this step.
                    if (m_project.project != null)
                    {
                        // Clean up the loose project thread resource.
                        m_project.project.Dispose();
                        m_project.project = null;
                    }
                }
            }
        }

        /// <summary>
        /// Archive step that expands into per-project work: it queues a replacement step and an
        /// export step for each project that the namer returns.
        /// </summary>
        internal class ExportAllProjects : SinglethreadStep
        {
            private ExportProjectDelegate m_exportDelegate;

            public ExportAllProjects(
                    ArchiveChoices choices,
                    ExportProjectDelegate exportDelegate)
            {
                m_exportDelegate = exportDelegate;
                m_text = string.Format(
                    LocalizedStrings.Label_Progress_Saving,
                    Path.GetFileName(choices.ProjectFile));

                DoWork += ExportAllProjects_DoWork;
            }

            /// <summary>
            /// Reads the project list once under the namer lock and queues the work; nothing is
            /// exported until the queued steps run.
            /// </summary>
            private void ExportAllProjects_DoWork()
            {
                SaveProject[] projectsInDependencyOrder;
                lock (Steps.Namer)
                {
                    // Projects are queued in the order SortProjectGraph returns them, and each
                    // project's ApplyReplacements step comes right before its export step.
                    projectsInDependencyOrder = Steps.Namer.SortProjectGraph();
                }

                foreach (SaveProject sp in projectsInDependencyOrder)
                {
                    string newPath = sp.newPath;
                    // This lookup only sets the progress label's path; it does not mark the entry
                    // done the way ExportProjectStep does.
                    if (newPath == null)
                    {
                        lock (Steps.Namer)
                        {
                            newPath = Steps.Namer.Paths[sp.oldPath];
                        }
                    }

                    // apply replacements from the Analyze Projects step
                    Steps.Queue(new ApplyReplacements(sp, newPath));
                    // and export
                    Steps.Queue(new ExportProjectStep(sp, newPath, m_exportDelegate));
                }
            }
        }

        /// <summary>
        /// Builds both command sets and returns one of them, chosen by the UseVegas12Commands
        /// setting. The three older commands resolve their registry entry only when invoked, while
        /// the archive commands capture the entries when they are built, so the registry must be
        /// filled before the archiveCommands array.
        /// </summary>
        public ICollection GetCustomCommands()
        {
            CustomCommand cmdCommandExportFCP7 = new CustomCommand(CommandCategory.Tools, "Final Cut Pro 7 Export");
            cmdCommandExportFCP7.Invoked +=
                delegate
                {
                    HandleInvokedInternal(ArchiveTypeRegistry.Instance["fcp7"]);
                };

            CustomCommand cmdCommandExportADBE = new CustomCommand(CommandCategory.Tools, "After Effects Export");
            cmdCommandExportADBE.Invoked +=
                delegate
                {
                    HandleInvokedInternal(ArchiveTypeRegistry.Instance["premiere"]);
                };
            CustomCommand cmdCommandExportFCPX = new CustomCommand(CommandCategory.Tools, "Final Cut Pro X Export");
            cmdCommandExportFCPX.Invoked +=
                delegate
                {
                    HandleInvokedInternal(ArchiveTypeRegistry.Instance["fcpx"]);
                };

            // The registry entries are filled here, before archiveCommands reads them. The older
            // commands' handlers look the type up only when invoked.
            ArchiveTypeRegistry.Instance["premiere"] = new ArchiveType(this)
            {
                Ext = ".prproj",
                Title = "Premiere/After Effects (*.prproj)",
                DialogLabel = "Adobe Premiere",
                Undo = "ExportAfterEffects",
                GetExporter = (outFile, vegas, project, log, createUndoBlock, disposeUndoBlock) =>
                {
                    return new AEExporter(outFile, vegas, project, log, createUndoBlock, disposeUndoBlock);
                }
            };

            ArchiveTypeRegistry.Instance["fcp7"] = new ArchiveType(this)
            {
                Ext = ".xml",
                Title = "Final Cut Pro 7/DaVinci Resolve (*.xml)",
                DialogLabel = "Final Cut Pro 7 XML",
                Undo = "ExportFCP7",
                GetExporter = (outFile, vegas, project, log, createUndoBlock, disposeUndoBlock) =>
                {
                    return new Fcp7Exporter(outFile, vegas, project, log, createUndoBlock, disposeUndoBlock);
                }
            };
            ArchiveTypeRegistry.Instance["fcpx"] = new ArchiveType(this)
            {
                Ext = ".fcpxml",
                Title = "Final Cut Pro X (*.fcpxml)",
                DialogLabel = "Final Cut Pro X XML",
                Undo = "ExportFcpX",
                Flags = ArchiveProjectFlags.UseTightPathing,
                GetExporter = (outFile, vegas, project, log, createUndoBlock, disposeUndoBlock) =>
                {
                    return new FcpXExporter(outFile, vegas, project, log, createUndoBlock, disposeUndoBlock);
                }
            };

            CustomCommand[]
                oldCommands = new CustomCommand[]
                {
                    cmdCommandExportFCP7,
                    cmdCommandExportADBE,
                    cmdCommandExportFCPX
                };
            // The older commands are kept off the toolbar, menus and keybindings, so they can be
            // reached only when the setting makes them the returned set.
            foreach (CustomCommand command in oldCommands)
            {
                command.CanAddToToolbar = false;
                command.CanAddToMenu = false;
                command.CanAddToKeybindings = false;
            }

            CustomCommand[]
                archiveCommands = new CustomCommand[]
                {
                    new ArchiveCommand(
                        myVegas,
                            "Final Cut Pro 7 Export",
                            ArchiveTypeRegistry.Instance["fcp7"]),

                    new ArchiveCommand(
                        myVegas,
                            "After Effects Export",
                            ArchiveTypeRegistry.Instance["premiere"]),
                    new ArchiveCommand(
                        myVegas,
                            "Final Cut Pro X Export",
                            ArchiveTypeRegistry.Instance["fcpx"])
                };

            // False is the default: if the key is missing it is saved as false, and if reading or
            // saving the settings throws, the exception is swallowed and the archive commands are
            // returned.
            bool useOldCmds = false;
            try
            {
                XmlSettings settings = GetGlobalSettings();
                if (!settings.GetBool(prefName_useOldCmds, ref useOldCmds))
                {
                    settings.SetBool(prefName_useOldCmds, useOldCmds);
                    settings.Save();
                }
            }
            catch (Exception)
            {
            }

            if (!useOldCmds)
            {
                return archiveCommands;
            }
            return oldCommands;
        }

        /// <summary>
        /// Creates the settings object on first call and caches it in m_settings. The folder comes
        /// from the host's data path; if that call throws, the system local application data folder
        /// found first is kept. A load failure is swallowed, and the unloaded object is still
        /// cached and returned.
        /// </summary>
        XmlSettings GetGlobalSettings()
        {
            if (m_settings == null)
            {
                string localAppDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                try
                {
                    localAppDataPath = myVegas.GetApplicationDataPath(System.Environment.SpecialFolder.LocalApplicationData);
                }
                catch (Exception)
                {
                }

                string settingsPath = Path.Combine(localAppDataPath, "ProjectInterchange.settings");

                m_settings = new XmlSettings(settingsPath);
                try
                {
                    m_settings.Load();
                }
                catch (Exception)
                {
                }
            }
            return m_settings;
        }

        /// <summary>
        /// Calls the exporter in a fixed order (media pool, then sequence, then markers and
        /// regions) and calls Export last, so every item is added before the output is written. The
        /// exporter field must already hold this project's exporter.
        /// </summary>
        private void ExportAll(Project project, String outputFile)
        {
            ExportMediaPool(project, project.MediaPool);
            ExportSequence(project);
            ExportMarkers(project.Markers);
            ExportRegions(project.Regions);
            exporter.Export();
        }

        /// <summary>
        /// Logs project-level settings that the export does not carry over; motion blur is logged
        /// every time, while the other entries are logged only when their setting differs from the
        /// default or is present.
        /// </summary>
        private void ProjectLogIgnored(Project project)
        {
            // Project properties that we ignore.
            if (project.Video.OutputRotation != VideoOutputRotation.None)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectOutputRotation);
            }

            if (project.Video.DeinterlaceMethod != VideoDeinterlaceMethod.None)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectDeinterlaceMethod);
            }

            logger.AddLogEntry(ExportRes.IgnoreLogProjectMotionBlur);

            if (project.Video.Stereo3DMode != Stereo3DOutputMode.Off)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectStereoscopic3d);
            }

            if (project.VideoBus.Effects.Count > 0)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectVideoOutputFx);
            }

            if (project.VideoBus.Envelopes.FindByType(EnvelopeType.VideoOutputMotionBlur) != null)
            {
                logger.AddLogEntry(ExportRes.IgnoreLogProjectMotionBlurEnvelope);
            }
        }

        /// <summary>
        /// The rotation check reads the first video stream only, and only for media that is online
        /// and whose stream is online.
        /// </summary>
        private void MediaLogIgnored(Media media)
        {
            // Media properties that we ignore.
            if (media.Effects.Count > 0)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogMediaEffects, media.FilePath));
            }

            if (!media.IsOffline())
            {
                VideoStream videoStream = media.GetVideoStreamByIndex(0);
                if (videoStream != null
                    && !videoStream.IsOffline
                    && videoStream.Rotation != VideoOutputRotation.None)
                {
                    logger.AddLogEntry(string.Format(ExportRes.IgnoreLogMediaRotation, media.FilePath));
                }
            }
        }

        /// <summary>
        /// Logs track settings that the export does not carry over, keyed by the track's display
        /// index; composite mode is logged for every video track, whatever its value.
        /// </summary>
        private void TrackLogIgnored(Track track)
        {
            // Track properties that we ignore.
            if (track.IsVideo())
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackCompositeMode, track.DisplayIndex));
            }

            if (track.IsVideo() && ((VideoTrack)track).TrackMotion.HasMotionData)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackMotion, track.DisplayIndex));
            }

            if (track.IsVideo() && ((VideoTrack)track).TrackMotion.HasShadowData)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackShadow, track.DisplayIndex));
            }

            if (track.IsVideo() && ((VideoTrack)track).TrackMotion.HasGlowData)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackGlow, track.DisplayIndex));
            }

            if (track.IsAudio())
            {
                // The audio bus pan type is read inside a background active state for the track's
                // own project, which is not necessarily the one shown in the host.
                using (track.Project.CreateBackgroundProjectActiveState())
                {
                    if (((AudioBusTrack)track.BusTrack).PanType != PanType.Linear)
                    {
                        logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackPanType, track.DisplayIndex));
                    }
                }
            }

            if (track.Envelopes.FindByType(EnvelopeType.FadeToColor) != null)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackFadeToColorEnvelope, track.DisplayIndex));
            }

            if (track.IsAudio() && ((AudioTrack)track).InvertPhase)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackInvertPhase, track.DisplayIndex));
            }

            if (track.IsVideo() && ((VideoTrack)track).IsCompositingChild)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackCompositeChild, track.DisplayIndex));
            }

            if (track.IsVideo() && ((VideoTrack)track).IsCompositingParent)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackCompositeParent, track.DisplayIndex));
            }

            if (track.Effects.Count > 0)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogTrackEffects, track.DisplayIndex));
            }
        }

        /// <summary>
        /// Logs event settings that the export does not carry over, keyed by event start and track
        /// display index; the effects check casts to the video or audio event type so it can read
        /// their effect lists.
        /// </summary>
        private void EventLogIgnored(TrackEvent trackEvent)
        {
            // Event properties that we ignore.
            if ((trackEvent.IsVideo() && ((VideoEvent)trackEvent).Effects.Count > 0)
                || (trackEvent.IsAudio() && ((AudioEvent)trackEvent).Effects.Count > 0))
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventEffects, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }

            if (trackEvent.IsAudio() && ((AudioEvent)trackEvent).InvertPhase)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventInvertPhase, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }

            if (trackEvent.SyncEvent != null)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventSyncLink, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }

            if (trackEvent.Locked)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventLock, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }

            if (trackEvent.Loop)
            {
                logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventLoop, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }
        }

        /// <summary>
        /// Walks the bin tree from the root by the names in a slash-separated path and returns the
        /// bin at the end; a null or empty path returns the root bin.
        /// </summary>
        private Object RestoreBinPointer(Project project, string binPath)
        {
            String[] binNameList;
            Object binIndexParent;

            binIndexParent = project.MediaPool.RootMediaBin;
            if (binPath == null || binPath == String.Empty)
            {
                return binIndexParent;
            }

            binNameList = binPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // The first segment is skipped because it names the root bin itself. For "Root/A/B/",
            // RemoveEmptyEntries yields Root, A and B; Root is skipped, A is found under the root
            // and B under A.
            for (int j = 0; j < binNameList.Length; ++j)
            {
                if (j == 0)
                {
                    continue;
                }
                string currBinName = binNameList[j];
                // Single throws if no child bin has that name or if more than one does, so sibling
                // bins with the same name end the export with an exception.
                binIndexParent = ((MediaBin)(binIndexParent)).Single(node => node.GetType().Name == "MediaBin" && ((MediaBin)node).Name == currBinName);
            }

            return binIndexParent;
        }

        /// <summary>
        /// Depth-first walk of the bin tree. A bin is reported to the exporter under its parent's
        /// path, then its children are visited with the bin's name and a slash added to the path;
        /// media items are logged and exported under the path of the bin that holds them.
        /// </summary>
        private void ExportMediaPoolInternal(Project project, string binPath, Object item)
        {
            if (item.GetType().Name == "MediaBin")
            {
                string currBinName;

                currBinName = ((MediaBin)(item)).Name;
                exporter.AddBin(binPath, (MediaBin)(item));
                // Paths always end with a slash: the root gives "Root/", and a child bin named
                // Clips under it gives "Root/Clips/".
                binPath += currBinName + "/";

                item = RestoreBinPointer(project, binPath);
                // The bin is resolved again from its path before the loop and after each child, so
                // every index is applied to a freshly looked-up bin rather than the object held
                // before the recursive call; this matches the enumerator resync in
                // ExportMediaPool.
                for (int j = 0; j < ((MediaBin)(item)).Count; item = RestoreBinPointer(project, binPath), ++j)
                {
                    ExportMediaPoolInternal(project, binPath, ((MediaBin)(item))[j]);
                }

                return;
            }

            // Generated media is skipped here too; the flat pool pass logs it.
            if (VegasCommon.IsMediaGenerated((Media)item))
            {
                return;
            }

            MediaLogIgnored((Media)item);
            ExportMediaItem(binPath, (Media)item);
        }

        /// <summary>
        /// Adds a media item once per export; later calls with the same MediaID return without
        /// effect, so the first path recorded for an item is the one the exporter gets.
        /// </summary>
        private void ExportMediaItem(string binPath, Media mediaItem)
        {
            if (exportedMediaIDs.Contains(mediaItem.MediaID))
            {
                return;
            }
            exportedMediaIDs.Add(mediaItem.MediaID);
            exporter.AddMediaItem(binPath, mediaItem);
        }

        /// <summary>
        /// Exports the media in two passes. The bin walk comes first so items that sit in bins get
        /// their bin path; the flat pass then adds the remaining items with an empty path and logs
        /// generated media, which both passes skip.
        /// </summary>
        private void ExportMediaPool(Project project, MediaPool pool)
        {
            UInt32 mediaID;
            IEnumerator iterator;
            Media item;

            ExportMediaPoolInternal(project, "", pool.RootMediaBin);
            for (iterator = pool.GetEnumerator(); iterator.MoveNext(); )
            {
                item = (Media)iterator.Current;

                if (VegasCommon.IsMediaGenerated(item))
                {
                    logger.AddLogEntry(string.Format(ExportRes.IgnoreLogMediaGenerated, item.FilePath));
                    continue;
                }

                MediaLogIgnored(item);

                mediaID = item.MediaID;
                ExportMediaItem("", item);

                //---------------------------
                // Dis-ambiguation hack/fix.
                //---------------------------
                // Porcelain Vegas API is not consistent with Item enumeration
                // Once we exit a Bin we need to reinitailize the pool enumerator.
                // instead we will spin through the items until we find the one we
                // just exported.
                iterator = pool.GetEnumerator();
                do
                {
                    if (!iterator.MoveNext())
                    {
                        throw new Exception("Unexpected error!");
                    }
                    item = (Media)iterator.Current;
                }
                while (item.MediaID != mediaID);
            }
        }

        /// <summary>
        /// Walks the tracks from the last index to the first and each track's events in order.
        /// Events with no active take, no media or generated media are logged and skipped, and the
        /// rest are passed to the exporter by index together with the track's event list.
        /// </summary>
        private void ExportSequence(Project project)
        {
            Take take;

            for (int j = project.Tracks.Count - 1; j >= 0; --j)
            {
                Track track = project.Tracks[j];

                TrackLogIgnored(track);

                for (int k = 0; k < track.Events.Count; ++k)
                {
                    take = track.Events[k].ActiveTake;

                    if (take == null)
                    {
                        logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventNoTake, track.Events[k].Start, track.DisplayIndex));
                        continue;
                    }

                    if (take.Media == null)
                    {
                        logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventMediaMissing, track.Events[k].Start, track.DisplayIndex));
                        continue;
                    }

                    if (VegasCommon.IsMediaGenerated(take.Media))
                    {
                        logger.AddLogEntry(string.Format(ExportRes.IgnoreLogEventGenerated, track.Events[k].Start, track.DisplayIndex));
                        continue;
                    }

                    EventLogIgnored(track.Events[k]);
                    // The track is fetched again from the project by index before its event list
                    // is passed on, rather than reusing the reference taken at the top of the
                    // loop.
                    track = project.Tracks[j];
                    exporter.AddSequenceItem(k, track.Events);
                }
            }
        }

        private void ExportMarkers(MarkerList markers)
        {
            foreach (Marker marker in markers)
            {
                exporter.AddSequenceMarker(marker);
            }
        }

        private void ExportRegions(RegionList regions)
        {
            foreach (Region region in regions)
            {
                exporter.AddSequenceRegion(region);
            }
        }

        /// <summary>
        /// Returns the chosen full path, or null when the dialog is not confirmed. A default name
        /// has its extension replaced: "D:\work\edit.veg" with ".xml" becomes "D:\work\edit.xml",
        /// and its folder is used as the start folder only if it exists.
        /// </summary>
        private string ShowSaveFileDialog(string filter, string title, string defaultFilename, string extension)
        {
            if (!String.IsNullOrEmpty(defaultFilename))
            {
                string defaultFilenameWithoutExtension = Path.GetFileNameWithoutExtension(defaultFilename);
                defaultFilename = Path.Combine(Path.GetDirectoryName(defaultFilename), defaultFilenameWithoutExtension + extension);
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // With a null filter the dialog falls back to the all-files filter from the import
            // resources.
            saveFileDialog.Filter = filter ?? ImportRes.OpenDlgAllFilesFilter;
            if (title != null)
            {
                saveFileDialog.Title = title;
            }
            saveFileDialog.CheckPathExists = true;
            saveFileDialog.AddExtension = true;

            if (defaultFilename != null)
            {
                string initialDirectory = Path.GetDirectoryName(defaultFilename);
                if (Directory.Exists(initialDirectory))
                    saveFileDialog.InitialDirectory = initialDirectory;

                saveFileDialog.DefaultExt = Path.GetExtension(defaultFilename);
                saveFileDialog.FileName = Path.GetFileName(defaultFilename);
            }

            if (DialogResult.OK == saveFileDialog.ShowDialog())
            {
                return Path.GetFullPath(saveFileDialog.FileName);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps one named undo block for a project so the exporter can be given two parameterless
        /// callbacks. Only the most recently created block is kept, and DisposeUndoBlock disposes
        /// that block when there is one.
        /// </summary>
        private class UndoBlockFactory
        {
            UndoBlock undoExport;
            string undoBlockName;
            Project myProject;

            public UndoBlockFactory(Project project, string undoBlockName)
            {
                this.myProject = project;
                this.undoBlockName = undoBlockName;
            }

            public void CreateUndoBlock()
            {
                undoExport = new UndoBlock(myProject, undoBlockName);
            }

            public void DisposeUndoBlock()
            {
                if (undoExport != null)
                {
                    undoExport.Dispose();
                }
            }
        }

        /// <summary>
        /// Unpacks a registry entry into dialog label, extension, undo name, exporter factory and
        /// flags for the interactive export path; the entry is expected to be an ArchiveType.
        /// </summary>
        private void HandleInvokedInternal(IArchiveType archiveType)
        {
            ArchiveType type = archiveType as ArchiveType;
            HandleInvokedInternal(type.DialogLabel, type.Ext, type.Undo, type.GetExporter, type.Flags);
        }

        /// <summary>
        /// Interactive entry point: it asks for a file, creates a log next to it, runs the export,
        /// then closes the log and shows it in a dialog. The finally block runs even when the
        /// dialog was cancelled, when the inner overload does nothing.
        /// </summary>
        private void HandleInvokedInternal(string saveDialogName, string saveDialogExt, string undoBlockName, ExporterDelegate getExporter, ArchiveProjectFlags flags)
        {
            string fileName = ShowSaveFileDialog(
                string.Format(ExportRes.SaveDlgFilterTemplate, saveDialogName, saveDialogExt),
                string.Format(ExportRes.SaveDlgTitleTemplate, saveDialogName),
                myVegas.Project.FilePath,
                saveDialogExt);

            // The UI is refreshed after the dialog closes and before the export work begins.
            myVegas.UpdateUI();

            LogFile logger = new LogFile(myVegas, VegasCommon.GetLogOutputFile(fileName));
            try
            {
                HandleInvokedInternal(fileName, logger, undoBlockName, getExporter, flags);
            }
            finally
            {
                this.logger = null;
                logger.Close();
                logger.ShowLogAsDialog("Export Log");
            }
        }
        /// <summary>
        /// Exports a clone of the current project, so the exporter's changes and undo blocks touch
        /// the copy rather than the open project. Any exception is caught, logged as either a
        /// cancellation or an error with its stack trace, and not rethrown. A null output file
        /// skips the export entirely, and both paths end with the logger field cleared.
        /// </summary>
        internal void HandleInvokedInternal(string outputFile, LogFile logger, string undoBlockName, ExporterDelegate getExporter, ArchiveProjectFlags flags, bool? exportMedia = null)
        {
            this.logger = logger;
            if (outputFile != null)
            {
                using (Project project = myVegas.Project.CloneProject(null))
                {
                    using (project.CreateBackgroundProjectActiveState())
                    {
                        this.exportedMediaIDs = new List<UInt32>();
                        UndoBlockFactory undoBlock = new UndoBlockFactory(project, undoBlockName);
                        try
                        {
                            // Media archiving runs before the undo block is created and before
                            // anything is logged about the project, and a failure there skips the
                            // exporter entirely.
                            ExportMediaIfNeeded(project, outputFile, flags, exportMedia);
                            undoBlock.CreateUndoBlock();
                            ProjectLogIgnored(project);
                            // The exporter receives the log's AddLogEntry and the factory's create
                            // and dispose methods, so it can open and close undo blocks on the
                            // cloned project itself.
                            exporter = getExporter(
                                outputFile
                                , myVegas
                                , project
                                , this.logger.AddLogEntry
                                , undoBlock.CreateUndoBlock
                                , undoBlock.DisposeUndoBlock);
                            ExportAll(project, outputFile);
                        }
                        catch (Exception e)
                        {
                            if (e.Message != ExportCancelledExceptionMsg)
                            {
                                this.logger.AddLogEntry("Exception Message: " + e.Message);
                                this.logger.AddLogEntry("Stack Trace:" + e.StackTrace);
                            }
                            else
                            {
                                this.logger.AddLogEntry("Export cancelled.");
                            }
                        }
                        // The undo block is disposed after the catch, so it is released on
                        // success, on cancellation and on error.
                        undoBlock.DisposeUndoBlock();
                    }
                }
            }

            this.logger = null;
        }

        /// <summary>
        /// Builds and starts the staged archive job. The job analyzes the project, validates names,
        /// copies media, fixes metadata, exports the projects through the same exporter factory and
        /// then logs results. It returns after Begin, and the export lambda runs later, when the
        /// "Export projects" stage reaches it.
        /// </summary>
        internal void ExecuteSteps(
            ArchiveType type,
            ArchiveChoices choices,
            ArchiveLogger logger,
            IProgressDisplay progressDisplay,
            string undoBlockName,
            ExporterDelegate getExporter)
        {
            this.logger = logger.LogFile;

            IFileNamer mediaNamer = DefaultFileNamers.Media;
            bool copyAssociatedFiles = (type.Flags & ArchiveProjectFlags.UseTightPathing) != 0;
            if (copyAssociatedFiles)
            {
                mediaNamer = new DefaultFileNamer("-");
            }

            exportedMediaIDs = new List<UInt32>();

            Steps mySteps = new Steps(myVegas, progressDisplay, choices, logger);

            mySteps.Completed += () =>
            {
                logger = null;
            };

            // The stage percentages add up to 100 in both modes: with media 8+1+75+5+10+1, without
            // media 72+1+5+1+20+1.
            mySteps.AddStage(new Stage()
            {
                Title = "Analyze projects",
                Step = new AnalyzeProject(choices.Project, choices.ProjectFile)
                {
                    MediaFileNamer = mediaNamer
                },
                ApproximatePercent = choices.IncludeMedia ? 8 : 72
            });

            mySteps.AddStage(new Stage()
            {
                Title = "Validate file names",
                Step = new ValidateNames(choices),
                ApproximatePercent = 1
            });

            mySteps.AddStage(new Stage()
            {
                Title = "Copy media",
                Step = new CopyAllMedia(),
                ApproximatePercent = choices.IncludeMedia ? 75 : 5
            });

            mySteps.AddStage(new Stage()
            {
                Title = "Fix metadata",
                Step = new FixMetadataFiles(),
                ApproximatePercent = choices.IncludeMedia ? 5 : 1
            });
            mySteps.AddStage(new Stage()
            {
                Title = "Export projects",
                Step = new ExportAllProjects(
                           choices,
                           (outputFile, project) =>
                           {
                               // Unlike the interactive path, this callback creates no undo block
                               // itself and works on the project from the SaveProject it is
                               // handed; ExportProjectStep disposes that project afterwards.
                               UndoBlockFactory undoBlock = new UndoBlockFactory(project, undoBlockName);
                               ProjectLogIgnored(project);
                               exporter = getExporter(
                                   outputFile
                                   , myVegas
                                   , project
                                   , logger.AddLogEntry
                                   , undoBlock.CreateUndoBlock
                                   , undoBlock.DisposeUndoBlock);
                               ExportAll(project, outputFile);
                           }),
                ApproximatePercent = choices.IncludeMedia ? 10 : 20
            });

            mySteps.AddStage(new Stage()
            {
                Title = "Log results",
                Step = new LogResults(choices),
                ApproximatePercent = 1
            });

            mySteps.Begin();
        }

        /// <summary>
        /// Optionally archives the project's media next to the output file before the export. It
        /// returns without archiving when the pool is empty, when exportMedia is false, or, when
        /// exportMedia is null, when the user answers No in the prompt.
        /// </summary>
        private void ExportMediaIfNeeded(Project project, string outputFile, ArchiveProjectFlags flags, bool? exportMedia = null)
        {
            if (project.MediaPool.Count == 0)
            {
                return;
            }

            if (exportMedia.HasValue)
            {
                if (!exportMedia.Value)
                {
                    return;
                }
            }
            else if (System.Windows.Forms.MessageBox.Show(myVegas.MainWindow, ExportRes.ExportMediaDlgText, ExportRes.ExportMediaDlgTitle,
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                return;
            }

            string extension = ".veg";
            string basename = System.IO.Path.GetFileNameWithoutExtension(outputFile);
            string folder = System.IO.Path.GetDirectoryName(outputFile);
            // The archive takes the output's folder and base name with a .veg extension:
            // "C:\out\edit.xml" gives "C:\out\edit.veg".
            string archiveFilePath = folder + @"\" + basename + extension;

            // A false result is turned into an exception; the caller logs it, and the exporter is
            // never created.
            if (!project.ArchiveProject(archiveFilePath, flags))
            {
                throw new Exception(ExportRes.ErrorFailedToExportMedia);
            }
        }
    }
}
