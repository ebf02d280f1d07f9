/*
 * Password reset target given as an optional user id, email and additional email.
 */
namespace Storage.Server.Controllers.Models.V2.Authentication;

public sealed class ResetPasswordRequest
{
    public long? UserId { get; set; }

    public string? Email { get; set; }

    public string? AdditionalEmail { get; set; }
}
