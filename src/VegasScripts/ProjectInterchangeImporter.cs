/*
 * Registers three import commands with Vegas and runs one shared flow for each of them. The flow
 * closes the current project through NewProject, asks the user for a source file, then creates a
 * log and an undo block. It then hands the file to the chosen IImporter, and afterwards always
 * writes the log and disposes the undo block. The importer gets CreateUndoBlock and
 * DisposeUndoBlock as callbacks, and both work on the shared undoImport field, so the importer can
 * close and reopen undo blocks during the import. undoBlockName must be set before the first
 * CreateUndoBlock call.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Vegas = ScriptPortal.Vegas.Vegas;



using System.IO;
using ScriptPortal.Vegas;
using System.Windows.Forms;
using ProjectInterchange.Resources.Import;


namespace VegasScripts
{
    public class ProjectInterchangeImporter : ICustomCommandModule
    {
        private Vegas myVegas;
        private Logger logger;
        /// <summary>
        /// Holds the undo block most recently made by CreateUndoBlock, and DisposeUndoBlock
        /// disposes whichever block is stored here at the time of the call.
        /// </summary>
        private UndoBlock undoImport;
        private string undoBlockName;

        public void InitializeModule(Vegas vegas)
        {
            this.myVegas = vegas;            
        }

        /// <summary>
        /// Each command sits under EditTools and is barred from toolbars, menus and keybindings.
        /// Its Invoked handler passes a display name, an extension, an undo name and a new importer
        /// to HandleInvokedInternal.
        /// </summary>
        public ICollection GetCustomCommands()
        {
            CustomCommand fcp7ImportCommand = new CustomCommand(CommandCategory.EditTools, "Final Cut Pro 7 Import");
            fcp7ImportCommand.DisplayName = "Final Cut Pro 7 Import";
            fcp7ImportCommand.Invoked += new EventHandler(ImportFcp7HandleInvoked);
            fcp7ImportCommand.CanAddToToolbar = false;
            fcp7ImportCommand.CanAddToMenu = false;
            fcp7ImportCommand.CanAddToKeybindings = false;

            CustomCommand fcpXImportCommand = new CustomCommand(CommandCategory.EditTools, "Final Cut Pro X Import");
            fcpXImportCommand.DisplayName = "Final Cut Pro X Import";
            fcpXImportCommand.Invoked += new EventHandler(ImportFcpXHandleInvoked);
            fcpXImportCommand.CanAddToToolbar = false;
            fcpXImportCommand.CanAddToMenu = false;
            fcpXImportCommand.CanAddToKeybindings = false;

            CustomCommand aeImportCommand = new CustomCommand(CommandCategory.EditTools, "After Effects Import");
            aeImportCommand.DisplayName = "After Effects Import";
            aeImportCommand.Invoked += new EventHandler(ImportAEHandleInvoked);
            aeImportCommand.CanAddToToolbar = false;
            aeImportCommand.CanAddToMenu = false;
            aeImportCommand.CanAddToKeybindings = false;

            return new CustomCommand[] { fcp7ImportCommand, fcpXImportCommand, aeImportCommand };
        }

        private string ShowOpenFileDialog(string filter, string title, string defaultFilename, string extension)
        {
            // Rewrites the default path to carry the import extension. For example,
            // "C:\proj\show.veg" with ".xml" becomes "C:\proj\show.xml". That path is only used to
            // seed InitialDirectory and DefaultExt.
            if (!String.IsNullOrEmpty(defaultFilename))
            {
                var fnWithoutExtension = Path.GetFileNameWithoutExtension(defaultFilename);
                defaultFilename = Path.Combine(Path.GetDirectoryName(defaultFilename), fnWithoutExtension + extension);
            }

            OpenFileDialog openDialog = new OpenFileDialog();

            openDialog.Filter = filter ?? ImportRes.OpenDlgAllFilesFilter;
            if (title != null)
            {
                openDialog.Title = title;
            }
            openDialog.CheckPathExists = true;
            openDialog.AddExtension = true;
            if (defaultFilename != null)
            {
                string dir = Path.GetDirectoryName(defaultFilename);
                if (Directory.Exists(dir))
                {
                    openDialog.InitialDirectory = dir;
                }
                openDialog.DefaultExt = Path.GetExtension(defaultFilename);
            }

            // ask the user which project file to import
            string fileName = null;
            // Returns null when the dialog is cancelled, and otherwise the absolute path of the
            // chosen file.
            if (DialogResult.OK == openDialog.ShowDialog())
            {
                fileName = Path.GetFullPath(openDialog.FileName);
            }
            openDialog.Dispose();

            return fileName;
        }

        private void CreateUndoBlock()
        {
            undoImport = new UndoBlock(myVegas.Project, undoBlockName);
        }

        private void DisposeUndoBlock()
        {
            undoImport.Dispose();
        }

        private void HandleInvokedInternal(string openDialogName, string openDialogExt, string undoBlockName, IImporter importer)
        {
            // any unsaved changes will cause Vegas to ask before closing the project
            if (!myVegas.NewProject(true, false))
            {
                // user clicked cancel on the dialog asking whether project can be closed
                return;
            }

            // Seeds the dialog from the path of the project that NewProject just opened.
            string filename = ShowOpenFileDialog(string.Format(ImportRes.OpenDlgFilterTemplate, openDialogName, openDialogExt),
                string.Format(ImportRes.OpenDlgTitleTemplate, openDialogName), myVegas.Project.FilePath, openDialogExt);
            if (filename != null)
            {                
                // A new logger is created for each import, and its output file is derived from the
                // chosen source file.
                logger = new Logger(VegasCommon.GetLogOutputFile(filename));
                // The name must be stored before CreateUndoBlock runs, because CreateUndoBlock
                // reads it from the field.
                this.undoBlockName = undoBlockName;
                CreateUndoBlock();
                try 
                {
                    // The importer may call the two callbacks to cycle undo blocks, so the block
                    // disposed in the finally clause is whichever one is current when the import
                    // ends.
                    importer.Import(filename, myVegas, myVegas.Project, new LogCallback(logger.AddLogEntry), CreateUndoBlock, DisposeUndoBlock);
                    myVegas.UpdateUI();
                }
                catch (Exception ex)
                {
                    // Exceptions are recorded in the log instead of being rethrown, so a failed
                    // import ends quietly with its message and stack trace written by WriteLog.
                    logger.AddLogEntry("Exception Message: " + ex.Message);
                    logger.AddLogEntry("Stack Trace:" + ex.StackTrace);
                }
                finally
                {
                    logger.WriteLog();
                    DisposeUndoBlock();
                }
            }
        }

        void ImportFcp7HandleInvoked(Object sender, EventArgs args)
        {
            // The filter label, the extension, the undo block name and the importer type all
            // differ per command, and the rest of the flow is shared.
            HandleInvokedInternal("Final Cut Pro 7 XML", ".xml", "ImportFCP7", new Fcp7Importer());
        }

        void ImportFcpXHandleInvoked(Object sender, EventArgs args)
        {
            HandleInvokedInternal("Final Cut Pro X XML", ".fcpxml", "ImportFcpX", new FcpXImporter());
        }

        void ImportAEHandleInvoked(Object sender, EventArgs args)
        {
            HandleInvokedInternal("Adobe Premiere", ".prproj", "ImportAE", new AEImporter());
        }
    }
}
