/*
 * Turns a file's extension and its content-detection result into a list of policy violations,
 * evaluating one policy at a time in ascending Id order. For each policy the extension check runs
 * first. The content checks run only when at least one content flag is requested. When detection
 * is missing or unreliable, every content check except Undetermined is skipped. Each violation is
 * tagged with its policy through a local helper, so one policy can add several violations and no
 * violation stops the evaluation of later policies.
 */
using Storage.Server.Dal.FileUploadPolicies;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Services.Impl.FileGroups;

/// <summary>
/// Оценивает загружаемый файл по политикам загрузки. Политики сначала сортируются по идентификатору,
/// чтобы сообщения воспроизводимо соответствовали порядку создания.
/// </summary>
public static class FileUploadPolicyEvaluator
{
    /// <summary>
    /// Marks an extension or detection that has no specific MIME type. Extensions mapping to it
    /// skip the compatibility check, and denied types equal to it skip signature matching.
    /// </summary>
    private const string Generic = "application/octet-stream";

    /// <summary>
    /// Возвращает значение true, только если правило политики действительно запрещает конкретное
    /// расширение.
    /// </summary>
    public static bool IsExtensionDenied(FileUploadPolicy policy, string extension)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // A null extension is compared as an empty string. Matching ignores case and covers both
        // the standard and the custom lists.
        var contains = policy.Extensions.Concat(policy.CustomExtensions).Contains(
            extension ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        // A whitelist that does not list ".exe" gives true == true, so it is denied; a blacklist
        // that lists ".exe" gives false == false, so it is denied too. The other two combinations
        // allow the extension.
        return (policy.Mode == FileUploadPolicyMode.Whitelist) == !contains;
    }

    public static List<FileUploadPolicyViolation> Evaluate(
        IEnumerable<FileUploadPolicy> policies,
        string extension,
        FileTypeDetectionResult? detection,
        FileUploadChecks checks = FileUploadChecks.Extension |
                                  FileUploadChecks.ContentSignature |
                                  FileUploadChecks.ManualMimeList |
                                  FileUploadChecks.MimeCompatibility |
                                  FileUploadChecks.Undetermined)
    {
        var violations = new List<FileUploadPolicyViolation>();
        foreach (var policy in policies.OrderBy(x => x.Id))
        {
            // The local function captures the current policy, so each violation carries the Id,
            // name and mode of the policy being evaluated.
            void Deny(FileGroupValidationReason reason, string matched, string[] mimeTypes)
                => violations.Add(new()
                {
                    PolicyId = policy.Id,
                    PolicyName = policy.Name,
                    PolicyMode = policy.Mode,
                    Reason = reason,
                    MatchedExtension = matched,
                    ExpectedMimeTypes = mimeTypes
                });

            var effective = policy.Extensions.Concat(policy.CustomExtensions)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var isMatch = effective.Contains(extension);
            // The expected MIME type comes from the upload's extension alone, through a synthetic
            // name such as "file.pdf"; the detected content is not consulted here.
            var expectedMime = FileMimeRules.GetExpectedMimeType("file" + extension, extension);
            if (Has(checks, FileUploadChecks.Extension) && IsExtensionDenied(policy, extension))
                Deny(FileGroupValidationReason.FileTypeNotAllowed, extension, []);

            // With no content flag set, only the extension check above applies to this policy.
            if ((checks & (FileUploadChecks.ContentSignature | FileUploadChecks.ManualMimeList |
                           FileUploadChecks.MimeCompatibility | FileUploadChecks.Undetermined)) == 0)
                continue;

            if (detection == null || !detection.IsReliable)
            {
                // The Undetermined violation is waived only when all of these hold: a whitelist
                // lists the extension, the extension maps to the generic type, the manual list is
                // enabled and contains the generic type, and the detector itself reported the
                // generic type. A null detection never meets the last condition.
                if (!(policy.Mode == FileUploadPolicyMode.Whitelist && isMatch &&
                      expectedMime == Generic && policy.ManualMimeCheckEnabled &&
                      policy.ManualMimeTypes.Contains(Generic) && detection?.MimeType is Generic) &&
                    Has(checks, FileUploadChecks.Undetermined))
                    Deny(FileGroupValidationReason.FileTypeUndetermined, extension, [expectedMime]);
                continue;
            }

            // Each denied extension's expected MIME type is compared with the detected one. Denied
            // types that are generic or text/plain are skipped, as are detections of zip or
            // x-ole-storage. A denied x-msdownload type also matches detected x-executable or
            // x-mach-binary. The violation names the denied extension, not the uploaded one.
            if (Has(checks, FileUploadChecks.ContentSignature) &&
                policy.Mode == FileUploadPolicyMode.Blacklist)
                foreach (var deniedExtension in effective)
                {
                    var deniedMime = FileMimeRules.GetExpectedMimeType("file" + deniedExtension, deniedExtension);
                    if (deniedMime != Generic && deniedMime != "text/plain" &&
                        detection.MimeType != "application/zip" && detection.MimeType != "application/x-ole-storage" &&
                        (deniedMime == detection.MimeType ||
                         deniedMime == "application/x-msdownload" &&
                         detection.MimeType is "application/x-executable" or "application/x-mach-binary"))
                        Deny(FileGroupValidationReason.FileTypeNotAllowed, deniedExtension, [deniedMime]);
                }

            // An extension that maps to the generic type has no expectation to compare against, so
            // it never produces a mismatch here.
            if (Has(checks, FileUploadChecks.MimeCompatibility) && expectedMime != Generic &&
                !FileMimeRules.IsCompatible(extension, expectedMime, detection.MimeType))
                Deny(FileGroupValidationReason.MimeTypeMismatch, extension, [expectedMime]);

            if (policy.ManualMimeCheckEnabled)
            {
                if (Has(checks, FileUploadChecks.ManualMimeList))
                {
                    // A whitelist denies when the detected type is absent from the manual list,
                    // and a blacklist denies when it is present; the comparison ignores case.
                    var manualMatch = policy.ManualMimeTypes.Contains(detection.MimeType, StringComparer.OrdinalIgnoreCase);
                    if (policy.Mode == FileUploadPolicyMode.Whitelist ? !manualMatch : manualMatch)
                        Deny(FileGroupValidationReason.MimeTypeMismatch, extension, policy.ManualMimeTypes);
                }
            }
            else if ((Has(checks, FileUploadChecks.Undetermined) &&
                     policy.Mode == FileUploadPolicyMode.Whitelist &&
                     isMatch && expectedMime == Generic) &&
                     (policy.CustomExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
                      FileMimeRules.GetDetectionSupport(extension) == "D"))
                Deny(FileGroupValidationReason.FileTypeUndetermined, extension, []);
        }

        return violations;
    }

    /// <summary>
    /// True only when every bit of flag is set, so a combined flag needs all of its parts.
    /// </summary>
    private static bool Has(FileUploadChecks checks, FileUploadChecks flag) => (checks & flag) == flag;
}
