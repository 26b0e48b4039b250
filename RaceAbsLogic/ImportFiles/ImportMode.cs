namespace RaceAbsLogic.ImportFiles
{
    /// <summary>
    /// What loading a parameter file does.
    /// </summary>
    public enum ImportMode
    {
        /// <summary>Writes the file's values to the unit.</summary>
        Import,

        /// <summary>Checks that the unit holds the values of the delivered file.</summary>
        DeliveryCheck,

        /// <summary>Checks the values of the file's application pages against their definitions' limits and converters.</summary>
        ParameterCheck
    }
}
