namespace RaceAbsLogic.AbsAccess.DataProcess
{
    /// <summary>
    /// Names used to read the unit's features.
    /// </summary>
    public static class FeaturesUtilities
    {
        /// <summary>
        /// The request and segment names of the feature read: <see cref="ReadFeature"/> reads the
        /// feature word into the segment <see cref="Features"/>; <see cref="ReadParameter"/> reads
        /// the parameters of the features present.
        /// </summary>
        public enum AbsReadParameterKeyEnum
        {
            Features,
            ReadParameter,
            ReadFeature
        }
    }
}
