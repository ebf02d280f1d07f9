/*
 * Outcome for one user: its id and a success flag.
 */
namespace Storage.Server.Controllers.Models.V2.Authentication;

public class ForgotPwdResult
{
    public long Id { get; set; }

    public bool IsSuccess { get; set; }
}
