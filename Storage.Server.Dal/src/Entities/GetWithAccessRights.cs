/*
 * Holds only an optional User; the class is not sealed, so types may derive from it.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Entities;

public class GetWithAccessRights
{
    public User? User { get; set; }
}
