using System;
using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// One flash service (request download, transfer data, transfer exit, routine control) has
    /// ended: with the unit's response, with no response (<see cref="Response"/> null), or with an
    /// error.
    /// </summary>
    public class FlashStepCompletedEventArgs : EventArgs
    {
        public FlashStepCompletedEventArgs(DeviceResponse response, Exception error)
        {
            Response = response;
            Error = error;
        }

        public DeviceResponse Response { get; }

        public Exception Error { get; }
    }
}
