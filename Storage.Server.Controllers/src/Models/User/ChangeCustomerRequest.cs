/*
 * User ids to reassign to the single customer id given.
 */
namespace Storage.Server.Controllers.Models.User;

public sealed class ChangeCustomerRequest
{
    public List<long>? UserIds { get; set; }

    public int CustomerId { get; set; }
}
