/*
 * Enum with four values: Login, Email, Phone, and LoginAndEmail.
 */
namespace Storage.Server.Controllers.Controllers.V2;

public enum ExistField
{
    Login,
    Email,
    Phone,
    LoginAndEmail
}
