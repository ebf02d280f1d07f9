namespace Storage.Server.Services.Impl.Confirms;

/// <summary>
/// An invitation link of an organisation: the code a new user registers with, its name, its
/// expiry and whether it may still be used.
/// </summary>
public sealed class InvitationData
{
    /// <summary>
    /// Code of the invitation; set by the service when the invitation is created.
    /// </summary>
    public string Code { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// UTC time after which the invitation can't be used; null for no expiry.
    /// </summary>
    public DateTime? Expired { get; set; }

    /// <summary>
    /// An invitation switched off stays listed but can't be used to register.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Organisation the invited users join; the organisation of the user who created it.
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Id of the user who created the invitation.
    /// </summary>
    public long CreatedBy { get; set; }
}
