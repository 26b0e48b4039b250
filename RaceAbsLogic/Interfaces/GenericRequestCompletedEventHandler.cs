using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A generic request has completed.
    /// </summary>
    public delegate void GenericRequestCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
