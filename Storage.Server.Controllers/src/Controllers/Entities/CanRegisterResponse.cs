/*
 * Response that pairs an IP address string with the IsWhiteIp boolean flag.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class CanRegisterResponse
{
	public string Ip { get; set; }

	public bool IsWhiteIp {  get; set; }
}
