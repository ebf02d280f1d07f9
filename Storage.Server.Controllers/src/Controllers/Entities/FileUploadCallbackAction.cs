/*
 * An action with an integer Type. Under Newtonsoft.Json, UserId is read from the JSON key userid.
 */
using Newtonsoft.Json;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class FileUploadCallbackAction
{
	public int Type { get; set; }

	[JsonProperty("userid")]
	public string UserId { get; set; }
}
