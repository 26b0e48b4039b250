namespace RaceAbsLogic.ImportFiles
{
    /// <summary>
    /// How an import of a parameter file ended.
    /// </summary>
    public enum GlobalImportResult
    {
        Sucess,
        Error,
        Cancelled,

        /// <summary>The file is corrupt or empty.</summary>
        Rejected
    }
}
