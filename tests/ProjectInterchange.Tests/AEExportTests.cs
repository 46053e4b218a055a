/*
 * Builds a project with two video events separated by a gap and one audio event, exports it
 * through the "premiere" archive type with Fcp7ExportTests.Archive, and inspects the returned XML.
 * Items picks the top-level objects of one element name under PremiereData. Describe follows each
 * item's SubClip reference to its Clip object and turns start, end and in point from ticks into
 * frames. Object resolves one ObjectRef to the top-level element with that ObjectID. Every
 * ObjectRef and ObjectURef in the document must also resolve to a top-level object.
 */
using System.IO;
using System.Linq;
using System.Xml;
using ScriptPortal.Vegas;
using VegasScripts;
using Xunit;

namespace ProjectInterchange.Tests
{
    public class AEExportTests
    {
        /// <summary>
        /// A video event, its stereo audio and a second video event after a gap, through the
        /// registered "premiere" archive type.
        /// </summary>
        [Fact]
        public void ArchiveTypeWritesTrackItemsInTicksWithResolvedReferences()
        {
            Vegas vegas = new Vegas();
            Project project = TestMedia.NewProject(vegas);
            string path = TestMedia.Video();
            Media media = project.MediaPool.AddMedia(path);
            Track videoTrack = TestMedia.AddTrack(project, MediaType.Video);
            TestMedia.AddEvent(videoTrack, media.GetVideoStreamByIndex(0), 0, 50, 10);
            TestMedia.AddEvent(TestMedia.AddTrack(project, MediaType.Audio), media.GetAudioStreamByIndex(0), 0, 50, 10);
            // No offset is given, so this event's in point is 0; it starts at frame 75, leaving
            // frames 50 to 75 empty.
            TestMedia.AddEvent(videoTrack, media.GetVideoStreamByIndex(0), 75, 25);
            string output = Path.Combine(TestMedia.NewFolder(), "show.prproj");

            XmlDocument doc = Fcp7ExportTests.Archive(vegas, "premiere", output);

            // Tick values divided by this give frames at 25 per second, so the second item's end,
            // stored as 100 * frame ticks, reads back as 100.
            const long frame = AEExporter.TicksPerSecond / 25;
            // Each string is start, end and in point; the event placed at 75 for 25 frames ends at
            // 100.
            Assert.Equal(new[] { "0 50 10", "75 100 0" }, Items(doc, "VideoClipTrackItem").Select(i => Describe(doc, i, frame)));
            Assert.Equal(new[] { "0 50 10" }, Items(doc, "AudioClipTrackItem").Select(i => Describe(doc, i, frame)));
            Assert.Equal(path, doc.SelectSingleNode("//Media/ActualMediaFilePath").InnerText);
            foreach (XmlElement reference in doc.SelectNodes("//*[@ObjectRef]"))
            {
                Assert.NotNull(doc.SelectSingleNode("/PremiereData/*[@ObjectID='" + reference.GetAttribute("ObjectRef") + "']"));
            }
            foreach (XmlElement reference in doc.SelectNodes("//*[@ObjectURef]"))
            {
                Assert.NotNull(doc.SelectSingleNode("/PremiereData/*[@ObjectUID='" + reference.GetAttribute("ObjectURef") + "']"));
            }
        }

        private static XmlElement[] Items(XmlDocument doc, string name)
        {
            return doc.SelectNodes("/PremiereData/" + name).Cast<XmlElement>().ToArray();
        }

        /// <summary>Start, end and in point of a track item, in frames.</summary>
        private static string Describe(XmlDocument doc, XmlElement item, long frame)
        {
            // The in point is not on the track item itself: reaching it takes two hops, from track
            // item to SubClip and then from SubClip to Clip, each by ObjectRef.
            XmlElement subClip = Object(doc, item.SelectSingleNode("ClipTrackItem/SubClip"));
            XmlElement clip = Object(doc, subClip["Clip"]);
            return string.Join(" ", new[] { item.SelectSingleNode("ClipTrackItem/TrackItem/Start"), item.SelectSingleNode("ClipTrackItem/TrackItem/End"), clip.SelectSingleNode("Clip/InPoint") }
                .Select(e => long.Parse(e.InnerText) / frame));
        }

        private static XmlElement Object(XmlDocument doc, XmlNode reference)
        {
            return (XmlElement)doc.SelectSingleNode("/PremiereData/*[@ObjectID='" + ((XmlElement)reference).GetAttribute("ObjectRef") + "']");
        }
    }
}
