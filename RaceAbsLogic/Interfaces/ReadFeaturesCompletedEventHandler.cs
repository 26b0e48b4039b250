using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A read of the unit's features has completed.
    /// </summary>
    public delegate void ReadFeaturesCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
