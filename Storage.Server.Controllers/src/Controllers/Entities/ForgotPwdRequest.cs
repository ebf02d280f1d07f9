/*
 * Holds only the Login string for a forgot-password request.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class ForgotPwdRequest
{
	public string Login { get; set; }
}
