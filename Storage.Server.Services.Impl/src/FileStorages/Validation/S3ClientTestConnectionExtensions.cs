/*
 * Extension methods on an S3 client, each running one probe: listing buckets, matching a bucket
 * name, writing and deleting a test object, or listing one object. Each probe turns any exception
 * into false instead of throwing. Only the write probe logs its exception. A null client fails
 * with ArgumentNullException rather than returning false.
 */
using Amazon.S3;
using Amazon.S3.Model;

using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.FileStorages.Validation;

public static class S3ClientTestConnectionExtensions
{

	public static async Task<bool> TestAuthenticationAsync(this IAmazonS3 client)
	{
		ArgumentNullException.ThrowIfNull(client);

		try
		{
			await client.ListBucketsAsync().ConfigureAwait(false);
			return true;
		}
		catch
		{
			return false;
		}
	}

	public static async Task<bool> TestBucketExistsAsync(this IAmazonS3 client, string bucketName)
	{
		ArgumentNullException.ThrowIfNull(client);

		try
		{
			var buckets = await client.ListBucketsAsync().ConfigureAwait(false);
			// This is an exact, case-sensitive name match against the listed buckets, so a null or
			// differently cased bucketName gives false.
			return buckets.Buckets.Any(b => b.BucketName == bucketName);
		}
		catch
		{
			return false;
		}
	}

	public static async Task<bool> TestWritePermissionAsync(this IAmazonS3 client, string bucketName,
		ILogger logger)
	{
		ArgumentNullException.ThrowIfNull(client);

		try
		{
			// The GUID in the key keeps concurrent tests from colliding with each other or with
			// existing objects.
			var testKey = $"test-write-{Guid.NewGuid()}.txt";

			using (var ms =
			       new MemoryStream(System.Text.Encoding.UTF8.GetBytes("test")))
			{
				var putRequest = new PutObjectRequest
				{
					BucketName = bucketName,
					Key = testKey,
					InputStream = ms,
					ContentType = "text/plain",
					UseChunkEncoding = false
				};

				await client.PutObjectAsync(putRequest).ConfigureAwait(false);
			}

			// The delete runs after the upload stream is disposed; if the delete fails, the probe
			// reports false even though the write itself succeeded.
			await client.DeleteObjectAsync(bucketName, testKey).ConfigureAwait(false);

			return true;
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Can not write file: {BucketName} {ExceptionMessage}", bucketName, ex.Message);
			return false;
		}
	}

	public static async Task<bool> TestReadPermissionAsync(this IAmazonS3 client, string bucketName)
	{
		ArgumentNullException.ThrowIfNull(client);

		try
		{
			// MaxKeys 1 keeps the listing minimal. An empty bucket still counts as readable,
			// because only an exception means failure.
			var listRequest = new ListObjectsV2Request
			{
				BucketName = bucketName,
				MaxKeys = 1
			};

			await client.ListObjectsV2Async(listRequest).ConfigureAwait(false);

			return true;
		}
		catch
		{
			return false;
		}
	}
}
