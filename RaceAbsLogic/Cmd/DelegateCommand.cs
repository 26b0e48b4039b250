using System;

namespace RaceAbsLogic.Cmd
{
    /// <summary>
    /// A command whose step is the delegate it was created with.
    /// </summary>
    public class DelegateCommand : ICmd
    {
        private readonly Func<bool> _execute;

        /// <summary>
        /// Creates a command that runs <paramref name="execute"/>.
        /// </summary>
        /// <param name="description">Name of the step in the log.</param>
        /// <param name="execute">The step; returns true on success.</param>
        /// <param name="displayDescription">Show the step to the user as well.</param>
        public DelegateCommand(string description, Func<bool> execute, bool displayDescription = false)
        {
            Description = description;
            DisplayDescription = displayDescription;
            _execute = execute;
        }

        /// <inheritdoc/>
        public string Description { get; }

        /// <inheritdoc/>
        public bool DisplayDescription { get; }

        /// <inheritdoc/>
        public bool Execute()
        {
            return _execute();
        }
    }
}
