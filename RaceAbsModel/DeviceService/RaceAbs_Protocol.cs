namespace RaceAbsModel.DeviceService
{
    /// <summary>
    /// The protocols and products the program knows. The order is part of the meaning: the code
    /// compares with <c>&gt;=</c> and <c>&gt;</c>. The units that are not RaceAbs units come first,
    /// up to <see cref="NOT_RACEABS"/>; then the protocol families up to <see cref="ASAM"/>, above
    /// which the parameter files, the terminal and the layouts are offered; then the UDS family
    /// (<see cref="UDS"/>, <see cref="FpsUds"/>) and the connections over CAN and TCP; last the
    /// three products of the chooser, which open the CAN interface dialog.
    /// </summary>
    public enum RaceAbs_Protocol
    {
        /// <summary>No protocol chosen yet.</summary>
        None = 0,

        /// <summary>A unit whose protocol was not recognised.</summary>
        Unknown,

        KWP1281,

        /// <summary>Fault memory in the KWP layout (.fps files).</summary>
        FpsKwp,

        /// <summary>KWP2000 (ISO 14230) on CAN: the ABS M4 unit.</summary>
        KWP,

        /// <summary>Upper bound of the units that are not RaceAbs units.</summary>
        NOT_RACEABS,

        Abs_Diag,
        MIC,
        MIC1,
        ABS3,
        ISOBUS,
        K_CAN,

        /// <summary>Lower bound of the protocols that offer parameter files, terminal and layouts.</summary>
        ASAM,

        /// <summary>UDS (ISO 14229).</summary>
        UDS,

        /// <summary>Fault memory in the UDS layout (diagnostic error XML files).</summary>
        FpsUds,

        RaceAbsI,
        RaceAbsII,

        /// <summary>UDS on CAN with security access: the ABS unit.</summary>
        CAN,

        /// <summary>UDS over TCP: the EBS unit.</summary>
        TCP,

        /// <summary>Chooser: ABS.</summary>
        RaceAbs,

        /// <summary>Chooser: ABS M4.</summary>
        RaceAbsM4,

        /// <summary>Chooser: EBS.</summary>
        EBS
    }
}
