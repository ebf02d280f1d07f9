namespace Storage.Server.ChatServer.Services;

/// <summary>
/// Processing Response
/// </summary>
public sealed class ProcessingResponse
{
    /// <summary>
    /// Token
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Request id
    /// </summary>
    public string? Id { get; set; }

    /// <summary>
    /// Result
    /// </summary>
    public byte[]? Bytes { get; set; }

    /// <summary>
    /// Response status
    /// </summary>
    public ResponseStatus Status { get; set; }
}

/// <summary>
/// Response codes
/// </summary>
public enum ResponseStatus
{
    /// <summary>
    /// Unknown
    /// </summary>
    Unknown,

    /// <summary>
    /// OK
    /// </summary>
    Ok = 200,

    /// <summary>
    /// InternalServerError
    /// </summary>
    InternalServerError = 500,

    /// <summary>
    /// Use Handshaking for backward compatibility
    /// </summary>
    [Obsolete("Use Status200OK")]
    Handshaking = Ok,

    /// <summary>
    /// Bad request
    /// </summary>
    BadRequest = 400,

    /// <summary>
    /// Not found
    /// </summary>
    NotFound = 404
}
