using System;
using ScriptPortal.Vegas;

namespace VegasScripts
{
    public class Fcp7Importer : IImporter
    {
        public void Import(string fileName, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
        {
            throw new NotImplementedException();
        }
    }
}
