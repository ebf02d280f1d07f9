/*
 * Carries one email string, marked with DataContract and DataMember for data-contract
 * serialization.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers.Entities;

[DataContract]
public class AddEmailRequest
{
	[DataMember]
	public string Email { get; set; }
}
