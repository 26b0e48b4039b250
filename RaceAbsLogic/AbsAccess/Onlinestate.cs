namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// Connected to the unit, in session.
    /// </summary>
    public class Onlinestate : State
    {
        public Onlinestate(AbsAccessManager access) : base(access, "online")
        {
        }
    }
}
