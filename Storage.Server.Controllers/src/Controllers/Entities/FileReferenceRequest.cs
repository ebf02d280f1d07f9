/*
 * Describes a file reference with a link, a path and a DirectUrl flag. It also holds nested data:
 * an instance id, and a key made of a file name and a user address string.
 */
using System.ComponentModel.DataAnnotations;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class FileReferenceRequest
{
    public string Link { get; set; }
    public string Path { get; set; }

	public bool DirectUrl { get; set; }

    public FileReferenceData ReferenceData { get; set; }
}

public sealed class FileReferenceData
{
	public string InstanceId { get; set; }

    public FileReferenceDataKey FileKey { get; set; }
}

public sealed class FileReferenceDataKey
{
	public string FileName { get; set; }

    public string UserAddress { get; set; }
}
