/*
 * Holds only the Code string sent for an invite registration.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers.Entities;

public class InviteRegisterRequest
{
	public string Code { get; set; }
}
