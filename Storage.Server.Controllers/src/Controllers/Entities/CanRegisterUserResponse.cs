/*
 * Response that holds only the IsCanAddUser boolean flag.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class CanRegisterUserResponse
{
	public bool IsCanAddUser { get; set; }
}
