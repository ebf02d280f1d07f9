/*
 * Validates an upload file name and turns a rejection into an ApiException. EnsureFileNameAllowed
 * reduces the name to its last path segment. It skips validation when no service is given or the
 * name is blank, and otherwise throws the exception built by CreateException when the service
 * disallows the name. Whenever it does not throw, it returns the normalized name.
 */
using System;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.FileGroups;

public static class FileGroupValidationGuard
{
    public const string DefaultDenyMessage = "Тип файла запрещён политикой хранения/квотой.";

    public static string EnsureFileNameAllowed(
        IFileGroupValidationService validationService,
        ValidateFileNameRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var normalizedFileName = FileGroupNameHelper.NormalizeFileName(request.FileName);

        if (validationService == null)
        {
            return normalizedFileName;
        }

        if (string.IsNullOrWhiteSpace(normalizedFileName))
        {
            return normalizedFileName;
        }

        // The service receives both the request and the normalized name; request.FileName itself
        // is left unchanged here.
        var validation = validationService.ValidateFileName(request, normalizedFileName);

        if (!validation.IsAllowed)
        {
            throw CreateException(validation);
        }

        return normalizedFileName;
    }

    public static ApiException CreateException(FileGroupValidationResult validation)
    {
        // Maps the reason to an error code: MimeTypeMismatch gives 65002, FileTypeUndetermined
        // gives 65003, and any other reason or a null result gives 65001.
        var errorCode = validation?.Reason switch
        {
            FileGroupValidationReason.MimeTypeMismatch => 65002,
            FileGroupValidationReason.FileTypeUndetermined => 65003,
            _ => 65001
        };

        // The status is UnprocessableEntity for every reason. A null result yields
        // DefaultDenyMessage, the reason name FileTypeNotAllowed, and null extension, MIME type
        // and violations.
        return new ApiException(
            ApiStatusCode.UnprocessableEntity,
            errorCode,
            validation?.Message ?? DefaultDenyMessage,
            new
            {
                Reason = validation?.Reason.ToString() ?? nameof(FileGroupValidationReason.FileTypeNotAllowed),
                Extension = validation?.Extension,
                DetectedMimeType = validation?.DetectedMimeType,
                Violations = validation?.PolicyViolations
            });
    }
}
