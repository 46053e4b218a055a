/*
 * Builds fixtures for the tests. Synthetic media files are generated with ffmpeg into a shared
 * temp folder and cached by file name, and each test can get its own fresh folder. A host project
 * is set to 320x240 at a chosen frame rate, and tracks and events are added to it with all timing
 * given in frames. Code can also be run under a chosen thread culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using ScriptPortal.Vegas;

namespace ProjectInterchange.Tests
{
    /// <summary>Media files made with ffmpeg, and projects laid out as the host's user would.</summary>
    public static class TestMedia
    {
        /// <summary>
        /// Generated media stay here between runs, because Make only creates files that are
        /// missing.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ProjectInterchangeTests");

        /// <summary>A video file (25 fps, 320x240) with stereo audio, 4 seconds long.</summary>
        public static string Video(string name = "clip.mov", string size = "320x240", int rate = 25)
        {
            // Both inputs last 4 seconds: a test pattern with a 440 Hz tone, encoded as mpeg4
            // video with 16-bit PCM audio.
            return Make(name, "-f lavfi -i testsrc=size=" + size + ":rate=" + rate + ":duration=4 -f lavfi -i sine=frequency=440:sample_rate=48000:duration=4 -ac 2 -c:v mpeg4 -c:a pcm_s16le");
        }

        /// <summary>A stereo WAV file, 4 seconds long.</summary>
        public static string Wav(string name = "tone.wav")
        {
            return Make(name, "-f lavfi -i sine=frequency=220:sample_rate=48000:duration=4 -ac 2 -c:a pcm_s16le");
        }

        private static string Make(string name, string arguments)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, name);
            // An existing file is returned whatever the arguments are, so a call with a different
            // size or rate needs a different name.
            if (!File.Exists(path))
            {
                // -y overwrites, -v error limits the output, and the path is quoted so spaces
                // survive. ffmpeg must be found on the PATH.
                ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-y -v error " + arguments + " \"" + path + "\"") { UseShellExecute = false };
                using (Process process = Process.Start(info))
                {
                    // Blocks until ffmpeg ends, and a nonzero exit code throws.
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed for " + name);
                }
            }
            return path;
        }

        public static string NewFolder()
        {
            // The N format gives 32 hex digits without hyphens, so each call gets a new empty
            // folder.
            string folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Project NewProject(Vegas vegas, double frameRate = 25)
        {
            // Uses the host's current project and overwrites its video settings.
            Project project = vegas.Project;
            project.Video.FrameRate = frameRate;
            project.Video.Width = 320;
            project.Video.Height = 240;
            return project;
        }

        public static Track AddTrack(Project project, MediaType type)
        {
            // Passing Tracks.Count as the index places the new track after the existing ones.
            Track track = type == MediaType.Video ? (Track)new VideoTrack(project, project.Tracks.Count, null) : new AudioTrack(project, project.Tracks.Count, null);
            project.Tracks.Add(track);
            return track;
        }

        /// <summary>An event of the stream's kind at start (frames) for length frames, from offset.</summary>
        public static TrackEvent AddEvent(Track track, MediaStream stream, long start, long length, long offset = 0)
        {
            Project project = track.Project;
            // Frames become timecodes at the project rate: at 25 fps, start 50 means 2 seconds.
            TrackEvent ev = track.IsVideo()
                ? (TrackEvent)new VideoEvent(project, ProjectTimecode.FromFrames(project, start), ProjectTimecode.FromFrames(project, length))
                : new AudioEvent(project, ProjectTimecode.FromFrames(project, start), ProjectTimecode.FromFrames(project, length));
            track.Events.Add(ev);
            ev.AddTake(stream, true);
            // The offset goes on the active take once the stream has been added.
            ev.ActiveTake.Offset = ProjectTimecode.FromFrames(project, offset);
            return ev;
        }

        /// <summary>Runs the step with the thread's culture set to the named one, then restores it.</summary>
        public static T InCulture<T>(string name, Func<T> step)
        {
            // The culture is saved before the try, so the finally block restores it even if step
            // throws.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
                return step();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
