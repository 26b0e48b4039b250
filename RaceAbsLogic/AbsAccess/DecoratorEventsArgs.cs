using System;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// Shows or hides the busy overlay of the main window.
    /// </summary>
    public class DecoratorEventsArgs : EventArgs
    {
        public DecoratorEventsArgs(bool showDecorator, string customText)
        {
            ShowDecorator = showDecorator;
            CustomText = customText;
        }

        public bool ShowDecorator { get; }

        /// <summary>The text the overlay shows.</summary>
        public string CustomText { get; }
    }
}
