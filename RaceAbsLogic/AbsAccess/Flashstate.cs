namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// Flashing the unit.
    /// </summary>
    public class Flashstate : State
    {
        public Flashstate(AbsAccessManager access) : base(access, "flash")
        {
        }
    }
}
