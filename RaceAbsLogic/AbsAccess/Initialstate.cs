namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// Connecting to the unit.
    /// </summary>
    public class Initialstate : State
    {
        public Initialstate(AbsAccessManager access) : base(access, "initial")
        {
        }
    }
}
