namespace RaceAbsModel.DeviceService
{
    /// <summary>
    /// The CAN interfaces the program can talk through.
    /// </summary>
    public static class DeviceTypes
    {
        public enum DeviceType
        {
            MSA_TT,
            PEAK,
            Kvaser,
            PCanUsb,
            OldMSA_BOX
        }
    }
}
