using System;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The communication state changed.
    /// </summary>
    public class DeviceStateArgs : EventArgs
    {
        public DeviceStateArgs(CommunicationState deviceStateObj)
        {
            DeviceStateObj = deviceStateObj;
        }

        /// <summary>The new state.</summary>
        public CommunicationState DeviceStateObj { get; }
    }
}
