namespace RaceAbsLogic.Fps
{
    /// <summary>
    /// The description of one fault code from a diagnostic error file.
    /// </summary>
    public class TKWinXError
    {
        public string Name { get; set; }

        public string ShortDescription { get; set; }

        public string DetailedDescription { get; set; }

        public string RootCause { get; set; }

        /// <summary>Whether the fault heals by itself, as the file words it.</summary>
        public string IsRecoverable { get; set; }

        /// <summary>When the unit detects the fault.</summary>
        public string DetectionSituation { get; set; }

        /// <summary>The part of the system the fault lies in.</summary>
        public string Node { get; set; }
    }
}
