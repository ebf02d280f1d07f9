/*
 * A domain name string with an id that may be null.
 */
using Storage.Server.Dal.Emails;

namespace Storage.Server.Controllers.Controllers.Entities;

public class CustomDomainModel
{
    public long? Id { get; set; }

    public string Domain { get; set; }
}
