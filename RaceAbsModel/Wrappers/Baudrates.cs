namespace RaceAbsModel.Wrappers
{
    /// <summary>
    /// CAN baud rates, valued in bit/s.
    /// </summary>
    public enum Baudrates
    {
        _500k = 500000,
        _1M = 1000000
    }
}
