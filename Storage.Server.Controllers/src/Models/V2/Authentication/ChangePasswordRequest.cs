/*
 * New password and its confirmation, a reset flag and the target user id; both password strings
 * may be null.
 */
namespace Storage.Server.Controllers.Models.V2.Authentication;

public sealed class ChangePasswordRequest
{
    public string? NewPassword { get; set; }
    public string? ConfirmPassword { get; set; }
    public bool IsPasswordReset { get; set; }
    public long UserId { get; set; }
}
