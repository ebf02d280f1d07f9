/*
 * Holds an owner's id, first name, surname, email and password.
 */
namespace Storage.Server.Contracts.Entities;

public sealed class CustomerOwnerModel
{
    public long Id { get; set; }
    public string FirstName { get; set; }
    public string Surname { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
}
