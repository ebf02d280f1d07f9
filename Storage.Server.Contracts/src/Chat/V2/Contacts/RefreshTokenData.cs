/*
 * Input for refreshing a session: the current and refresh tokens, device and push ids, application
 * type, device description, and client version numbers.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// With [DataContract], DataContractSerializer writes only members marked [DataMember], so a
    /// new property needs the attribute too or it is skipped.
    /// </summary>
    [DataContract]
    public class RefreshTokenData
    {
        [DataMember]
        public string Token { get; set; }
        [DataMember]
        public string RefreshToken { get; set; }
        [DataMember]
        public string DeviceId { get; set; }
        [DataMember]
        public string PushId { get; set; }
        [DataMember]
        public string ApplicationType { get; set; }
        [DataMember]
        public string DeviceDescription { get; set; }
        [DataMember]
        public int LastRequestedVersion { get; set; }
        [DataMember]
        public string CurrentApplicationVersion { get; set; }
        [DataMember]
        public int ClientDbVersion { get; set; }
    }
}
