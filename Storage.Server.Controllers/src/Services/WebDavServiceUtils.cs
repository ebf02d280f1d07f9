/*
 * Checks whether two slash- or backslash-separated paths name items in the same folder by
 * comparing their segments.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using Storage.Server.Contracts.Models;
using System.Security.Cryptography;
using Storage.Server.Controllers.Extensions;

namespace Storage.Server.Controllers.Services
{
    public static class WebDavServiceUtils
    {
        /// <summary>
        /// Проверяет два пути к файлу, находятся ли они в одной и той же папке
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        /// <returns></returns>
        public static bool HasSameParentDirectory(string path1, string path2)
        {
            // Both separators are trimmed and split on, so "/x/a.txt" and "x\b.txt" give [x,
            // a.txt] and [x, b.txt] and return true.
            var slashes = new[] {'/', '\\'};
            var parts1 = path1.Trim(slashes).Split(slashes);
            var parts2 = path2.Trim(slashes).Split(slashes);
            if (parts1.Length != parts2.Length)
                return false;
            // For single-segment paths, the segments themselves are compared, so only identical
            // names return true.
            if (parts1.Length == 1)
                return string.Equals(parts1[0], parts2[0]);
            if (parts1.Length == 0) return true;
            // Compares every segment except the last, using ordinal, case-sensitive equality.
            for (var i = 0; i < parts1.Length - 1; i++)
            {
                if (!string.Equals(parts1[i], parts2[i]))
                    return false;
            }

            return true;
        }
    }
}
