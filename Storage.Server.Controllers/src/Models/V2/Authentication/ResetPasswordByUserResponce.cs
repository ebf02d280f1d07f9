/*
 * Response carrying one nullable Url string for a password reset.
 */
namespace Storage.Server.Controllers.Models.V2.Authentication;

public sealed class ResetPasswordByUserResponce
{
    public string? Url { get; set; }
}
