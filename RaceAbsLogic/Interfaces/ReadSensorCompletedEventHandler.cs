using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A sensor read has completed.
    /// </summary>
    public delegate void ReadSensorCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
