namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of roles and e-mail, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ApiErrorCodes
    {
        /// <summary>The role does not exist.</summary>
        RoleNotFound = 56001,

        /// <summary>A role can not be its own parent.</summary>
        CanNotSelfParent = 56002,

        /// <summary>The role can not have a parent.</summary>
        CanNotHaveParent = 56003,

        /// <summary>No customer was chosen for the role.</summary>
        ChoseCustomer = 56004,

        /// <summary>The user has no default e-mail address.</summary>
        UserEmail_DefaultNotFound = 54011
    }
}
