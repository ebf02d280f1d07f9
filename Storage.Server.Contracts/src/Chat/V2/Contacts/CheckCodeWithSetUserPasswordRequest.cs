/*
 * Phone, code, device, application and two password fields for checking a code while setting a
 * user password.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class CheckCodeWithSetUserPasswordRequest
    {
       
        [DataMember]
        public string Phone { get; set; }
        [DataMember]
        public string Code { get; set; }
        [DataMember]
        public string DeviceId { get; set; }
        [DataMember]
        public string DeviceDescription { get; set; }
        [DataMember]
        public string UserPassword { get; set; }
        [DataMember]
        public string CryptedPassword { get; set; }
        [DataMember]
        public string Application { get; set; }
    }
}
