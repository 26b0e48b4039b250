using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A test request has completed.
    /// </summary>
    public delegate void TestingParameterCompletedEventHandler(object sender, AbsCompletedEventArgs<MemoryObj> e);
}
