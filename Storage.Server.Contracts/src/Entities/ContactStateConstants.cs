namespace Storage.Server.Contracts.Entities;

/// <summary>
/// The numbers of <see cref="ContactState"/> as the contact repository writes them into the
/// "State" column and its SQL.
/// </summary>
public static class ContactStateConstants
{
    public const int Deleted = (int)ContactState.Deleted;

    public const int Active = (int)ContactState.Active;
}
