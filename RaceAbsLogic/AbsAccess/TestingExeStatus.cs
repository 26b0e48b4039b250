namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The outcome of one step of a test sequence.
    /// </summary>
    public enum TestingExeStatus
    {
        None,
        Waiting,
        Success,
        Fail
    }
}
