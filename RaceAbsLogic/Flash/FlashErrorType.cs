namespace RaceAbsLogic.Flash
{
    /// <summary>
    /// Why a flash step failed.
    /// </summary>
    public enum FlashErrorType
    {
        /// <summary>
        /// The unit did not answer.
        /// </summary>
        No_Resp,

        /// <summary>
        /// The unit answered with a negative response.
        /// </summary>
        Neg_Resp
    }
}
