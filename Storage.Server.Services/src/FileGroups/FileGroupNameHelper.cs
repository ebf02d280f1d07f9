/*
 * Reduces a file name that may include a path to its last segment.
 */
using System.IO;

namespace Storage.Server.Services.FileGroups;

public static class FileGroupNameHelper
{
    public static string NormalizeFileName(string fileName)
    {
        // Null, empty or whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return fileName;
        }

        var leafName = Path.GetFileName(fileName);

        // Falls back to the input when the leaf is blank; for example, "docs/" gives an empty
        // leaf, so "docs/" itself is returned.
        return string.IsNullOrWhiteSpace(leafName)
            ? fileName
            : leafName;
    }
}
