/*
 * Holds one employee for an export package: login, names, contact data, tenant, status and
 * culture. Login, Name and Email are the only non-nullable strings, and of these only Login is
 * initialized, with null!. Most other text fields are nullable.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>
/// Export-package projection of an employee.
/// </summary>
public sealed class ExportUserInfo
{
    public string? ExternalId { get; set; }
    public string Login { get; set; } = null!;
    public string Name { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? MiddleName { get; set; }
    public string? Phone { get; set; }

    public DateTime? BirthDate { get; set; }

    public string Email { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }

    public string? PasswordHash { get; set; }

    public int Tenant { get; set; }
    public string? Position { get; set; }
    public string? Location { get; set; }
    public SexExport? Sex { get; set; }

    public string? Contacts { get; set; }

    public EmployeeStatus Status { get; set; }
    public string? Culture { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        // Joins ExternalId, Login and Email into one label. A null ExternalId prints as empty, so
        // Login u1 and Email m1 give "ExternalId:;Login:u1;Email:m1".
        return $"ExternalId:{ExternalId};Login:{Login};Email:{Email}";
    }
}
