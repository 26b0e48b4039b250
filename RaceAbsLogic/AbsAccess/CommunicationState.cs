using System.ComponentModel;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The state of the communication with the unit. The first five values are fixed: the device
    /// state view shows the value as the index of its traffic light and acts on 1, 3 and 4.
    /// </summary>
    public enum CommunicationState
    {
        [Description("Communication error")]
        Error = 0,

        /// <summary>Connected, in session: the state a good connection raises.</summary>
        [Description("Online")]
        Online = 1,

        [Description("Trying to connect")]
        TryToConnect = 2,

        /// <summary>The user asked to go online: the connection is closed and made again.</summary>
        [Description("Going online")]
        OnlineStart = 3,

        /// <summary>No unit: the offline mock-up device answers.</summary>
        [Description("Offline")]
        Offline = 4,

        [Description("Busy")]
        Busy,

        [Description("Observing")]
        Observe,

        [Description("Flashing")]
        Flashing,

        [Description("Releasing pressure")]
        ReleasePressure,

        [Description("Application loaded")]
        ApplicationLoaded,

        [Description("Sensor mode blocked")]
        BlockSensorMode
    }
}
