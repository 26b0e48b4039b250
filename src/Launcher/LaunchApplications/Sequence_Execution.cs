namespace RaceAbsViewMvvm.Launcher.LaunchApplications
{
    /// <summary>
    /// How a test sequence is run: step by step with the user in the wizard, or to its end by
    /// itself.
    /// </summary>
    public enum Sequence_Execution
    {
        Interactive,
        Non_Interactive
    }
}
