/*
 * Selects which user field UserDataExists checks, including a login-and-email combination.
 */
namespace Storage.Server.Controllers.Controllers.Entities
{
  public enum ExistField
  {
    Login,
    Email,
    Phone,
    LoginAndEmail
  }
}
