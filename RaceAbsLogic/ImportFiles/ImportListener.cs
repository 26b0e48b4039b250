using System;
using RaceAbsLogic.AbsAccess;

namespace RaceAbsLogic.ImportFiles
{
    /// <summary>
    /// Reports the end of a whole import: <see cref="GlobalImportCompleted"/> is raised with the
    /// boxed <see cref="GlobalImportResult"/> as its sender.
    /// </summary>
    public class ImportListener
    {
        private static readonly ImportListener _instance = new ImportListener();

        private ImportListener()
        {
        }

        public event EventHandler GlobalImportCompleted;

        /// <summary>Why the last import failed; null when it did not.</summary>
        public string ImportError { get; private set; }

        /// <summary>The one listener; the program's imports all run through its one access manager.</summary>
        public static ImportListener Instance(AbsAccessManager access)
        {
            return _instance;
        }

        /// <summary>Reports the end of an import and why it failed, if it did.</summary>
        internal void RaiseGlobalImportCompleted(GlobalImportResult result, string importError)
        {
            ImportError = importError;
            GlobalImportCompleted?.Invoke(result, EventArgs.Empty);
        }
    }
}
