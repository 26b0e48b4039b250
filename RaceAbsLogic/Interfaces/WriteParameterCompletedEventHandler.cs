using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A parameter write has completed.
    /// </summary>
    public delegate void WriteParameterCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
