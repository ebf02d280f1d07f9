/*
 * Reads the numeric part of task keys shaped as the project key, a hyphen and digits; for example,
 * "ABC-17" under "ABC" gives 17.
 */
using System.Globalization;

namespace Storage.Server.Processing.Handlers.Projects
{
    public static class ProjectTaskKeys
    {
        public static long GetNumber(string taskKey, string projectKey)
        {
            if (string.IsNullOrEmpty(taskKey) || string.IsNullOrEmpty(projectKey))
            {
                return 0;
            }

            var prefix = projectKey + "-";
            if (!taskKey.StartsWith(prefix, StringComparison.Ordinal))
            {
                return 0;
            }

            // Any mismatch gives 0: a wrong or differently cased prefix, an empty suffix as in
            // "ABC-", non-digits, or a number that overflows long.
            return long.TryParse(taskKey[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                ? number
                : 0;
        }

        public static long GetMaxNumber(IEnumerable<string> taskKeys, string projectKey)
        {
            ArgumentNullException.ThrowIfNull(taskKeys);

            // DefaultIfEmpty makes an empty sequence yield 0 instead of throwing.
            return taskKeys.Select(k => GetNumber(k, projectKey)).DefaultIfEmpty().Max();
        }

        public static bool CanKeep(string taskKey, string projectKey, bool isTaken)
        {
            // A key is kept only if it is not taken and its number is positive, so "ABC-0" and
            // keys from other projects are rejected.
            return !isTaken && GetNumber(taskKey, projectKey) > 0;
        }
    }
}
