using RaceAbsModel.Devices;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// The diagnostic session the unit is in after a session change.
    /// </summary>
    public class SessionState
    {
        public SessionState(Session_Control_Type ownerType)
        {
            OwnerType = ownerType;
        }

        /// <summary>The session type that owns the unit's session now.</summary>
        public Session_Control_Type OwnerType { get; }
    }
}
