namespace RaceAbsLogic.VersionHandler
{
    /// <summary>
    /// A layout of the parameter pages and the last software version of the unit it serves.
    /// </summary>
    public class VersionMap
    {
        public VersionMap(int layoutId, string versionNumberEnd)
        {
            Layout_Id = layoutId;
            Version_Number_End = versionNumberEnd;
        }

        /// <summary>The layout: its folder is "_" and this number.</summary>
        public int Layout_Id { get; }

        /// <summary>The last software version the layout serves; "*" for the newest.</summary>
        public string Version_Number_End { get; }

        public override string ToString()
        {
            return Layout_Id + " (" + Version_Number_End + ")";
        }
    }
}
