/*
 * Creates, formats and reads negative ids that are stored in a file's ExternalId after the
 * "folder-migration:" prefix.
 */
using System;
using System.Globalization;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.FileStorages;

public static class FolderPhysicalFileId
{
    private const string Prefix = "folder-migration:";

    public static long New()
    {
        // Takes 64 bits from a new Guid, clears the sign bit, raises 0 to 1 and negates the
        // result, so the value always lies between -long.MaxValue and -1.
        return -Math.Max(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue, 1);
    }

    public static string Format(long physicalId)
    {
        return Prefix + physicalId.ToString(CultureInfo.InvariantCulture);
    }

    public static long Resolve(FileEntity file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Uses the number after the prefix only when it parses and is negative. For example,
        // "folder-migration:-42" gives -42, while a missing prefix, an unparsable number or
        // "folder-migration:42" falls back to file.Id.
        return file.ExternalId?.StartsWith(Prefix, StringComparison.Ordinal) == true &&
               long.TryParse(file.ExternalId.AsSpan(Prefix.Length), NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out var value) &&
               value < 0
            ? value
            : file.Id;
    }
}
