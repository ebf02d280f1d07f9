namespace Storage.Server.Dal.Profile.Entities;

/// <summary>
/// Whether a user's contact e-mail is confirmed ("IsConfirmed" of the contact). The other names
/// are the ones other pieces of the code use for the same two states.
/// </summary>
public enum EmailActivationStatus
{
    NotConfirmed = 0,
    EmailNotConfirmed = NotConfirmed,
    Unconfirmed = NotConfirmed,
    NonConrirmed = NotConfirmed,
    Confirmed = 1,
    EmailConfirmed = Confirmed
}
