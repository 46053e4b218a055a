using System.IO;
using System.Xml;
using ScriptPortal.MediaSoftware;
using ScriptPortal.MediaSoftware.Archive;
using ScriptPortal.Vegas;
using VegasScripts;
using Xunit;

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
            Assert.Equal(VegasCommon.GetExportPath(video), doc.SelectSingleNode("//file[pathurl]/pathurl").InnerText);
        }
    }
}
