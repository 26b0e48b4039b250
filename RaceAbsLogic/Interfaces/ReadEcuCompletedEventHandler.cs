using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A read of the unit's identification has completed.
    /// </summary>
    public delegate void ReadEcuCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
