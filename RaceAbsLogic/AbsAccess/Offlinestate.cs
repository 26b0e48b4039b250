namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// Offline: the offline mock-up device answers.
    /// </summary>
    public class Offlinestate : State
    {
        public Offlinestate(AbsAccessManager access) : base(access, "offline")
        {
        }
    }
}
