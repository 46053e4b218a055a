/*
 * Exercises the FCP7 XML export, once by calling HandleInvokedInternal directly with an
 * Fcp7Exporter factory and otherwise through the registered "fcp7" archive type. It checks clip
 * timing, transitions, audio channels, markers, bins and pan keyframes in the written XML. Archive
 * and Load are shared with the other export and import tests. Archive initializes a module, asks
 * it for its commands, then looks up a type in ArchiveTypeRegistry and runs it with a log file.
 * Load reads the result, unzipping it first when it is gzip data.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using ScriptPortal.MediaSoftware;
using ScriptPortal.MediaSoftware.Archive;
using ScriptPortal.Vegas;
using VegasScripts;
using Xunit;

// The archive library's steps keep their state in statics, as the host's do.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectInterchange.Tests
{
    public class Fcp7ExportTests
    {
        [Fact]
        public void ExportsOneVideoEventAsAClipitem()
        {
            Vegas vegas = new Vegas();
            Project project = TestMedia.NewProject(vegas);
            string video = TestMedia.Video();
            Media media = project.MediaPool.AddMedia(video);
            // Start 10, length 25, offset 5: the clipitem should run from 10 to 35 on the timeline
            // and from 5 to 30 in the source.
            TestMedia.AddEvent(TestMedia.AddTrack(project, MediaType.Video), media.GetVideoStreamByIndex(0), 10, 25, 5);
            string output = Path.Combine(TestMedia.NewFolder(), "one.xml");

            ProjectInterchangeExporter module = new ProjectInterchangeExporter();
            module.InitializeModule(vegas);
            module.HandleInvokedInternal(output, new LogFile(vegas, output + ".log"), "ExportFCP7",
                (file, v, p, log, create, dispose) => new Fcp7Exporter(file, v, p, log, create, dispose),
                ArchiveProjectFlags.None, exportMedia: false);

            XmlDocument doc = new XmlDocument();
            doc.Load(output);
            XmlElement clip = (XmlElement)doc.SelectSingleNode("//sequence/media/video/track/clipitem");
            Assert.Equal("10", clip["start"].InnerText);
            Assert.Equal("35", clip["end"].InnerText);
            Assert.Equal("5", clip["in"].InnerText);
            Assert.Equal("30", clip["out"].InnerText);
            // The path URL is what VegasCommon.GetExportPath makes of the source path, not the
            // path itself.
            Assert.Equal(VegasCommon.GetExportPath(video), doc.SelectSingleNode("//file[pathurl]/pathurl").InnerText);
        }

        /// <summary>
        /// Two video events that crossfade (the second fades out), a stereo audio event, a marker
        /// and a region, exported through the registered archive type as the archive command runs it.
        /// </summary>
        [Fact]
        public void ArchiveTypeExportsTransitionsChannelsAndMarkers()
        {
            Vegas vegas = new Vegas();
            Project project = TestMedia.NewProject(vegas);
            Media media = project.MediaPool.AddMedia(TestMedia.Video());
            Track videoTrack = TestMedia.AddTrack(project, MediaType.Video);
            TrackEvent first = TestMedia.AddEvent(videoTrack, media.GetVideoStreamByIndex(0), 0, 50);
            // Starting at 40 while the first event ends at 50, the two events overlap by 10
            // frames, the same length as the fades set below.
            TrackEvent second = TestMedia.AddEvent(videoTrack, media.GetVideoStreamByIndex(0), 40, 60, 20);
            first.FadeOut.Length = ProjectTimecode.FromFrames(project, 10);
            second.FadeIn.Length = ProjectTimecode.FromFrames(project, 10);
            // With no event after it, this 15-frame fade out becomes an end-black transition from
            // 100 - 15 = 85 to 100.
            second.FadeOut.Length = ProjectTimecode.FromFrames(project, 15);
            TestMedia.AddEvent(TestMedia.AddTrack(project, MediaType.Audio), media.GetAudioStreamByIndex(0), 0, 50);
            project.Markers.Add(new Marker(ProjectTimecode.FromFrames(project, 20), "M"));
            project.Regions.Add(new Region(ProjectTimecode.FromFrames(project, 30), ProjectTimecode.FromFrames(project, 15), "R"));
            string output = Path.Combine(TestMedia.NewFolder(), "cross.xml");

            XmlDocument doc = Archive(vegas, "fcp7", output);

            XmlElement[] items = doc.SelectNodes("//sequence/media/video/track/*[self::clipitem or self::transitionitem]").Cast<XmlElement>().ToArray();
            Assert.Equal(new[] { "clipitem", "transitionitem", "clipitem", "transitionitem" }, items.Select(e => e.Name));
            // A clip bound that meets a transition is written as -1; the second clipitem has
            // transitions on both sides, so both of its bounds are -1.
            Assert.Equal(new[] { "0", "-1" }, new[] { items[0]["start"].InnerText, items[0]["end"].InnerText });
            // The crossfade covers exactly the overlap, frames 40 to 50, aligned on the centre of
            // the cut.
            Assert.Equal(new[] { "40", "50", "center" }, new[] { items[1]["start"].InnerText, items[1]["end"].InnerText, items[1]["alignment"].InnerText });
            Assert.Equal("Cross Dissolve", items[1].SelectSingleNode("effect/name").InnerText);
            Assert.Equal(new[] { "-1", "-1", "20" }, new[] { items[2]["start"].InnerText, items[2]["end"].InnerText, items[2]["in"].InnerText });
            Assert.Equal(new[] { "85", "100", "end-black" }, new[] { items[3]["start"].InnerText, items[3]["end"].InnerText, items[3]["alignment"].InnerText });

            // The stereo event is written as two clipitems, one per source channel, numbered 1 and
            // 2.
            Assert.Equal(new[] { "1", "2" }, doc.SelectNodes("//sequence/media/audio/track/clipitem/sourcetrack/trackindex").Cast<XmlElement>().Select(e => e.InnerText));

            XmlElement[] markers = doc.SelectNodes("//sequence/marker").Cast<XmlElement>().ToArray();
            // A marker has no out point, so it is written as -1; the region's out is its position
            // plus its length, 30 + 15 = 45.
            Assert.Equal(new[] { "M", "20", "-1" }, new[] { markers[0]["name"].InnerText, markers[0]["in"].InnerText, markers[0]["out"].InnerText });
            Assert.Equal(new[] { "R", "30", "45" }, new[] { markers[1]["name"].InnerText, markers[1]["in"].InnerText, markers[1]["out"].InnerText });
        }

        /// <summary>
        /// A generated media in a bin is left out of the bin as it is of the pool; a stereo event on
        /// an off-centre track (pan 0.2) under a pan envelope from 0 to 0.4 gets a pan point where
        /// the combined pan crosses the centre, and keeps its decimal points in a comma culture.
        /// </summary>
        [Fact]
        public void SkipsGeneratedBinMediaAndBreaksPanAtTheCombinedCentre()
        {
            Vegas vegas = new Vegas();
            Project project = TestMedia.NewProject(vegas);
            Media solid = project.MediaPool.AddMedia(Path.Combine(TestMedia.Folder, "Solid Color"));
            // Setting Generator marks this pool entry as generated, which is the case the bin
            // export has to leave out.
            solid.Generator = new PlugInNode("Solid Color");
            MediaBin bin = new MediaBin(project, "Generated");
            bin.Add(solid);
            project.MediaPool.RootMediaBin.Add(bin);
            Media media = project.MediaPool.AddMedia(TestMedia.Video());
            AudioTrack track = (AudioTrack)TestMedia.AddTrack(project, MediaType.Audio);
            track.PanX = 0.2f;
            Envelope pan = new Envelope(EnvelopeType.Pan);
            track.Envelopes.Add(pan);
            pan.Points.Add(new EnvelopePoint(ProjectTimecode.FromFrames(project, 10), 0.4));
            // The event covers frames 0 to 20, so the envelope point at frame 10 falls inside it.
            TestMedia.AddEvent(track, media.GetAudioStreamByIndex(0), 0, 20);
            string output = Path.Combine(TestMedia.NewFolder(), "pan.xml");
            // de-DE formats decimals with a comma, so any number written using the current culture
            // would show up here.
            XmlDocument doc = TestMedia.InCulture("de-DE", () => Archive(vegas, "fcp7", output));

            Assert.Empty(doc.SelectNodes("//bin[name='Generated']/children/*"));
            XmlElement[] keyframes = doc.SelectNodes("//clipitem[sourcetrack/trackindex='1']//effect[effectid='audiopan']//keyframe").Cast<XmlElement>().ToArray();
            Assert.Equal(new[] { "0", "5", "10" }, keyframes.Select(k => k["when"].InnerText));
            // The value is parsed with the invariant culture, so one written as -0,6 would not
            // read back as -0.6.
            Assert.Equal(-0.6, double.Parse(keyframes[0]["value"].InnerText, CultureInfo.InvariantCulture), 5);
            // These are compared as text, so the later values must be written exactly as -1.
            Assert.Equal(new[] { "-1", "-1" }, keyframes.Skip(1).Select(k => k["value"].InnerText));
        }

        /// <summary>Registers the plug-in's types and runs one as the archive command does.</summary>
        internal static XmlDocument Archive(Vegas vegas, string type, string output, bool includeMedia = false)
        {
            ProjectInterchangeExporter module = new ProjectInterchangeExporter();
            module.InitializeModule(vegas);
            // The returned commands are discarded; the call has to come before the registry lookup
            // below, which finds the type by its name.
            module.GetCustomCommands();
            ArchiveLogger logger = new ArchiveLogger(new LogFile(vegas, output + ".log"));
            ArchiveChoices choices = new ArchiveChoices { Project = vegas.Project, ProjectFile = output, IncludeMedia = includeMedia };
            ArchiveTypeRegistry.Instance[type].Archive(choices, logger, null);
            // Closing the log here lets callers read the .log file straight afterwards, as the
            // low-audio-rate test does.
            logger.LogFile.Close();
            // Returns null when the archive type wrote nothing, so callers can check for a missing
            // output.
            return File.Exists(output) ? Load(output) : null;
        }

        /// <summary>Reads an XML file, gunzipping it first when it is compressed (.prproj).</summary>
        internal static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream file = File.OpenRead(path))
            {
                // 0x1f 0x8b is the gzip signature; the && reads the second byte only when the
                // first matches, and Position is reset so either reader starts at byte 0.
                bool gzip = file.ReadByte() == 0x1f && file.ReadByte() == 0x8b;
                file.Position = 0;
                doc.Load(gzip ? new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress) : file);
            }
            return doc;
        }
    }
}
