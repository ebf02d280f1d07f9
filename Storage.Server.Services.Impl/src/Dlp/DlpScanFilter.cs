/*
 * Decides whether a stored file goes to DLP scanning under a profile's settings. Both public
 * overloads take the name, MIME type and size from their file type and pass them to one shared
 * core check. That check applies the size limit first, then the file-type mode. Extensions and
 * MIME types from the file and from the profile lists are normalized the same way, so they can be
 * compared directly. The result is a ScanDecision: scan, skip with a recorded reason, or skip
 * without a record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Services.Impl.Dlp
{
    internal static class DlpScanFilter
    {
        /// <summary>
        /// A null file yields a silent skip; otherwise its name, MIME type and size go to the
        /// shared core check.
        /// </summary>
        public static ScanDecision ShouldScanFile(DlpSettingsDto settings, FileDataModel file)
        {
            if (file == null)
            {
                return ScanDecision.SkipSilently;
            }

            return ShouldScanFileCore(settings, file.Name, file.MimeType, file.Size);
        }

        /// <summary>
        /// Works like the other overload, for the stored entity type.
        /// </summary>
        public static ScanDecision ShouldScanFile(DlpSettingsDto settings, FileEntity file)
        {
            if (file == null)
            {
                return ScanDecision.SkipSilently;
            }

            return ShouldScanFileCore(settings, file.Name, file.MimeType, file.Size);
        }

        private static ScanDecision ShouldScanFileCore(DlpSettingsDto settings, string name, string mimeType, long size)
        {
            if (settings == null)
            {
                return ScanDecision.SkipSilently;
            }

            // A missing or negative limit becomes 0, which turns off the size check below. The L
            // suffixes make the byte product a long, so 5 MB becomes 5242880 bytes without int
            // overflow.
            var maxFileSizeMb = Math.Max(0, settings.MaxFileSizeMb ?? 0);
            var maxFileSizeBytes = maxFileSizeMb * 1024L * 1024L;

            // An oversized file is the only case that produces a recorded skip, with a message
            // naming the limit in MB.
            if (maxFileSizeBytes > 0 && size > maxFileSizeBytes)
            {
                return ScanDecision.SkipWithRecord($"Размер файла превышает допустимый лимит {maxFileSizeMb} МБ для профиля DLP.");
            }

            // The extension from the name wins, and the MIME-derived extension is used only when
            // the name has none. For example, "Report.PDF" gives ".pdf".
            var extension = NormalizeExtension(Path.GetExtension(name)) ??
                            NormalizeExtension(FileMimeType.GetExtensionSafe(mimeType));
            var normalizedMimeType = NormalizeMime(mimeType);

            // In All mode every file within the size limit is scanned, whatever its type.
            if (settings.FileTypesMode == DlpFileTypesMode.All)
            {
                return ScanDecision.ForScan;
            }

            var allowedExtensions = NormalizeExtensionList(settings.AllowedExt);
            var blockedExtensions = NormalizeExtensionList(settings.BlockedExt);
            var allowedMimeTypes = NormalizeMimeList(settings.AllowedMime);
            var blockedMimeTypes = NormalizeMimeList(settings.BlockedMime);

            switch (settings.FileTypesMode)
            {
                // In whitelist mode the file is scanned only on a match; otherwise it is skipped
                // without a record.
                case DlpFileTypesMode.WhiteList:
                    if (MatchesAllowList(extension, normalizedMimeType, allowedExtensions, allowedMimeTypes))
                    {
                        return ScanDecision.ForScan;
                    }

                    return ScanDecision.SkipSilently;
                // In blacklist mode a match causes a silent skip; anything else is scanned.
                case DlpFileTypesMode.BlackList:
                    if (IsDenied(extension, normalizedMimeType, blockedExtensions, blockedMimeTypes))
                    {
                        return ScanDecision.SkipSilently;
                    }

                    return ScanDecision.ForScan;
                // Any other mode value falls back to scanning.
                default:
                    return ScanDecision.ForScan;
            }
        }

        /// <summary>
        /// Returns true if either the extension or the MIME type is in its list. When both lists
        /// are empty nothing matches, so a whitelist with no entries skips every file.
        /// </summary>
        private static bool MatchesAllowList(
            string extension,
            string mimeType,
            HashSet<string> allowedExtensions,
            HashSet<string> allowedMimeTypes)
        {
            if (allowedExtensions.Count == 0 && allowedMimeTypes.Count == 0)
            {
                return false;
            }

            return (!string.IsNullOrWhiteSpace(extension) && allowedExtensions.Contains(extension))
                || (!string.IsNullOrWhiteSpace(mimeType) && allowedMimeTypes.Contains(mimeType));
        }

        /// <summary>
        /// A file with neither an extension nor a MIME type is never denied, so a blacklist lets it
        /// through to scanning.
        /// </summary>
        private static bool IsDenied(
            string extension,
            string mimeType,
            HashSet<string> blockedExtensions,
            HashSet<string> blockedMimeTypes)
        {
            if (string.IsNullOrWhiteSpace(extension) && string.IsNullOrWhiteSpace(mimeType))
            {
                return false;
            }

            var deniedByExtension = !string.IsNullOrWhiteSpace(extension) && blockedExtensions.Contains(extension);
            var deniedByMime = !string.IsNullOrWhiteSpace(mimeType) && blockedMimeTypes.Contains(mimeType);
            return deniedByExtension || deniedByMime;
        }

        /// <summary>
        /// Builds a case-insensitive set. A null source gives an empty set and blank entries are
        /// dropped, so "PDF", ".pdf" and " .Pdf " all become the single entry ".pdf".
        /// </summary>
        private static HashSet<string> NormalizeExtensionList(IEnumerable<string> source)
        {
            return new HashSet<string>(
                (source ?? Enumerable.Empty<string>())
                .Select(NormalizeExtension)
                .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);
        }

        private static HashSet<string> NormalizeMimeList(IEnumerable<string> source)
        {
            return new HashSet<string>(
                (source ?? Enumerable.Empty<string>())
                .Select(NormalizeMime)
                .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for blank input so the caller's ?? can fall back to the next source; "docx"
        /// becomes ".docx".
        /// </summary>
        private static string NormalizeExtension(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var normalized = value.Trim();

            if (!normalized.StartsWith('.'))
            {
                normalized = "." + normalized;
            }

            return normalized.ToLowerInvariant();
        }

        /// <summary>
        /// Returns null for blank input and otherwise trims and lower-cases, so list entries and
        /// the file's MIME type compare equal.
        /// </summary>
        private static string NormalizeMime(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Immutable result. ShouldScan and ShouldSkipWithRecord are never both true, and Reason is
        /// set only for a recorded skip.
        /// </summary>
        internal readonly struct ScanDecision
        {
            private ScanDecision(bool shouldScan, bool shouldSkipWithRecord, string reason)
            {
                ShouldScan = shouldScan;
                ShouldSkipWithRecord = shouldSkipWithRecord;
                Reason = reason;
            }

            public bool ShouldScan { get; }

            public bool ShouldSkipWithRecord { get; }

            public string Reason { get; }

            /// <summary>
            /// Each factory builds a fresh value, and only SkipWithRecord carries a reason.
            /// </summary>
            public static ScanDecision ForScan => new(true, false, null);

            public static ScanDecision SkipWithRecord(string reason) => new(false, true, reason);

            public static ScanDecision SkipSilently => new(false, false, null);
        }
    }
}
