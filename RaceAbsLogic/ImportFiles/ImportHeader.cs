using System;

namespace RaceAbsLogic.ImportFiles
{
    /// <summary>
    /// The header of an imported parameter file: who exported it, when, from which version, and
    /// the import's result.
    /// </summary>
    public class ImportHeader
    {
        /// <summary>The licence the file was exported under.</summary>
        public string License { get; set; }

        public string CustomerName { get; set; }

        public DateTime Date { get; set; }

        /// <summary>The program version that exported the file.</summary>
        public string Version { get; set; }

        public string Comment { get; set; }

        /// <summary>What the import found; empty when it found nothing to report.</summary>
        public string ImportResult { get; set; }
    }
}
