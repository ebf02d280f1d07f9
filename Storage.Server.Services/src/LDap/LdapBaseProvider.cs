using System.Collections.Generic;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.LDap;

/// <summary>
/// A directory server of one kind (see <see cref="LdapType"/>): signs users in and lists them as
/// contacts.
/// </summary>
public abstract class LdapBaseProvider
{
    protected LdapBaseProvider(LdapSettings settings)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// The directory server this provider talks to.
    /// </summary>
    public LdapSettings Settings { get; }

    /// <summary>
    /// Checks the login and password against the directory; the user's contact when they match,
    /// otherwise null.
    /// </summary>
    public abstract Contact Auth(string user, string password);

    /// <summary>
    /// Every user of the directory as a contact.
    /// </summary>
    public abstract List<Contact> GetAllUsers();
}
