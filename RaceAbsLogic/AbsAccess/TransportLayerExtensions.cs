using RaceAbsLogic.Transport;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// What the flasher asks of a state's transport layer.
    /// </summary>
    public static class TransportLayerExtensions
    {
        /// <summary>
        /// Drops the consecutive frames still pending from an interrupted exchange; true when the
        /// channel is usable.
        /// </summary>
        public static bool FlushPendingCFFrames(this IDiagnosticChannel channel)
        {
            return channel.Flush();
        }
    }
}
