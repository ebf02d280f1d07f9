namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Application error codes of user import, sent as the ErrorCodes of an ApiException; the client
    /// shows its own localized text for each.
    /// </summary>
    public enum ExceptionApi
    {
        /// <summary>The import session does not exist.</summary>
        UserImportSessionNotFound = 55050,

        /// <summary>The import session has expired.</summary>
        UserImportSessionExpired = 55051,

        /// <summary>The import session belongs to another user.</summary>
        UserImportSessionForbidden = 55052,

        /// <summary>The import was already confirmed.</summary>
        UserImportAlreadyConfirmed = 55053,

        /// <summary>The import operation has expired.</summary>
        UserImportOperationExpired = 55054,

        /// <summary>The import operation data is damaged.</summary>
        UserImportOperationCorrupted = 55055,

        /// <summary>The file is empty.</summary>
        UserImportFileEmpty = 55056,

        /// <summary>The file is too large.</summary>
        UserImportFileTooLarge = 55057,

        /// <summary>The file type is not supported.</summary>
        UserImportInvalidFileType = 55058
    }
}
