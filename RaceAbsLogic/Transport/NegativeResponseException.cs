using System;

namespace RaceAbsLogic.Transport
{
    /// <summary>
    /// The unit answered a request with a negative response (0x7F, service id, response code).
    /// </summary>
    public class NegativeResponseException : Exception
    {
        public NegativeResponseException(byte serviceId, byte responseCode)
            : base(string.Format("The unit refused service 0x{0:X2} with response code 0x{1:X2}.", serviceId, responseCode))
        {
            ServiceId = serviceId;
            ResponseCode = responseCode;
        }

        public byte ServiceId { get; }

        public byte ResponseCode { get; }
    }
}
