namespace Storage.Server.Services.Impl.Confirms;

/// <summary>
/// What a registration by invitation needs to know about the invitation's code.
/// </summary>
public sealed class InvitationApplyData
{
    public string Code { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Organisation the new user joins.
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// False when the invitation was switched off or has expired.
    /// </summary>
    public bool IsActive { get; set; }

    public DateTime? Expired { get; set; }
}
