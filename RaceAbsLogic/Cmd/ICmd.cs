namespace RaceAbsLogic.Cmd
{
    /// <summary>
    /// One step of a command sequence, such as a flash step, run and retried by its owner.
    /// </summary>
    public interface ICmd
    {
        /// <summary>
        /// Text that names the step in the log; empty for unnamed marker steps.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// True when the step's start and success are shown to the user, not only logged.
        /// </summary>
        bool DisplayDescription { get; }

        /// <summary>
        /// Runs the step; true when it succeeded.
        /// </summary>
        bool Execute();
    }
}
