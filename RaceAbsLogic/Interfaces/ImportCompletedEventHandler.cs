using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// An import into the unit has completed.
    /// </summary>
    public delegate void ImportCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
