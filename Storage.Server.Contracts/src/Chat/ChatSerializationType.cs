/*
 * Serialization format choices, data-contract serializable; Undefined, value zero, is the default.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatSerializationType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        Json,

        [EnumMember]
        ExtendedJson
    }
}
