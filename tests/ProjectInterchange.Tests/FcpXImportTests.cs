/*
 * Imports a hand-written FCPXML 1.2 document with FcpXImporter. It checks the frame rate, the
 * spine clips with their transition, the fade-in, and a connected audio clip's timing and
 * channels. A format lacking frameDuration must be rejected. Write fills the asset src
 * placeholders with file URIs and saves the text.
 */
using System;
using System.IO;
using System.Linq;
using ScriptPortal.Vegas;
using VegasScripts;
using Xunit;

namespace ProjectInterchange.Tests
{
    public class FcpXImportTests
    {
        /// <summary>
        /// frameDuration 100/2500s is 1/25 s, so 25 fps; the audio's offset 1000/2500s, duration
        /// 5000/2500s and start 500/2500s are frames 10, 50 and 5.
        /// </summary>
        private const string Xml = @"<?xml version=""1.0""?>
<fcpxml version=""1.2""><project name=""P"">
 <resources>
  <format id=""r1"" frameDuration=""100/2500s"" width=""320"" height=""240""/>
  <projectRef id=""r2"" name=""P""/>
  <asset id=""r3"" name=""clip"" src=""{0}"" start=""0s"" hasVideo=""1"" hasAudio=""1""/>
  <asset id=""r4"" name=""tone"" src=""{1}"" start=""0s"" hasAudio=""1""/>
  <effect id=""r5"" name=""Cross Dissolve""/>
 </resources>
 <sequence format=""r1"">
  <spine>
   <video ref=""r3"" duration=""4800/2500s"" start=""0s"">
    <adjust-blend><param name=""amount""><fadeIn type=""linear"" duration=""500/2500s""/></param></adjust-blend>
    <spine lane=""-1""><audio offset=""1000/2500s"" ref=""r4"" duration=""5000/2500s"" start=""500/2500s"" srcID=""1"" srcCh=""1, 2""/></spine>
   </video>
   <transition offset=""4000/2500s"" ref=""r5"" name=""Cross Dissolve"" duration=""500/2500s""/>
   <video offset=""4300/2500s"" ref=""r3"" duration=""5700/2500s"" start=""300/2500s""/>
  </spine>
 </sequence>
</project></fcpxml>";

        private static string Write(string xml)
        {
            string file = Path.Combine(TestMedia.NewFolder(), "in.fcpxml");
            File.WriteAllText(file, xml.Replace("{0}", new Uri(TestMedia.Video()).AbsoluteUri).Replace("{1}", new Uri(TestMedia.Wav()).AbsoluteUri));
            return file;
        }

        [Fact]
        public void ImportsSpineTransitionLaneAndFadeIn()
        {
            Vegas vegas = new Vegas();
            Project project = vegas.Project;

            new FcpXImporter().Import(Write(Xml), vegas, project, s => { }, () => { }, () => { });

            Assert.Equal(25, project.Video.FrameRate);
            Assert.Equal(new[] { "Video", "Audio" }, project.Tracks.Select(t => t.MediaType.ToString()));
            TrackEvent[] video = project.Tracks[0].Events.ToArray();
            // The transition's 5 frames are given back: 48 + 2 makes the first clip 50 frames
            // long, and the second clip moves from 43 to 40 and grows from 57 to 60 frames with
            // its start of 3 undone, leaving offset 0.
            Assert.Equal(new[] { "0+50@0", "40+60@0" }, video.Select(Fcp7ImportTests.Describe));
            // The first clip's fade in comes from adjust-blend; the transition gives the 5-frame
            // fade out and the matching fade in.
            Assert.Equal(new long[] { 5, 5, 5 }, new[] { video[0].FadeIn.Length.FrameCount, video[0].FadeOut.Length.FrameCount, video[1].FadeIn.Length.FrameCount });
            AudioEvent audio = (AudioEvent)project.Tracks[1].Events.Single();
            Assert.Equal("10+50@5", Fcp7ImportTests.Describe(audio));
            // srcCh "1, 2" becomes a first channel index of 0 and a channel count of 2.
            Assert.Equal(new[] { 0, 2 }, new[] { audio.ActiveTake.FirstAudioChannelIndex, audio.ActiveTake.AudioChannelCount });
        }

        [Fact]
        public void RejectsAFormatWithoutFrameDuration()
        {
            Vegas vegas = new Vegas();
            string file = Write(Xml.Replace(@"frameDuration=""100/2500s"" ", ""));

            Exception e = Assert.Throws<Exception>(() => new FcpXImporter().Import(file, vegas, vegas.Project, s => { }, () => { }, () => { }));

            Assert.Equal(ProjectInterchange.Resources.FcpXImport.FcpXImportRes.ErrorNoFrameDuration, e.Message);
        }
    }
}
