/*
 * Exports small projects through the registered "fcpx" archive type with Fcp7ExportTests.Archive.
 * It checks the spine's clip and transition times, the audio channel routing, the drop-frame and
 * audio-rate attributes, and scale keyframes written under a comma culture. It also checks that a
 * sample rate of 22050 produces no file but does log an error.
 */
using System.IO;
using System.Linq;
using System.Xml;
using ScriptPortal.Vegas;
using Xunit;

namespace ProjectInterchange.Tests
{
    public class FcpXExportTests
    {
        /// <summary>
        /// Two video events crossfading over 5 frames and a stereo WAV event, through the
        /// registered "fcpx" archive type: the transition's 5 frames are split 2 (earlier clip) and
        /// 3 (later clip), and the WAV's channels come from the helper's layout.
        /// </summary>
        [Fact]
        public void ArchiveTypeSplitsTheTransitionAndRoutesWavChannels()
        {
            Vegas vegas = new Vegas();
            Project project = TestMedia.NewProject(vegas);
            Media video = project.MediaPool.AddMedia(TestMedia.Video());
            Track videoTrack = TestMedia.AddTrack(project, MediaType.Video);
            TrackEvent first = TestMedia.AddEvent(videoTrack, video.GetVideoStreamByIndex(0), 0, 50);
            // The events overlap for 10 frames, but only 5-frame fades are set, and the transition
            // comes out 5 frames long.
            TrackEvent second = TestMedia.AddEvent(videoTrack, video.GetVideoStreamByIndex(0), 40, 60);
            first.FadeOut.Length = ProjectTimecode.FromFrames(project, 5);
            second.FadeIn.Length = ProjectTimecode.FromFrames(project, 5);
            Media wav = project.MediaPool.AddMedia(TestMedia.Wav());
            TestMedia.AddEvent(TestMedia.AddTrack(project, MediaType.Audio), wav.GetAudioStreamByIndex(0), 0, 75);
            string output = Path.Combine(TestMedia.NewFolder(), "cross.fcpxml");

            XmlDocument doc = Fcp7ExportTests.Archive(vegas, "fcpx", output);

            XmlElement[] spine = doc.SelectNodes("//sequence/spine/*[self::video or self::transition]").Cast<XmlElement>().ToArray();
            Assert.Equal(new[] { "video", "transition", "video" }, spine.Select(e => e.Name));
            // Times are in 1/2500 s with 100 per frame, so 4800 is 48 frames: the first event's 50
            // less the 2 it gives to the transition.
            Assert.Equal("4800/2500s", spine[0].GetAttribute("duration"));
            Assert.Equal(new[] { "4000/2500s", "500/2500s", "Cross Dissolve" },
                new[] { spine[1].GetAttribute("offset"), spine[1].GetAttribute("duration"), spine[1].GetAttribute("name") });
            // The later clip starts 3 frames into the transition, at 40 + 3 = 43, runs 60 - 3 = 57
            // frames, and begins 3 frames into its source.
            Assert.Equal(new[] { "4300/2500s", "5700/2500s", "300/2500s" },
                new[] { spine[2].GetAttribute("offset"), spine[2].GetAttribute("duration"), spine[2].GetAttribute("start") });
            // The transition's ref must name an effect resource called Cross Dissolve.
            Assert.NotNull(doc.SelectSingleNode("//resources/effect[@name='Cross Dissolve' and @id='" + spine[1].GetAttribute("ref") + "']"));

            XmlElement audio = (XmlElement)doc.SelectSingleNode("//spine[@lane='-1']/audio");
            // The audio sits in a lane -1 spine and takes both channels of source 1.
            Assert.Equal(new[] { "1", "1, 2" }, new[] { audio.GetAttribute("srcID"), audio.GetAttribute("srcCh") });
        }

        /// <summary>
        /// A drop-frame ruler, a 44.1 kHz project and a scaled pan/crop keyframe, exported where
        /// the culture writes a decimal comma: the sequence is DF and every number keeps its point.
        /// </summary>
        [Fact]
        public void WritesDropFrameAudioRateAndScaleWithAPointUnderACommaCulture()
        {
            Vegas vegas = new Vegas();
            Project project = TestMedia.NewProject(vegas);
            project.Ruler.Format = RulerFormat.SmpteDrop;
            project.Audio.SampleRate = 44100;
            Media video = project.MediaPool.AddMedia(TestMedia.Video());
            VideoEvent ev = (VideoEvent)TestMedia.AddEvent(TestMedia.AddTrack(project, MediaType.Video), video.GetVideoStreamByIndex(0), 0, 50);
            ev.VideoMotion.ScaleToFill = true;
            // The corners give a 300 by 220 box from (10, 10) to (310, 230).
            ev.VideoMotion.Keyframes[0].Bounds = new VideoMotionBounds(10, 10, 310, 10, 310, 230, 10, 230);
            string output = Path.Combine(TestMedia.NewFolder(), "comma.fcpxml");
            XmlDocument doc = TestMedia.InCulture("de-DE", () => Fcp7ExportTests.Archive(vegas, "fcpx", output));

            XmlElement sequence = (XmlElement)doc.SelectSingleNode("//sequence");
            Assert.Equal(new[] { "DF", "44.1k" }, new[] { sequence.GetAttribute("tcFormat"), sequence.GetAttribute("audioRate") });
            XmlElement scale = (XmlElement)doc.SelectSingleNode("//spine/video/adjust-transform/param[@name='scale']");
            // The values equal 320/300 and 240/220, the box measured against a 320 by 240 frame,
            // rounded to six places and written with a point.
            Assert.Equal("1.066667 1.090909", scale.GetAttribute("keyValues"));
        }

        [Fact]
        public void AudioRateUnder32000WritesNoFileAndLogsTheError()
        {
            Vegas vegas = new Vegas();
            Project project = TestMedia.NewProject(vegas);
            // 22050 is below the 32000 that the export accepts.
            project.Audio.SampleRate = 22050;
            Media video = project.MediaPool.AddMedia(TestMedia.Video());
            TestMedia.AddEvent(TestMedia.AddTrack(project, MediaType.Video), video.GetVideoStreamByIndex(0), 0, 50);
            string output = Path.Combine(TestMedia.NewFolder(), "low.fcpxml");

            Fcp7ExportTests.Archive(vegas, "fcpx", output);

            // Archive returns null here because no file was written, so only the log is left to
            // check.
            Assert.False(File.Exists(output));
            // The log is compared line by line, so the formatted error must be a whole line of its
            // own.
            Assert.Contains(string.Format(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.ErrorInvalidAudioRate, 22050), File.ReadAllLines(output + ".log"));
        }
    }
}
