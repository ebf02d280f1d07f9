namespace Storage.Server.Services.Documents;

/// <summary>
///     Error codes
/// </summary>
public enum ErrorCode
{
    /// <summary>
    /// Every code is negative, so it can never collide with a valid id or count.
    /// </summary>
    VkeyUserCountExceed = -22,
    VkeyKeyExpire = -21,
    VkeyEncrypt = -20,
    /// <summary>
    /// Upload limit errors, kept apart from the conversion codes.
    /// </summary>
    UploadCountFiles = -11,
    UploadExtension = -10,
    UploadContentLength = -9,
    Vkey = -8,
    /// <summary>Database error (004 DocumentService.Operations of another version; the free value between Vkey and TaskQueue).</summary>
    Database = -7,
    TaskQueue = -6,
    ConvertPassword = -5,
    ConvertDownload = -4,
    Convert = -3,
    ConvertTimeout = -2,
    Unknown = -1
}
