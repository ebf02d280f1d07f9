/*
 * Carries the outcome of an S3 connection test: one flag per check, an overall success flag and
 * the error messages.
 */
namespace Storage.Server.Services.Impl.FileStorages.Validation.Entities;

public sealed class TestConnectionS3Result
{
	public bool IsSuccess { get; set; }
	public bool AuthenticationSuccess { get; set; }
	public bool BucketExists { get; set; }
	public bool WritePermission { get; set; }
	public bool ReadPermission { get; set; }

	public List<string> Errors { get; set; } = new();
}
