/*
 * Per-id results of a bulk forgot-password request, held as ForgotPwdResult items.
 */
namespace Storage.Server.Controllers.Models.V2.Authentication;

public class BulkForgotPwdResponse
{
    public List<ForgotPwdResult>? Results { get; set; }
}
