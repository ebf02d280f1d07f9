/*
 * Bit-flag helpers for FileUploadChecks: testing for any check or for the
 * target-directory-quota-only flag, building a value from booleans, and adding that flag.
 */
namespace Storage.Server.Services.FileGroups.Entities;

public static class FileUploadChecksExtensions
{
    public static bool HasAnyCheck(this FileUploadChecks checks)
    {
        // Only bits inside the All mask count, so a value that holds only bits outside All returns
        // false.
        return (checks & FileUploadChecks.All) != FileUploadChecks.None;
    }

    public static bool IsTargetDirectoryQuotaOnly(this FileUploadChecks checks)
    {
        return (checks & FileUploadChecks.TargetDirectoryQuotaOnly) != FileUploadChecks.None;
    }

    /// <summary>
    /// True maps to All and false to None, and then the quota-only flag is OR-ed in when requested;
    /// for example, (false, true) gives None plus TargetDirectoryQuotaOnly.
    /// </summary>
    public static FileUploadChecks ToUploadChecks(this bool applyFileGroupValidation, bool useOnlyTargetDirectoryQuota = false)
    {
        var checks = applyFileGroupValidation
            ? FileUploadChecks.All
            : FileUploadChecks.None;

        return checks.WithTargetDirectoryQuotaOnly(useOnlyTargetDirectoryQuota);
    }

    public static FileUploadChecks WithTargetDirectoryQuotaOnly(
        this FileUploadChecks checks,
        bool enabled)
    {
        return enabled
            ? checks | FileUploadChecks.TargetDirectoryQuotaOnly
            : checks;
    }
}
