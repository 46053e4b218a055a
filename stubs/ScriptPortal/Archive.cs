// Plain stand-in of the host's archive library: the archive command, the registry of archive
// types and the steps that clone the project, copy its media and save it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ScriptPortal.Vegas;

namespace ScriptPortal.MediaSoftware.Archive
{
    [Flags]
    public enum ArchiveProjectFlags
    {
        None = 0,
        UseTightPathing = 1
    }

    public static class LocalizedStrings
    {
        public static string Label_Progress_Saving { get { return "Saving {0}"; } }
    }

    /// <summary>What the user chose: the project, the file to write and whether to copy media.</summary>
    public class ArchiveChoices
    {
        public Project Project { get; set; }
        public string ProjectFile { get; set; }
        public bool IncludeMedia { get; set; }
    }

    public class ArchiveLogger
    {
        public ArchiveLogger(LogFile logFile) { LogFile = logFile; }
        public LogFile LogFile { get; }
        public void AddLogEntry(string entry) { LogFile.AddLogEntry(entry); }
    }

    public interface IProgressDisplay
    {
        void SetProgress(string text, int percent);
    }

    /// <summary>Shows progress on the console, as the host's status bar would.</summary>
    public class ConsoleProgressDisplay : IProgressDisplay
    {
        public void SetProgress(string text, int percent)
        {
            Console.WriteLine("[{0,3}%] {1}", percent, text);
        }
    }

    /// <summary>An output format the archive command can write.</summary>
    public interface IArchiveType
    {
        string Title { get; }
        string Ext { get; }
        void Archive(ArchiveChoices choices, ArchiveLogger logger, IProgressDisplay progressDisplay);
    }

    public class ArchiveTypeRegistry
    {
        private readonly Dictionary<string, IArchiveType> types = new Dictionary<string, IArchiveType>();

        public static ArchiveTypeRegistry Instance { get; } = new ArchiveTypeRegistry();

        public IArchiveType this[string name]
        {
            get { IArchiveType type; return types.TryGetValue(name, out type) ? type : null; }
            set { types[name] = value; }
        }
    }

    /// <summary>
    /// Asks where to save and whether to copy the media, runs the type, then closes the log beside
    /// the output and shows it.
    /// </summary>
    public class ArchiveCommand : CustomCommand
    {
        private readonly ScriptPortal.Vegas.Vegas vegas;
        private readonly IArchiveType type;

        public ArchiveCommand(ScriptPortal.Vegas.Vegas vegas, string name, IArchiveType type) : base(CommandCategory.Tools, name)
        {
            this.vegas = vegas;
            this.type = type;
            Invoked += (sender, args) => Run();
        }

        private void Run()
        {
            string file;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = type.Title;
                dialog.Filter = type.Title + "|*" + type.Ext;
                dialog.DefaultExt = type.Ext;
                dialog.AddExtension = true;
                if (dialog.ShowDialog(vegas.MainWindow) != DialogResult.OK) return;
                file = Path.GetFullPath(dialog.FileName);
            }
            bool includeMedia = MessageBox.Show(vegas.MainWindow, "Copy the media files beside " + Path.GetFileName(file) + "?",
                type.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            ArchiveChoices choices = new ArchiveChoices { Project = vegas.Project, ProjectFile = file, IncludeMedia = includeMedia };
            ArchiveLogger logger = new ArchiveLogger(new LogFile(vegas, file + ".log"));
            try
            {
                type.Archive(choices, logger, new ConsoleProgressDisplay());
            }
            finally
            {
                logger.LogFile.Close();
                logger.LogFile.ShowLogAsDialog("Archive Log");
            }
        }
    }

    /// <summary>One project to save: a clone of the open project and where it goes.</summary>
    public class SaveProject
    {
        public Project project;
        public string oldPath;
        public string newPath;
        public bool saved;
        public UndoBlock undo;
    }

    public interface IFileNamer
    {
        string GetNewPath(string oldPath, string projectFile);
    }

    /// <summary>
    /// Names a copy beside the project file: with a separator, after the project ("show-a.mp4"),
    /// without one, as the original file.
    /// </summary>
    public class DefaultFileNamer : IFileNamer
    {
        private readonly string separator;

        public DefaultFileNamer(string separator) { this.separator = separator; }

        public string GetNewPath(string oldPath, string projectFile)
        {
            string name = Path.GetFileName(oldPath);
            if (separator != null)
            {
                name = Path.GetFileNameWithoutExtension(projectFile) + separator + name;
            }
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectFile)), name);
        }
    }

    public static class DefaultFileNamers
    {
        public static IFileNamer Media { get; } = new DefaultFileNamer(null);
    }

    /// <summary>The projects to save and each copied file's new path (old path to new path).</summary>
    public class ArchiveNamer
    {
        public List<SaveProject> Projects { get; } = new List<SaveProject>();
        public Dictionary<string, string> Paths { get; } = new Dictionary<string, string>();
        public List<string> Copied { get; } = new List<string>();

        public void MarkCustomCopyFileDone(string oldPath) { Paths.Remove(oldPath); }

        /// <summary>Projects in the order they must be saved (one project here: no nesting).</summary>
        public SaveProject[] SortProjectGraph() { return Projects.ToArray(); }
    }

    public abstract class Step
    {
        protected string m_text;
        public event Action DoWork;
        public string Text { get { return m_text; } }

        internal void Run() { DoWork?.Invoke(); }
    }

    public class SinglethreadStep : Step { }

    public class Stage
    {
        public string Title { get; set; }
        public Step Step { get; set; }
        public int ApproximatePercent { get; set; }
    }

    /// <summary>
    /// Runs its stages in order: each stage's step, then the steps it queued. A step that throws
    /// has its message logged and the rest are skipped. Completed is raised at the end.
    /// </summary>
    public class Steps
    {
        private static readonly Queue<Step> queued = new Queue<Step>();
        private readonly List<Stage> stages = new List<Stage>();
        private readonly IProgressDisplay progress;

        public Steps(ScriptPortal.Vegas.Vegas vegas, IProgressDisplay progressDisplay, ArchiveChoices choices, ArchiveLogger logger)
        {
            progress = progressDisplay;
            Choices = choices;
            Logger = logger;
            Namer = new ArchiveNamer();
            queued.Clear();
        }

        public static ArchiveNamer Namer { get; private set; }
        public static ArchiveLogger Logger { get; private set; }
        public static ArchiveChoices Choices { get; private set; }
        public event Action Completed;

        public static void Queue(Step step) { queued.Enqueue(step); }

        public void AddStage(Stage stage) { stages.Add(stage); }

        public void Begin()
        {
            int percent = 0;
            try
            {
                foreach (Stage stage in stages)
                {
                    progress?.SetProgress(stage.Title, percent);
                    stage.Step.Run();
                    while (queued.Count > 0)
                    {
                        Step step = queued.Dequeue();
                        progress?.SetProgress(step.Text ?? stage.Title, percent);
                        step.Run();
                    }
                    percent = Math.Min(100, percent + stage.ApproximatePercent);
                }
                progress?.SetProgress("Done", 100);
            }
            catch (Exception e)
            {
                queued.Clear();
                Logger.AddLogEntry(e.Message);
            }
            Completed?.Invoke();
        }
    }

    /// <summary>Records the project to save and, when media is copied, each file's new path.</summary>
    public class AnalyzeProject : SinglethreadStep
    {
        private readonly Project project;
        private readonly string projectFile;

        public AnalyzeProject(Project project, string projectFile)
        {
            this.project = project;
            this.projectFile = projectFile;
            m_text = "Analyzing " + Path.GetFileName(projectFile);
            DoWork += Analyze;
        }

        public IFileNamer MediaFileNamer { get; set; } = DefaultFileNamers.Media;

        private void Analyze()
        {
            Project clone = project.CloneProject(null);
            Steps.Namer.Projects.Add(new SaveProject { project = clone, oldPath = project.FilePath, newPath = projectFile, undo = new UndoBlock(clone, "Archive") });
            if (!Steps.Choices.IncludeMedia) return;
            foreach (Media media in clone.MediaPool)
            {
                if (!media.IsOffline() && media.Generator == null && !Steps.Namer.Paths.ContainsKey(media.FilePath))
                {
                    Steps.Namer.Paths[media.FilePath] = MediaFileNamer.GetNewPath(media.FilePath, projectFile);
                }
            }
        }
    }

    /// <summary>Gives copies that would land on the same file, or on the output, names of their own.</summary>
    public class ValidateNames : SinglethreadStep
    {
        public ValidateNames(ArchiveChoices choices)
        {
            DoWork += () =>
            {
                HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFullPath(choices.ProjectFile) };
                foreach (string oldPath in Steps.Namer.Paths.Keys.ToList())
                {
                    string newPath = Steps.Namer.Paths[oldPath];
                    for (int n = 2; !taken.Add(Path.GetFullPath(newPath)); n++)
                    {
                        string path = Steps.Namer.Paths[oldPath];
                        newPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (" + n + ")" + Path.GetExtension(path));
                    }
                    Steps.Namer.Paths[oldPath] = newPath;
                }
            };
        }
    }

    public class CopyAllMedia : SinglethreadStep
    {
        public CopyAllMedia()
        {
            DoWork += () =>
            {
                foreach (KeyValuePair<string, string> copy in Steps.Namer.Paths)
                {
                    if (Path.GetFullPath(copy.Key) != Path.GetFullPath(copy.Value))
                    {
                        File.Copy(copy.Key, copy.Value, true);
                    }
                    Steps.Namer.Copied.Add(copy.Key);
                }
            };
        }
    }

    /// <summary>The host rewrites sidecar metadata of copied files here; plain media has none.</summary>
    public class FixMetadataFiles : SinglethreadStep { }

    /// <summary>Points the project's media at the copies.</summary>
    public class ApplyReplacements : SinglethreadStep
    {
        public ApplyReplacements(SaveProject project, string newPath)
        {
            DoWork += () =>
            {
                foreach (Media media in project.project.MediaPool)
                {
                    string copy;
                    if (Steps.Namer.Paths.TryGetValue(media.FilePath, out copy))
                    {
                        media.FilePath = copy;
                    }
                }
                project.project.FilePath = newPath;
            };
        }
    }

    public class LogResults : SinglethreadStep
    {
        public LogResults(ArchiveChoices choices)
        {
            DoWork += () =>
            {
                foreach (string oldPath in Steps.Namer.Copied)
                {
                    Steps.Logger.AddLogEntry("Copied " + oldPath);
                    Steps.Logger.AddLogEntry("\tto " + Steps.Namer.Paths[oldPath]);
                }
                int saved = Steps.Namer.Projects.Count(p => p.saved);
                Steps.Logger.AddLogEntry(string.Format("{0} project(s) saved, {1} media file(s) copied.", saved, Steps.Namer.Copied.Count));
            };
        }
    }
}
