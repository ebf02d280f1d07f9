/*
 * Checks whether two paths split on slash or backslash share the same chain of parent segments,
 * ignoring separators at either end.
 */
using System;

public static class WebDavServiceUtils
{
    // Является ли папкой с одинаковыми родительскими директориями
    public static bool HasSameParentDirectory(string path1, string path2)
    {
        var separators = new[] { '/', '\\' };
        string[] pathParts1 = path1.Trim(separators).Split(separators);
        string[] pathParts2 = path2.Trim(separators).Split(separators);
        // Paths of different depth cannot share a parent chain.
        if (pathParts1.Length != pathParts2.Length)
        {
            return false;
        }

        // корневая папка
        if (pathParts1.Length == 1)
        {
            return pathParts1[0] == pathParts2[0];
        }
        else if (pathParts1.Length == 0)
        {
            return true;
        }

        // Only the last segment may differ; for example, "/a/b/c" and "a\b\d\" become [a,b,c] and
        // [a,b,d], so the result is true.
        for (int i = 0; i < pathParts1.Length - 1; i++)
        {
            if (pathParts1[i] != pathParts2[i])
            {
                return false;
            }
        }

        return true;
    }
}
