namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The user's level, granted by the licence. Ordered: a higher value may do more.
    /// </summary>
    public enum UserLevel
    {
        /// <summary>No licence: the level a refused licence gives.</summary>
        None = 0,
        Base = 1,
        Author,
        Oem,
        Engineer,
        Developer
    }
}
