/*
 * Holds a link Uid string and the Password sent with it.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class ValidateLinkRequest
{
    public string Uid { get; set; }

	public string Password { get; set; }
}
