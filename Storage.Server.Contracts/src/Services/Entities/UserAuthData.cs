/*
 * Holds a user's id, login and Jid, with user state and type kept as raw integers.
 */
namespace Storage.Server.Contracts.Services.Entities
{
    public class UserAuthData
    {
        public long Id { get; set; }
        public int UserState { get; set; }
        public int Type { get; set; }
        public string Login { get; set; }
        public string Jid { get; set; }
    }
}
