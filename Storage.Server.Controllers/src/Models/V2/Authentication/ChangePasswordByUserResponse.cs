/*
 * Wraps the ChangePasswordStatus outcome of a password change.
 */
using Storage.Server.Services.Auth.Entities;

namespace Storage.Server.Controllers.Models.V2.Authentication;

public sealed class ChangePasswordByUserResponse
{
    public ChangePasswordStatus Status { get; set; }
}
