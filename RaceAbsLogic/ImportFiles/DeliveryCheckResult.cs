namespace RaceAbsLogic.ImportFiles
{
    /// <summary>
    /// The outcome of a delivery or parameter check.
    /// </summary>
    public enum DeliveryCheckResult
    {
        /// <summary>No check has run.</summary>
        None,
        Check_Success,
        Check_Failed
    }
}
