using System.Globalization;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Compares a stored contact and its position with the incoming directory data of the same user.
/// An empty list means nothing the sync writes has changed.
/// </summary>
public static class LdapUserChanges
{
    /// <summary>
    /// Lists the fields whose incoming value differs from the stored one; null and empty text
    /// count as equal. The phone is compared only when the request overwrites it.
    /// </summary>
    public static List<LdapSyncAttributeChange> Compute(Contact dbContact, string? currentPosition,
        AddAdminUserRequest incoming)
    {
        ArgumentNullException.ThrowIfNull(dbContact);
        ArgumentNullException.ThrowIfNull(incoming);

        var changes = new List<LdapSyncAttributeChange>();
        Add(changes, "surname", dbContact.Surname, incoming.Surname);
        Add(changes, "firstName", dbContact.FirstName, incoming.FirstName);
        Add(changes, "middleName", dbContact.MiddleName, incoming.MiddleName);
        Add(changes, "email", dbContact.Email, incoming.Email);
        Add(changes, "login", dbContact.Login, incoming.LoginLdap ?? incoming.Login);
        Add(changes, "department", dbContact.Department, incoming.Department);
        Add(changes, "address", dbContact.Address, incoming.Address);
        Add(changes, "notes", dbContact.Notes, incoming.Notes);
        Add(changes, "birthDate",
            dbContact.BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            incoming.BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (incoming.ShouldUpdatePhone)
        {
            Add(changes, "phone", dbContact.PhoneNumber?.NormalizePhoneForComparison(),
                incoming.Phone?.NormalizePhoneForComparison());
        }

        Add(changes, "position", currentPosition, incoming.Position);
        return changes;
    }

    private static void Add(List<LdapSyncAttributeChange> changes, string attribute, string? oldValue,
        string? newValue)
    {
        var oldText = oldValue ?? string.Empty;
        var newText = newValue ?? string.Empty;
        if (!string.Equals(oldText, newText, StringComparison.Ordinal))
        {
            changes.Add(new LdapSyncAttributeChange { Attribute = attribute, Old = oldText, New = newText });
        }
    }
}
