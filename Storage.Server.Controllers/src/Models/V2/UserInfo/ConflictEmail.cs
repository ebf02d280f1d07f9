/*
 * Email entry paired with the Id and name of the user who holds it.
 */
namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    public sealed class ConflictEmail
    {
        public string Email { get; set; }

        public long UserId { get; set; }

        public string UserName { get; set; }
    }
}
