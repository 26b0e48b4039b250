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
        private static ImportListener _instance;

        private ImportListener(AbsAccessManager access)
        {
            Access = access;
        }

        public event EventHandler GlobalImportCompleted;

        /// <summary>The access manager whose imports are reported.</summary>
        public AbsAccessManager Access { get; }

        /// <summary>Why the last import failed; empty when it did not.</summary>
        public string ImportError { get; private set; }

        public static ImportListener Instance(AbsAccessManager access)
        {
            if (_instance == null)
            {
                _instance = new ImportListener(access);
            }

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
