using System;

namespace RaceAbsLogic.Transport
{
    /// <summary>
    /// Picks the unit's answer to a request out of the messages a channel receives.
    /// </summary>
    internal static class ResponseWait
    {
        /// <summary>How long the unit may take after it answered "response pending" (P2* of ISO 14229).</summary>
        internal const int PendingTimeoutMs = 5000;

        private const byte NegativeResponse = 0x7F;
        private const byte ResponsePending = 0x78;

        /// <summary>
        /// Receives messages until the positive response to <paramref name="request"/> arrives and
        /// returns it. A "response pending" moves the deadline on; a negative response throws; other
        /// messages are left aside. <paramref name="receive"/> returns the next message and throws
        /// <see cref="TimeoutException"/> when none arrives before the deadline it is given.
        /// </summary>
        internal static byte[] Await(byte[] request, int timeoutMs, Func<DateTime, byte[]> receive)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                byte[] response = receive(deadline);
                if (response.Length >= 3 && response[0] == NegativeResponse && response[1] == request[0])
                {
                    if (response[2] != ResponsePending)
                    {
                        throw new NegativeResponseException(response[1], response[2]);
                    }

                    deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(timeoutMs, PendingTimeoutMs));
                }
                else if (response.Length > 0 && response[0] == (byte)(request[0] + 0x40))
                {
                    return response;
                }
            }
        }

        /// <summary>Milliseconds left until the deadline; throws <see cref="TimeoutException"/> when it has passed.</summary>
        internal static int Remaining(DateTime deadline)
        {
            double left = (deadline - DateTime.UtcNow).TotalMilliseconds;
            if (left <= 0)
            {
                throw new TimeoutException("The unit did not answer in time.");
            }

            return (int)Math.Ceiling(left);
        }
    }
}
