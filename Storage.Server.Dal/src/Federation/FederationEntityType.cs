namespace Storage.Server.Dal.Federation;

/// <summary>
/// Тип сущности, участвующей в федерации.
/// </summary>
public enum FederationEntityType : short
{
    /// <summary>
    /// The enum is backed by short. Keep the existing numbers when adding members.
    /// </summary>
    User = 1,
    Role = 2,
    Customer = 3,
    Membership = 4,
    Acl = 5,
    Contact = 6
}
