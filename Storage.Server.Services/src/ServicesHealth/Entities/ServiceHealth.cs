namespace Storage.Server.Services.ServicesHealth.Entities;

/// <summary>
/// Health of one outside service the server depends on (document server, LDAP, mail, modules).
/// </summary>
public sealed class ServiceHealth
{
    /// <summary>
    /// Kind of service.
    /// </summary>
    public ServiceType Type { get; set; }

    /// <summary>
    /// Name or address of the service.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The service answered as expected.
    /// </summary>
    public bool Health { get; set; }
}
