namespace Storage.Server.Contracts.Chat.V2.Users;

/// <summary>
/// A confirmation a user still has open (for example a new e-mail address waiting to be
/// confirmed): the request's name key as Type and its value.
/// </summary>
public sealed class NotApproved
{
    public long UserId { get; set; }

    /// <summary>
    /// Name key of the confirmation request.
    /// </summary>
    public string Type { get; set; }

    public string Value { get; set; }
}
