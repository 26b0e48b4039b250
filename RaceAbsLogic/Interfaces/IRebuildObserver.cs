namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A page that is built from a layout and is taken down when the layout is rebuilt.
    /// </summary>
    public interface IRebuildObserver
    {
        /// <summary>Detaches the page and its controls from the access manager and the facade.</summary>
        void DisposeSubControls();
    }
}
