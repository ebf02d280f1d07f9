namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of access policies, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ServiceErrorCode
    {
        /// <summary>A required field is empty.</summary>
        SomeFieldRequired = 51012,

        /// <summary>The policy does not exist.</summary>
        AccessPolicyNotFound = 55037,

        /// <summary>A policy with the name exists.</summary>
        AccessPolicyWithThisNameAlreadyExists = 55038
    }
}
