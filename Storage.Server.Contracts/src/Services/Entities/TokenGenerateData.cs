/*
 * Carries a user id, login and Jid, plus an optional numeric DeviceId and a DeviceUuid string.
 */
namespace Storage.Server.Contracts.Services.Entities
{
    public sealed class TokenGenerateData
    {
        public long UserId { get; set; }
        public string Login { get; set; }
        public string Jid { get; set; }
        public long? DeviceId { get; set; }
        public string DeviceUuid { get; set; }
    }
}
