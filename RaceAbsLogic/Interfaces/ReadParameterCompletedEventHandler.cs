using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A parameter read has completed.
    /// </summary>
    public delegate void ReadParameterCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
