namespace RaceAbsLogic.Fps
{
    /// <summary>
    /// One fault of a KWP fault file (.fps); the default entry, with a null
    /// <see cref="NAME"/>, stands for a fault the file does not list.
    /// </summary>
    public struct FpsEntry
    {
        public FpsEntry(string name, string comment)
        {
            NAME = name;
            COMMENT = comment;
        }

        public string NAME { get; }

        /// <summary>The fault's text.</summary>
        public string COMMENT { get; }
    }
}
