/*
 * Data-contract request body whose one member is an Email string.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Controllers.Controllers.V2;

[DataContract]
public class AddEmailRequest
{
    [DataMember]
    public string Email { get; set; }
}
