/*
 * Request body holding nothing but a Login string.
 */
namespace Storage.Server.Controllers.Controllers.V2;

public class ForgotPwdRequest
{
    public string Login { get; set; }
}
