namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// One parameter of a page as it is exported and imported: its name, caption, page and value.
    /// </summary>
    public class Parameter
    {
        public string Name { get; set; }

        /// <summary>The caption the page shows for the parameter.</summary>
        public string Text { get; set; }

        /// <summary>The page the parameter belongs to.</summary>
        public string Namespace { get; set; }

        public string Value { get; set; }
    }
}
