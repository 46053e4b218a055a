// Plain stand-in of the host's scripting API: the project, its properties and the application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ScriptPortal.Vegas
{
    public enum VideoFieldOrder { ProgressiveScan, UpperFieldFirst, LowerFieldFirst }
    public enum VideoOutputRotation { None, QuarterClockwise, Half, QuarterCounterclockwise }
    public enum VideoDeinterlaceMethod { None, BlendFields, InterpolateFields }
    public enum Stereo3DOutputMode { Off, SideBySideHalf, TopBottomHalf }
    public enum AudioBusMode { Stereo, Surround }
    public enum RulerFormat { Samples, TimecodeWithFramesDF, SmpteDrop, SmpteNonDrop }
    public enum MediaType { Unknown, Video, Audio }

    public class ProjectVideoProperties
    {
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;
        public double FrameRate { get; set; } = 29.97002997002997;
        public VideoFieldOrder FieldOrder { get; set; } = VideoFieldOrder.ProgressiveScan;
        public double PixelAspectRatio { get; set; } = 1.0;
        public VideoOutputRotation OutputRotation { get; set; }
        public VideoDeinterlaceMethod DeinterlaceMethod { get; set; }
        public Stereo3DOutputMode Stereo3DMode { get; set; }

        internal void CopyTo(ProjectVideoProperties other)
        {
            other.Width = Width; other.Height = Height; other.FrameRate = FrameRate; other.FieldOrder = FieldOrder;
            other.PixelAspectRatio = PixelAspectRatio; other.OutputRotation = OutputRotation;
            other.DeinterlaceMethod = DeinterlaceMethod; other.Stereo3DMode = Stereo3DMode;
        }
    }

    public class ProjectAudioProperties
    {
        public uint SampleRate { get; set; } = 48000;
        public uint BitDepth { get; set; } = 16;
        public AudioBusMode MasterBusMode { get; set; }
    }

    public class Ruler
    {
        public RulerFormat Format { get; set; } = RulerFormat.SmpteNonDrop;
        public Timecode StartTime { get; set; } = new Timecode();
    }

    public class ProjectSummary
    {
        public string Title { get; set; } = "";
    }

    public class VideoBusTrack
    {
        public Effects Effects { get; } = new Effects();
        public Envelopes Envelopes { get; } = new Envelopes();
    }

    public class Project : IDisposable
    {
        public Project()
        {
            Tracks = new Tracks(this);
            MediaPool = new MediaPool(this);
        }

        public Tracks Tracks { get; }
        public MediaPool MediaPool { get; }
        public MarkerList Markers { get; } = new MarkerList();
        public RegionList Regions { get; } = new RegionList();
        public ProjectVideoProperties Video { get; } = new ProjectVideoProperties();
        public ProjectAudioProperties Audio { get; } = new ProjectAudioProperties();
        public Ruler Ruler { get; } = new Ruler();
        public ProjectSummary Summary { get; } = new ProjectSummary();
        public VideoBusTrack VideoBus { get; } = new VideoBusTrack();
        public string FilePath { get; set; }

        /// <summary>The end of the last event.</summary>
        public Timecode Length
        {
            get
            {
                long end = Tracks.SelectMany(t => t.Events).Select(e => e.End.Nanos).DefaultIfEmpty(0).Max();
                return new Timecode(this, end);
            }
        }

        /// <summary>A copy of the timeline over the same media files.</summary>
        public Project CloneProject(string path)
        {
            Project clone = new Project { FilePath = path ?? FilePath };
            Video.CopyTo(clone.Video);
            clone.Audio.SampleRate = Audio.SampleRate;
            clone.Audio.BitDepth = Audio.BitDepth;
            clone.Audio.MasterBusMode = Audio.MasterBusMode;
            clone.Ruler.Format = Ruler.Format;
            clone.Ruler.StartTime = Ruler.StartTime.Copy(clone);
            clone.Summary.Title = Summary.Title;
            Dictionary<Media, Media> media = MediaPool.CloneInto(clone.MediaPool);
            Dictionary<TrackEventGroup, TrackEventGroup> groups = new Dictionary<TrackEventGroup, TrackEventGroup>();
            foreach (Track track in Tracks)
            {
                clone.Tracks.Add(track.CloneInto(clone, media, groups));
            }
            foreach (Marker marker in Markers)
            {
                clone.Markers.Add(new Marker(marker.Position.Copy(clone), marker.Label));
            }
            foreach (Region region in Regions)
            {
                clone.Regions.Add(new Region(region.Position.Copy(clone), region.Length.Copy(clone), region.Label));
            }
            return clone;
        }

        /// <summary>Copies the media beside the given path and points the project at the copies.</summary>
        public bool ArchiveProject(string path, ScriptPortal.MediaSoftware.Archive.ArchiveProjectFlags flags)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            foreach (Media media in MediaPool.ToList())
            {
                if (media.IsOffline() || media.Generator != null)
                {
                    continue;
                }
                string copy = Path.Combine(folder, Path.GetFileName(media.FilePath));
                if (Path.GetFullPath(copy) != Path.GetFullPath(media.FilePath))
                {
                    File.Copy(media.FilePath, copy, true);
                }
                media.FilePath = copy;
            }
            FilePath = path;
            return true;
        }

        public IDisposable CreateBackgroundProjectActiveState()
        {
            return new UndoBlock(this, null);
        }

        public void Dispose() { }
    }

    public class UndoBlock : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored and nothing is recorded in this stub, unlike the host's
        /// UndoBlock, which gathers the project changes made until Dispose into one undo step
        /// labelled with the given name.
        /// </summary>
        public UndoBlock(Project project, string name) { }
        public void Dispose() { }
    }

    public enum CommandCategory { Tools, EditTools, View, Edit, File }

    public interface ICustomCommandModule
    {
        void InitializeModule(Vegas vegas);
        ICollection GetCustomCommands();
    }

    public class CustomCommand
    {
        public CustomCommand(CommandCategory category, string name)
        {
            Category = category;
            Name = name;
            DisplayName = name;
        }

        public CommandCategory Category { get; }
        public string Name { get; }
        public string DisplayName { get; set; }
        public bool CanAddToToolbar { get; set; } = true;
        public bool CanAddToMenu { get; set; } = true;
        public bool CanAddToKeybindings { get; set; } = true;
        public event EventHandler Invoked;

        /// <summary>What the host does when the user picks the command.</summary>
        public void Invoke()
        {
            Invoked?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The application: it holds the open project.</summary>
    public class Vegas
    {
        public Vegas()
        {
            Project = new Project();
        }

        public Project Project { get; private set; }
        public IWin32Window MainWindow { get; set; }

        /// <summary>Replaces the open project with a new empty one.</summary>
        public bool NewProject(bool promptSave, bool showDialog)
        {
            // Both arguments are ignored here, so no save prompt or properties dialog ever
            // appears; the host can ask to save the open project and show the new project's
            // properties dialog.
            Project = new Project();
            return true;
        }

        /// <summary>
        /// Does nothing in this stub; the host's UpdateUI refreshes its windows so they show the
        /// changes a script has made.
        /// </summary>
        public void UpdateUI() { }

        public string GetApplicationDataPath(Environment.SpecialFolder folder)
        {
            string path = Path.Combine(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create), "ProjectInterchange");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>The host's own project files cannot be read by this stand-in.</summary>
        public Project ReadProject(string path)
        {
            throw new NotSupportedException("Reading the host's project files is not available in this stand-in: " + path);
        }
    }
}
