namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Error codes of the prohibiting policies store.
    /// </summary>
    public enum ProhibitingPoliciesErrorCodes
    {
        /// <summary> Prohibiting params or policy id that cannot be stored; the code of ApiErrorCode.InvalidProhibitingParams </summary>
        ProhibitingPersistenceError = ApiErrorCode.InvalidProhibitingParams
    }
}
