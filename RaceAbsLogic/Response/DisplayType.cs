namespace RaceAbsLogic.Response
{
    /// <summary>
    /// The control a parameter is shown with, and what that control needs.
    /// </summary>
    public class DisplayType
    {
        public DisplayType(string displayTypeName, object displayArgs)
        {
            DisplayTypeName = displayTypeName;
            DisplayArgs = displayArgs;
        }

        /// <summary>The control's name, such as "Measurement_Value" or "Measurement_DropDown".</summary>
        public string DisplayTypeName { get; }

        /// <summary>
        /// What the control needs: the items of a drop-down, the column count of a curve, as an
        /// <see cref="System.Collections.ObjectModel.ObservableCollection{T}"/> of objects.
        /// </summary>
        public object DisplayArgs { get; }
    }
}
