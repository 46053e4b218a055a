/*
 * Writes hand-made xmeml to disk and imports it with Fcp7Importer into a fresh Vegas instance. It
 * then checks the frame rate, tracks, event timing, fades from a transition, channel choice, level
 * envelope points, markers, regions and bins that result. A file with another root element must be
 * rejected. Describe formats an event as start+length@offset in frames and is reused by the other
 * import tests.
 */
using System;
using System.IO;
using System.Linq;
using ScriptPortal.Vegas;
using VegasScripts;
using Xunit;

namespace ProjectInterchange.Tests
{
    public class Fcp7ImportTests
    {
        private const string Xml = @"<?xml version=""1.0""?>
<xmeml version=""5""><project><name>P</name><children>
 <bin><name>Footage</name><children>
  <clip id=""clip""><name>clip.mov</name><file id=""clipfile""><name>clip.mov</name><pathurl>file://localhost{0}</pathurl></file></clip>
 </children></bin>
 <sequence id=""s""><name>Seq</name><rate><ntsc>FALSE</ntsc><timebase>25</timebase></rate>
  <media>
   <video><format><samplecharacteristics><width>320</width><height>240</height><fielddominance>none</fielddominance></samplecharacteristics></format>
    <track>
     <clipitem id=""a""><name>clip.mov</name><start>0</start><end>-1</end><in>0</in><out>50</out><file id=""clipfile""/></clipitem>
     <transitionitem><start>40</start><end>50</end><alignment>center</alignment><effect><name>Cross Dissolve</name></effect></transitionitem>
     <clipitem id=""b""><name>clip.mov</name><start>-1</start><end>100</end><in>20</in><out>80</out><file id=""clipfile""/></clipitem>
    </track>
   </video>
   <audio>
    <track>
     <clipitem id=""c""><name>tone.wav</name><start>10</start><end>60</end><in>5</in><out>55</out>
      <file id=""tonefile""><name>tone.wav</name><pathurl>file://localhost{1}</pathurl></file>
      <sourcetrack><mediatype>audio</mediatype><trackindex>2</trackindex></sourcetrack>
      <filter><effect><name>Audio Levels</name><effectid>audiolevels</effectid>
       <parameter><parameterid>level</parameterid><keyframe><when>5</when><value>1</value></keyframe><keyframe><when>30</when><value>0.5</value></keyframe><value>1</value></parameter>
      </effect></filter>
     </clipitem>
    </track>
   </audio>
  </media>
  <marker><name>M</name><in>20</in><out>-1</out></marker>
  <marker><name>R</name><in>30</in><out>45</out></marker>
 </sequence>
</children></project></xmeml>";

        [Fact]
        public void ImportsClipsCrossfadeLevelsAndMarkers()
        {
            string file = Path.Combine(TestMedia.NewFolder(), "in.xml");
            File.WriteAllText(file, Xml.Replace("{0}", TestMedia.Video()).Replace("{1}", TestMedia.Wav()));
            Vegas vegas = new Vegas();
            Project project = vegas.Project;

            new Fcp7Importer().Import(file, vegas, project, s => { }, () => { }, () => { });

            Assert.Equal(25, project.Video.FrameRate);
            Assert.Equal(new[] { "Video", "Audio" }, project.Tracks.Select(t => t.MediaType.ToString()));
            TrackEvent[] video = project.Tracks[0].Events.ToArray();
            // The first clip's end is -1, so its length comes from out - in = 50; the second
            // clip's start comes from end minus (80 - 20), 100 - 60 = 40, with offset 20.
            Assert.Equal(new[] { "0+50@0", "40+60@20" }, video.Select(Describe));
            // The centred transition from 40 to 50 becomes a 10-frame fade out on the first event
            // and a 10-frame fade in on the second.
            Assert.Equal(10, video[0].FadeOut.Length.FrameCount);
            Assert.Equal(10, video[1].FadeIn.Length.FrameCount);
            AudioEvent audio = (AudioEvent)project.Tracks[1].Events[0];
            Assert.Equal("10+50@5", Describe(audio));
            // trackindex 2 selects the second source channel, which is index 1 here.
            Assert.Equal(1, audio.ActiveTake.FirstAudioChannelIndex);
            Envelope volume = project.Tracks[1].Envelopes.FindByType(EnvelopeType.Volume);
            // Keyframe times count source frames: the clip starts at 10 with in point 5, so when 5
            // lands on frame 10 and when 30 on 10 + 25 = 35. The last value is held to frame 59,
            // the one before the clip's end at 60, and a point at frame 0 carries the first value.
            Assert.Equal(new[] { "0:1", "10:1", "35:0.5", "59:0.5" }, volume.Points.Select(p => p.X.FrameCount + ":" + p.Y));
            Assert.Equal("M", project.Markers.Single(m => m.Position.FrameCount == 20).Label);
            Region region = project.Regions.Single();
            // The marker with out -1 stays a marker; the one that has an out becomes a region of
            // 45 - 30 = 15 frames.
            Assert.Equal(new object[] { "R", 30L, 15L }, new object[] { region.Label, region.Position.FrameCount, region.Length.FrameCount });
            MediaBin bin = (MediaBin)project.MediaPool.RootMediaBin.Single();
            Assert.Equal("Footage", bin.Name);
            Assert.Equal(TestMedia.Video(), ((Media)bin.Single()).FilePath);
        }

        /// <summary>
        /// Two abutting audio clips whose level keyframes meet at frame 50: the second clip's
        /// point is nudged into the same frame as the first's and the import still finds it there.
        /// </summary>
        [Fact]
        public void ImportsLevelKeyframesThatMeetInOneFrame()
        {
            // The placeholders are {0} for start, {1} for end, {2} and {3} for the levels at when
            // 0 and 50, and {4} for the WAV path; string.Format works here because the template
            // has no other braces.
            const string clip = @"<clipitem><name>tone.wav</name><start>{0}</start><end>{1}</end><in>0</in><out>50</out><file id=""tonefile""><name>tone.wav</name><pathurl>file://localhost{4}</pathurl></file>
      <filter><effect><effectid>audiolevels</effectid><parameter><parameterid>level</parameterid><value>1</value><keyframe><when>0</when><value>{2}</value></keyframe><keyframe><when>50</when><value>{3}</value></keyframe></parameter></effect></filter></clipitem>";
            string file = Path.Combine(TestMedia.NewFolder(), "meet.xml");
            File.WriteAllText(file, @"<xmeml version=""5""><sequence><name>Seq</name><rate><timebase>25</timebase></rate><media><audio><track>"
                + string.Format(clip, 0, 50, "1", "0.5", TestMedia.Wav()) + string.Format(clip, 50, 100, "0.5", "1", TestMedia.Wav()) + "</track></audio></media></sequence></xmeml>");
            Vegas vegas = new Vegas();

            new Fcp7Importer().Import(file, vegas, vegas.Project, s => { }, () => { }, () => { });

            Envelope volume = vegas.Project.Tracks[0].Envelopes.FindByType(EnvelopeType.Volume);
            // Frames 0 and 50 each appear twice: points that share a frame are all kept, in order,
            // rather than merged.
            Assert.Equal(new[] { "0:1", "0:1", "49:0.5", "50:0.5", "50:0.5", "99:1", "100:1" }, volume.Points.Select(p => p.X.FrameCount + ":" + p.Y));
        }

        [Fact]
        public void RejectsAFileThatIsNotXmeml()
        {
            string file = Path.Combine(TestMedia.NewFolder(), "other.xml");
            // This is well-formed XML, but its root is fcpxml rather than xmeml.
            File.WriteAllText(file, "<fcpxml version=\"1.2\"/>");
            Vegas vegas = new Vegas();

            Exception e = Assert.Throws<Exception>(() => new Fcp7Importer().Import(file, vegas, vegas.Project, s => { }, () => { }, () => { }));

            Assert.Equal(string.Format(ProjectInterchange.Resources.Fcp7Import.Fcp7ImportRes.ErrorNotXmeml, file), e.Message);
        }

        internal static string Describe(TrackEvent e)
        {
            return e.Start.FrameCount + "+" + e.Length.FrameCount + "@" + e.ActiveTake.Offset.FrameCount;
        }
    }
}
