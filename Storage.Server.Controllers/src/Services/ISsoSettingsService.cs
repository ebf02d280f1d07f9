/*
 * Declares reading and saving the SAML single sign-on configuration and uploading a certificate
 * stream with its password and file name, each call carrying an operation context.
 */
using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts.Entities;
using Storage.HostBase.Entities;
using System.IO;

namespace Storage.Server.Controllers.Services;

public interface ISsoSettingsService
{
	void Save(SamlConfiguration configuration, SsoSettingsOperationContext operationContext);

	SamlConfiguration Get(SsoSettingsOperationContext operationContext);

	void UploadCertificate(Stream stream, string password, string originalFileName, SsoSettingsOperationContext operationContext);
}
