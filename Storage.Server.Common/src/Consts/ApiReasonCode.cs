namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of permission roles, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public static class ApiReasonCode
    {
        /// <summary>A required value is empty.</summary>
        public const int EmptyParameter = 51012;

        /// <summary>The object does not exist.</summary>
        public const int ObjectNotFound = 51001;

        /// <summary>The current user has no right to the operation.</summary>
        public const int NoRights = 51006;

        /// <summary>A value is not valid.</summary>
        public const int IncorrectParameter = 51027;

        /// <summary>A value is longer than 255 characters.</summary>
        public const int FieldMax255 = 51028;

        /// <summary>The object is in use or exists.</summary>
        public const int Duplicate = 51029;
    }
}
