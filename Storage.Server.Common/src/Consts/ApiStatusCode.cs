namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Status of a failed (or special) API call. The value is the HTTP status code that the error
    /// handling middleware answers with; the names callers use for the same status share its value.
    /// FileLocal, FileScanInProgress and FileDlpDenied are application error codes (the ErrorCodes
    /// slot of an ApiException), not HTTP statuses.
    /// </summary>
    public enum ApiStatusCode
    {
        /// <summary>200</summary>
        Ok = 200,

        /// <summary>202: the request was taken but its result is not ready.</summary>
        AcceptedButNotProcessed = 202,

        /// <summary>204</summary>
        NoContent = 204,

        /// <summary>400: the request is wrong.</summary>
        BadRequest = 400,
        Bad = BadRequest,
        BAD_REQUEST = BadRequest,
        BadRequestObject = BadRequest,
        BadRequestStatusCode = BadRequest,
        Status400 = BadRequest,
        Status400BadRequest = BadRequest,
        StatusBadRequest = BadRequest,
        StatusBadRequest400 = BadRequest,
        _400_BadRequest = BadRequest,
        InvalidParameterW400 = BadRequest,
        ArgumentWrong = BadRequest,
        ERR_INVALID_INPUT = BadRequest,
        FailedValidation = BadRequest,
        IncorrectData = BadRequest,
        IncorrectEntity = BadRequest,
        IncorrectInput = BadRequest,
        IncorrectValue = BadRequest,
        InvalidArgument = BadRequest,
        InvalidData = BadRequest,
        InvalidDataReceived = BadRequest,
        InvalidObject = BadRequest,
        InvalidRequest = BadRequest,
        InvalidValue = BadRequest,
        RequestError = BadRequest,
        Validation = BadRequest,
        ValidationError = BadRequest,
        ValidationFail = BadRequest,
        ValidateError = BadRequest,
        BusinessLogicError = BadRequest,
        IllegalOperation = BadRequest,
        ManyActionCountError = BadRequest,
        FileSizeEquals0 = BadRequest,
        ShareLabel = BadRequest,
        Undefined = BadRequest,
        Error = BadRequest,

        /// <summary>401: not signed in or wrong credentials.</summary>
        Unauthorized = 401,
        Unathorized = Unauthorized,
        Status401Unauthorized = Unauthorized,
        UserUnauthorized = Unauthorized,
        ApiNotAuthorized = Unauthorized,
        AuthError = Unauthorized,
        BadCredentials = Unauthorized,
        LDAP_NotAuthenticated = Unauthorized,
        LDAPNotAuthenthicated = Unauthorized,

        /// <summary>403</summary>
        Forbidden = 403,
        UnauthorizedOperation = Forbidden,

        /// <summary>404</summary>
        NotFound = 404,
        NOT_FOUND = NotFound,
        StatusNotFound = NotFound,
        NotFoundInDb = NotFound,
        DocumentNotFound = NotFound,
        ObjectNotFound = NotFound,
        EntityNotFound = NotFound,
        UserNotFound = NotFound,
        NoData = NotFound,

        /// <summary>405</summary>
        MethodNotAllowed = 405,

        /// <summary>406: the server answers "not acceptable" for a refused access as well.</summary>
        NotAcceptable = 406,
        NOT_ACCEPTABLE = NotAcceptable,
        NotAcceptableStatusCode = NotAcceptable,
        Status406NotAcceptable = NotAcceptable,
        StatusNotAcceptable = NotAcceptable,
        StatusNotAcceptable406 = NotAcceptable,
        _406_NotAcceptable = NotAcceptable,
        AccessDenied = NotAcceptable,
        AccessDeniedException = NotAcceptable,
        AccessDeniedToRead = NotAcceptable,
        AccessDeniedToResource = NotAcceptable,
        AccessDeniedToShare = NotAcceptable,
        AccessDeny = NotAcceptable,
        AccessError = NotAcceptable,
        AccessRightsDenied = NotAcceptable,
        ErrorAccess = NotAcceptable,
        ErrosAccessRights = NotAcceptable,
        LowPermission = NotAcceptable,
        NoEnoughRights = NotAcceptable,
        NoRights = NotAcceptable,
        NotAccessChange = NotAcceptable,
        NotAccessed = NotAcceptable,
        NotAllow = NotAcceptable,
        NotAllowed = NotAcceptable,
        NotApplicable = NotAcceptable,
        NotAvailable = NotAcceptable,
        NotUseRights = NotAcceptable,
        Permission = NotAcceptable,
        PermissionDenide = NotAcceptable,
        PermissionDeny = NotAcceptable,
        Restrict = NotAcceptable,
        UserDoesNotHaveRights = NotAcceptable,
        CustomerSecurityKeyInvalid = NotAcceptable,
        ErrorUserLimit = NotAcceptable,
        UserQuotaExceeded = NotAcceptable,

        /// <summary>409</summary>
        Conflict = 409,
        CONFLICT = Conflict,
        AlreadyExists = Conflict,
        Forbidden409 = Conflict,
        NotUniqueTitle = Conflict,
        InvalidState = Conflict,

        /// <summary>410</summary>
        Gone = 410,

        /// <summary>422</summary>
        UnprocessableEntity = 422,
        Unprocessable = UnprocessableEntity,
        UnprocessableContent = UnprocessableEntity,

        /// <summary>429</summary>
        TooManyRequests = 429,
        Status429TooManyRequests = TooManyRequests,

        /// <summary>500: the server failed.</summary>
        InternalServerError = 500,
        InternalError = InternalServerError,
        InnerError = InternalServerError,
        ServerError = InternalServerError,
        SystemError = InternalServerError,
        ProcessError = InternalServerError,
        UnhandledError = InternalServerError,
        UnknownError = InternalServerError,

        /// <summary>Application error code: the file is still only on the local disk.</summary>
        FileLocal = 53008,

        /// <summary>Application error code: a DLP/antivirus scan of the file is running.</summary>
        FileScanInProgress = 53009,

        /// <summary>Application error code: the DLP policy refuses the file.</summary>
        FileDlpDenied = 53010
    }
}
