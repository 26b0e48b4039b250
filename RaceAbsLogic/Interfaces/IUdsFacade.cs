namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// What the UDS facades add to <see cref="IFacade"/>.
    /// </summary>
    public interface IUdsFacade : IFacade
    {
        /// <summary>Drops what is left of an interrupted exchange; true when the channel is usable.</summary>
        bool FlushChannel();
    }
}
