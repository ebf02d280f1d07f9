/*
 * Validates S3 and file system storage configurations into a result carrying a validity flag and
 * the names of failing entries. For S3 it checks the required strings and the URL, then runs a
 * live connection test even when fields have already failed. A failed test adds a TestConnection
 * entry. The connection test builds a client from the settings, runs the four client probes in
 * sequence while blocking on each, and collects one message per failed probe. The file system
 * check only requires Host to be an absolute URI.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;

using Microsoft.Extensions.Logging;

using Storage.Server.Common;
using Storage.Server.Contracts.FileStorages;
using Storage.Server.Dal.Files.Dto;
using Storage.Server.Services.Impl.FileStorages.Validation.Entities;

namespace Storage.Server.Services.Impl.FileStorages.Validation;

public static class StorageConfigurationValidationHelper
{
	/// <summary>
	/// This entry name is added to the error list when the live test fails, alongside setting names
	/// such as Bucket.
	/// </summary>
	private const string TestConnectionParamName = "TestConnection";

	public static ValidationStorageConfigurationResultDto ValidateS3Configuration(this IS3Settings settings,
		ILogger logger)
	{
		var errors = new List<string>();
		// A null settings object is treated as a bad request, so it throws instead of producing a
		// validation result.
		if (settings == null)
			throw new ApiException(ApiStatusCode.BadRequest,
				51012, "S3Settings");

		if (StringHelper.IsNullOrEmpty(settings.Bucket))
			errors.Add(nameof(settings.Bucket));
		if (StringHelper.IsNullOrEmpty(settings.Key))
			errors.Add(nameof(settings.Key));
		if (StringHelper.IsNullOrEmpty(settings.Secret))
			errors.Add(nameof(settings.Secret));
		if (StringHelper.IsNullOrEmpty(settings.SystemName))
			errors.Add(nameof(settings.SystemName));

		// An empty or null Url fails here, even though TestS3Connection accepts it and falls back
		// to the regional endpoint.
		if (!Uri.TryCreate(settings.Url, UriKind.Absolute, out _))
			errors.Add(nameof(settings.Url));

		var testResult = TestS3Connection(settings, logger);
		if (!testResult.IsSuccess)
			errors.Add(TestConnectionParamName);

		// The configuration is valid only when nothing was collected, including the TestConnection
		// entry.
		return new ValidationStorageConfigurationResultDto(errors.Count == 0, errors, testResult);
	}

	public static TestConnectionS3Result TestS3Connection(IS3Settings settings, ILogger logger)
	{
		ArgumentNullException.ThrowIfNull(settings);

		Amazon.S3.AmazonS3Client client = null;
		var result = new TestConnectionS3Result { AuthenticationSuccess = false };

		try
		{
			var credentials = new Amazon.Runtime.BasicAWSCredentials(settings.Key, settings.Secret);
			var region = Amazon.RegionEndpoint.GetBySystemName(settings.SystemName);

			// A custom Url switches to a path-style client pointed at that service URL and signed
			// with SystemName as the region; without a Url, the client targets the standard
			// endpoint for the region.
			if (!string.IsNullOrEmpty(settings.Url))
			{
				var config = new Amazon.S3.AmazonS3Config
				{
					RegionEndpoint = region,
					ServiceURL = settings.Url,
					ForcePathStyle = true,
					AuthenticationRegion = settings.SystemName
				};
				client = new Amazon.S3.AmazonS3Client(credentials, config);
			}
			else
			{
				client = new Amazon.S3.AmazonS3Client(credentials, region);
			}

			// Probes block through Result and run in order, and later probes still run after an
			// earlier one fails. A wrong secret, for example, can yield all four messages, because
			// each probe's exception becomes false.
			result.AuthenticationSuccess = client.TestAuthenticationAsync().Result;
			if (!result.AuthenticationSuccess) result.Errors.Add("Authentication error. Check AccessKey and SecretKey.");
			result.BucketExists = client.TestBucketExistsAsync(settings.Bucket).Result;
			if (!result.BucketExists) result.Errors.Add("Bucket was not found.");
			result.WritePermission = client.TestWritePermissionAsync(settings.Bucket, logger).Result;
			if (!result.WritePermission) result.Errors.Add("No rights to write to the bucket.");
			result.ReadPermission = client.TestReadPermissionAsync(settings.Bucket).Result;
			if (!result.ReadPermission) result.Errors.Add("Don't have permission to read from the bucket.");
			result.IsSuccess = result.AuthenticationSuccess &&
							   result.BucketExists &&
							   result.WritePermission &&
							   result.ReadPermission;
		}
		catch (Exception ex)
		{
			// The exception message is appended after any probe messages collected before the
			// failure.
			result.IsSuccess = false;
			result.Errors.Add(ex.Message);
		}
		finally
		{
			// The client is disposed on every path; it stays null when setup failed before it was
			// created.
			client?.Dispose();
		}

		return result;
	}

	public static ValidationStorageConfigurationResultDto ValidateFsConfiguration(this FsConfigurationSettingsDto settings)
	{
		var errors = new List<string>();
		if (settings == null)
			throw new ApiException(ApiStatusCode.BadRequest,
				"Fs configuration cannot be null.");

		if (!Uri.TryCreate(settings.Host, UriKind.Absolute, out _))
			errors.Add(nameof(settings.Host));

		// File system settings get no connection test, so the test result is null.
		return new ValidationStorageConfigurationResultDto(errors.Count == 0, errors, null);
	}
}
