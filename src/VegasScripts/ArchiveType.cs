using ScriptPortal.MediaSoftware.Archive;

namespace VegasScripts
{
    /// <summary>
    /// An export format registered with the host's archive library: the archive command runs it
    /// through the exporter module's steps with this type's undo name and exporter.
    /// </summary>
    public class ArchiveType : IArchiveType
    {
        private readonly ProjectInterchangeExporter module;

        public ArchiveType(ProjectInterchangeExporter module)
        {
            this.module = module;
        }

        public string Ext { get; set; }
        public string Title { get; set; }
        public string DialogLabel { get; set; }
        public string Undo { get; set; }
        internal ExporterDelegate GetExporter { get; set; }
        public ArchiveProjectFlags Flags { get; set; }

        public void Archive(ArchiveChoices choices, ArchiveLogger logger, IProgressDisplay progressDisplay)
        {
            module.ExecuteSteps(this, choices, logger, progressDisplay, Undo, GetExporter);
        }
    }
}
