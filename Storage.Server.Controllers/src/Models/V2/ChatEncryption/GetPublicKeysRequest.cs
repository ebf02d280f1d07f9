/*
 * Data-contract request body holding one serialized member, the string array Jids.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Controllers.Models.V2.ChatEncryption
{
    [DataContract]
    public class GetPublicKeysRequest
    {
        [DataMember]
        public string[] Jids { get; set; }
    }
}
