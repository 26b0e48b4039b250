namespace RaceAbsModel.Devices
{
    /// <summary>
    /// The diagnostic session a request runs in. <see cref="NONE"/> keeps the current session.
    /// </summary>
    public enum Session_Control_Type
    {
        NONE = 0,

        /// <summary>The unit's default session.</summary>
        Raceflex,

        /// <summary>The extended session for tests and IO control.</summary>
        TEST,

        /// <summary>The extended session, left by stopping the running IO control routine.</summary>
        IOControl_StopRoutine,

        /// <summary>The programming session for flashing.</summary>
        Programming_Session,

        REPROGRAM
    }
}
