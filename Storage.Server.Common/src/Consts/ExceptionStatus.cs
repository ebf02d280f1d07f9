namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Statuses of e-mail folder errors; each is the HTTP status the error is answered with.
    /// </summary>
    public static class ExceptionStatus
    {
        public const ApiStatusCode BadRequest = ApiStatusCode.BadRequest;

        public const ApiStatusCode Forbidden = ApiStatusCode.Forbidden;

        public const ApiStatusCode NotFound = ApiStatusCode.NotFound;

        /// <summary>The e-mail folder (or its mailbox) does not exist.</summary>
        public const ApiStatusCode EmailFolderNotFound = ApiStatusCode.NotFound;

        /// <summary>A folder with the name exists.</summary>
        public const ApiStatusCode EmailFolderExists = ApiStatusCode.Conflict;

        /// <summary>The folder may not be changed in its state.</summary>
        public const ApiStatusCode EmailFolderProhibitedStatus = ApiStatusCode.NotAcceptable;

        /// <summary>The operation needs the mail server integration.</summary>
        public const ApiStatusCode EmailFolderRequireIntegrateWithEmailServer = ApiStatusCode.BadRequest;
    }
}
