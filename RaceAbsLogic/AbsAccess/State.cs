using RaceAbsLogic.Transport;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// What the access manager is doing with the unit: connecting, online, flashing or offline.
    /// The states are compared by reference with the access manager's state objects.
    /// </summary>
    public abstract class State
    {
        private readonly AbsAccessManager _access;
        private readonly string _name;

        protected State(AbsAccessManager access, string name)
        {
            _access = access;
            _name = name;
        }

        /// <summary>The channel to the unit that the state's requests go through.</summary>
        public IDiagnosticChannel GetTransportLayerObject
        {
            get { return _access.GetConnectedProtocolFacade().GetChannel; }
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
