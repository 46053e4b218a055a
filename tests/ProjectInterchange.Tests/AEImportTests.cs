/*
 * Round-trips a project. One Vegas instance exports two video events and one audio event to a
 * .prproj through the "premiere" archive type. A second, fresh instance imports that file with
 * AEImporter, and its tracks, events and media path are checked. A plain-text file must instead be
 * rejected with the localized not-a-project message.
 */
using System;
using System.IO;
using System.Linq;
using ScriptPortal.Vegas;
using VegasScripts;
using Xunit;

namespace ProjectInterchange.Tests
{
    public class AEImportTests
    {
        /// <summary>A project written by AEExporter comes back with its tracks and events.</summary>
        [Fact]
        public void ImportsWhatAEExporterWrote()
        {
            Vegas source = new Vegas();
            Project project = TestMedia.NewProject(source);
            Media media = project.MediaPool.AddMedia(TestMedia.Video());
            Track videoTrack = TestMedia.AddTrack(project, MediaType.Video);
            TestMedia.AddEvent(videoTrack, media.GetVideoStreamByIndex(0), 0, 50, 10);
            TestMedia.AddEvent(TestMedia.AddTrack(project, MediaType.Audio), media.GetAudioStreamByIndex(0), 0, 50, 10);
            TestMedia.AddEvent(videoTrack, media.GetVideoStreamByIndex(0), 75, 25);
            string file = Path.Combine(TestMedia.NewFolder(), "show.prproj");
            Fcp7ExportTests.Archive(source, "premiere", file);

            Vegas vegas = new Vegas();
            new AEImporter().Import(file, vegas, vegas.Project, s => { }, () => { }, () => { });

            Track[] tracks = vegas.Project.Tracks.ToArray();
            Assert.Equal(new[] { "Video", "Audio" }, tracks.Select(t => t.MediaType.ToString()));
            // Describe gives start+length@offset in frames, so the exported end of 100 must come
            // back as a length of 25 after the gap.
            Assert.Equal(new[] { "0+50@10", "75+25@0" }, tracks[0].Events.Select(Fcp7ImportTests.Describe));
            Assert.Equal(new[] { "0+50@10" }, tracks[1].Events.Select(Fcp7ImportTests.Describe));
            Assert.Equal(TestMedia.Video(), tracks[1].Events[0].ActiveTake.MediaPath);
        }

        [Fact]
        public void RejectsAFileThatIsNotAProject()
        {
            string file = Path.Combine(TestMedia.NewFolder(), "notes.prproj");
            File.WriteAllText(file, "not a project");
            Vegas vegas = new Vegas();

            // Assert.Throws matches the exact type, so the importer has to throw Exception itself,
            // not a subclass of it.
            Exception e = Assert.Throws<Exception>(() => new AEImporter().Import(file, vegas, vegas.Project, s => { }, () => { }, () => { }));

            Assert.Equal(string.Format(ProjectInterchange.Resources.AEImport.AEImportRes.ErrorNotProject, file), e.Message);
        }
    }
}
