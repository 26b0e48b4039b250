using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A clear of the fault memory has completed.
    /// </summary>
    public delegate void ClearDiagInfoCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
