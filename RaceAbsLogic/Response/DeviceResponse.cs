using System;

namespace RaceAbsLogic.Response
{
    /// <summary>
    /// The unit's answer to one request, from its response service id on.
    /// </summary>
    public class DeviceResponse
    {
        private const byte NegativeResponseId = 0x7F;

        public DeviceResponse(byte[] data)
        {
            Data = data;
            IsPositiveResponse = data.Length == 0 || data[0] != NegativeResponseId;
            Response_Info = IsPositiveResponse
                ? BitConverter.ToString(data)
                : string.Format("Service 0x{0:X2} refused with response code 0x{1:X2}",
                    data.Length > 1 ? data[1] : 0, data.Length > 2 ? data[2] : 0);
        }

        public byte[] Data { get; }

        /// <summary>False when the unit refused the request (0x7F, service id, response code).</summary>
        public bool IsPositiveResponse { get; }

        /// <summary>The answer as text: its bytes, or what was refused and why.</summary>
        public string Response_Info { get; }
    }
}
