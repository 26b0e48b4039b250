using System.Threading;
using RaceAbsModel.Devices;

namespace RaceAbsLogic.Transport
{
    /// <summary>
    /// A request/response path to the unit: one diagnostic request out, one response back.
    /// </summary>
    public interface IDiagnosticChannel
    {
        /// <summary>The CAN hardware under the channel.</summary>
        CanHardware CurrentHardware();

        bool IsOpen { get; }

        /// <summary>Connects to the unit; throws when the unit cannot be reached.</summary>
        void Open();

        void Close();

        /// <summary>
        /// Sends a request and returns the unit's positive response, from its response service id
        /// on. Waits out "response pending" answers.
        /// </summary>
        /// <exception cref="NegativeResponseException">The unit refused the request.</exception>
        /// <exception cref="System.TimeoutException">The unit did not answer in time.</exception>
        byte[] Request(byte[] request, int timeoutMs, CancellationToken token);

        /// <summary>Drops what is left of an interrupted exchange; true when the channel is usable.</summary>
        bool Flush();
    }
}
