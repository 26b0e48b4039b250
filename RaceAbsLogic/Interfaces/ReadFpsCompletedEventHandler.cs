using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A read of the fault memory has completed.
    /// </summary>
    public delegate void ReadFpsCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
