/*
 * Checks that the UseVegas12Commands entry in ProjectInterchange.settings switches
 * ProjectInterchangeExporter between three commands that are not ArchiveCommand and three that
 * are. It writes the settings file in the application data folder and puts the file's earlier
 * contents back afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using ScriptPortal.MediaSoftware.Archive;
using ScriptPortal.Vegas;
using VegasScripts;
using Xunit;

namespace ProjectInterchange.Tests
{
    public class CommandTests
    {
        /// <summary>UseVegas12Commands picks the older commands; otherwise the archive commands.</summary>
        [Fact]
        public void SettingChoosesOlderOrArchiveCommands()
        {
            Vegas vegas = new Vegas();
            string settings = Path.Combine(vegas.GetApplicationDataPath(Environment.SpecialFolder.LocalApplicationData), "ProjectInterchange.settings");
            // Null means there was no settings file, which tells the finally block to delete the
            // one written here rather than restore it.
            string saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
            try
            {
                File.WriteAllText(settings, "<Settings><UseVegas12Commands>true</UseVegas12Commands></Settings>");
                ICollection older = Commands(vegas);
                File.WriteAllText(settings, "<Settings><UseVegas12Commands>false</UseVegas12Commands></Settings>");
                ICollection archive = Commands(vegas);

                Assert.Equal(3, older.Count);
                Assert.DoesNotContain(older.Cast<CustomCommand>(), c => c is ArchiveCommand);
                Assert.Equal(3, archive.Count);
                Assert.All(archive.Cast<CustomCommand>(), c => Assert.IsType<ArchiveCommand>(c));
            }
            finally
            {
                if (saved == null) File.Delete(settings); else File.WriteAllText(settings, saved);
            }
        }

        /// <summary>
        /// A new module is built per call, so the second list does not come from the state of the
        /// module built for the first.
        /// </summary>
        private static ICollection Commands(Vegas vegas)
        {
            ProjectInterchangeExporter module = new ProjectInterchangeExporter();
            module.InitializeModule(vegas);
            return module.GetCustomCommands();
        }
    }
}
