// Plain stand-in of the host program: it loads ProjectInterchange.dll from beside it, creates its
// command modules, places media on the timeline as the host's user would, runs the named commands
// and prints the timeline.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ScriptPortal.Vegas;

namespace Host
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Vegas vegas = new Vegas();
            List<CustomCommand> commands = LoadCommands(vegas);
            List<string> toRun = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--media" && i + 1 < args.Length)
                {
                    PlaceMedia(vegas.Project, args[++i]);
                }
                else
                {
                    toRun.Add(args[i]);
                }
            }
            if (toRun.Count == 0)
            {
                Console.WriteLine("Commands:");
                foreach (CustomCommand command in commands)
                {
                    Console.WriteLine("  {0} ({1})", command.DisplayName, command.Category);
                }
            }
            foreach (string name in toRun)
            {
                CustomCommand command = commands.FirstOrDefault(c => c.Name == name || c.DisplayName == name);
                if (command == null)
                {
                    Console.Error.WriteLine("No command named \"{0}\".", name);
                    return 1;
                }
                Console.WriteLine("Running \"{0}\"", name);
                command.Invoke();
            }
            PrintTimeline(vegas.Project);
            return 0;
        }

        /// <summary>Creates every public command module of the plug-in and collects its commands.</summary>
        private static List<CustomCommand> LoadCommands(Vegas vegas)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Assembly plugIn = Assembly.LoadFrom(Path.Combine(folder, "ProjectInterchange.dll"));
            List<CustomCommand> commands = new List<CustomCommand>();
            foreach (Type type in plugIn.GetExportedTypes().Where(t => !t.IsAbstract && typeof(ICustomCommandModule).IsAssignableFrom(t)))
            {
                ICustomCommandModule module = (ICustomCommandModule)Activator.CreateInstance(type);
                module.InitializeModule(vegas);
                commands.AddRange(module.GetCustomCommands().Cast<CustomCommand>());
            }
            return commands;
        }

        /// <summary>
        /// Adds the file to the media pool and places it after everything on the timeline: its
        /// first video stream on the video track, its first audio stream on the audio track, the
        /// two events grouped. The first video file sets the project's video format.
        /// </summary>
        private static void PlaceMedia(Project project, string path)
        {
            Media media = project.MediaPool.AddMedia(path);
            if (media.IsOffline())
            {
                Console.Error.WriteLine("Offline media: {0}", path);
                return;
            }
            VideoStream video = media.GetVideoStreamByIndex(0);
            if (video != null && !project.Tracks.Any(t => t.IsVideo()))
            {
                project.Video.Width = video.Width;
                project.Video.Height = video.Height;
                project.Video.FrameRate = video.FrameRate;
                project.Video.FieldOrder = video.FieldOrder;
                project.Video.PixelAspectRatio = video.PixelAspectRatio;
            }
            Timecode start = project.Length;
            List<TrackEvent> placed = new List<TrackEvent>();
            foreach (MediaStream stream in new MediaStream[] { video, media.GetAudioStreamByIndex(0) }.Where(s => s != null))
            {
                Track track = project.Tracks.FirstOrDefault(t => t.MediaType == stream.MediaType);
                if (track == null)
                {
                    track = stream.MediaType == MediaType.Video ? (Track)new VideoTrack(project, 0, null) : new AudioTrack(project, project.Tracks.Count, null);
                    project.Tracks.Add(track);
                }
                TrackEvent ev = stream.MediaType == MediaType.Video
                    ? (TrackEvent)new VideoEvent(project, start, media.Length, null)
                    : new AudioEvent(project, start, media.Length, null);
                track.Events.Add(ev);
                ev.AddTake(stream, true);
                placed.Add(ev);
            }
            if (placed.Count > 1)
            {
                TrackEventGroup group = new TrackEventGroup();
                placed.ForEach(group.Add);
            }
        }

        private static void PrintTimeline(Project project)
        {
            Console.WriteLine("Project: {0} fps, {1}x{2}, {3} Hz", project.Video.FrameRate.ToString("0.###"), project.Video.Width, project.Video.Height, project.Audio.SampleRate);
            foreach (Track track in project.Tracks)
            {
                Console.WriteLine("Track {0} ({1}){2}", track.DisplayIndex, track.MediaType, track.Mute ? " muted" : "");
                foreach (TrackEvent ev in track.Events)
                {
                    Take take = ev.ActiveTake;
                    Console.WriteLine("  {0} length {1} (frames {2}+{3}) {4} offset {5}{6}{7}{8}",
                        ev.Start, ev.Length, ev.Start.FrameCount, ev.Length.FrameCount,
                        take == null ? "(no take)" : Path.GetFileName(take.MediaPath), take == null ? "-" : take.Offset.FrameCount.ToString(),
                        ev.FadeIn.Length.Nanos > 0 ? " fade in " + ev.FadeIn.Length.FrameCount : "",
                        ev.FadeOut.Length.Nanos > 0 ? " fade out " + ev.FadeOut.Length.FrameCount : "",
                        ev.Mute ? " muted" : "");
                }
            }
            foreach (Marker marker in project.Markers)
            {
                Console.WriteLine("Marker {0} \"{1}\"", marker.Position, marker.Label);
            }
            foreach (Region region in project.Regions)
            {
                Console.WriteLine("Region {0} length {1} \"{2}\"", region.Position, region.Length, region.Label);
            }
        }
    }
}
