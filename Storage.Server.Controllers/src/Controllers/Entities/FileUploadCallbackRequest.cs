/*
 * Body of a file upload callback. It holds an integer status, a key, file and changes URLs, and a
 * history of changes, each naming a user id. It also holds user id strings, a list of
 * FileUploadCallbackAction entries and a token. The nested classes exist only to give History its
 * shape.
 */
using System.ComponentModel.DataAnnotations;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class FileUploadCallbackRequest
{
	public int Status { get; set; }

	public string Key { get; set; }

    public string Url { get; set; }

	public string ChangesUrl { get; set; }
	
	public FileUploadCallbackHistory History { get; set; }
	
	public string[] Users { get; set; }

    public List<FileUploadCallbackAction> Actions { get; set; }
	
	public string Token { get; set; }
}

public sealed class FileUploadCallbackHistory
{
	public FileUploadCallbackChange[] Changes { get; set; }
}

public sealed class FileUploadCallbackChange
{
	public FileUploadCallbackUser User { get; set; }
}

public sealed class FileUploadCallbackUser
{
	public string Id { get; set; }
}
