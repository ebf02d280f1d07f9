/*
 * Finds, renumbers or strips project attachment ids inside HTML. The ids come from links of the
 * form /api/v1/Project/Attachment?id=<digits>, matched case-insensitively. They also come from
 * data-id attributes, which are touched only inside img tags that contain such a link. Replace
 * applies an old-to-new id map to both places, and WithoutIds blanks both.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Storage.Server.Processing.Handlers.Projects
{
    public static class ProjectAttachmentLinks
    {
        private static readonly Regex LinkRegex = new("(/api/v1/Project/Attachment\\?id=)(\\d+)", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex ImageRegex = new("<img\\b[^>]*>", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex DataIdRegex = new("(\\bdata-id=[\"']?)(\\d+)([\"']?)", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static HashSet<long> GetIds(string html)
        {
            var ids = new HashSet<long>();
            if (string.IsNullOrEmpty(html))
            {
                return ids;
            }

            foreach (Match match in LinkRegex.Matches(html))
            {
                // NumberStyles.None accepts digits only; a digit run too large for long fails to
                // parse and is skipped.
                if (long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        public static string Replace(string html, IReadOnlyDictionary<long, long> ids)
        {
            // ids must be non-null even when html is empty, because this check runs first.
            ArgumentNullException.ThrowIfNull(ids);

            if (string.IsNullOrEmpty(html) || ids.Count == 0)
            {
                return html;
            }

            // With the map {5: 12}, <img src="/api/v1/Project/Attachment?id=5" data-id="5">
            // becomes id=12 and data-id="12". Ids missing from the map stay as they were, because
            // the callbacks return null or the original match.
            var replaced = ReplaceImageDataIds(html,
                id => ids.TryGetValue(id, out var next) ? Format(next) : null);

            return LinkRegex.Replace(replaced, match =>
                TryParse(match.Groups[2].Value, out var id) && ids.TryGetValue(id, out var next)
                    ? match.Groups[1].Value + Format(next)
                    : match.Value);
        }

        public static string WithoutIds(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Only group 1 of each link is kept, so ?id=5 becomes ?id=, and data-id="5" in
            // matching img tags becomes data-id="" with its quotes preserved.
            return LinkRegex.Replace(
                ReplaceImageDataIds(html, _ => string.Empty),
                "$1");
        }

        private static string ReplaceImageDataIds(string html, Func<long, string> replacement)
        {
            return ImageRegex.Replace(html, image =>
            {
                if (!LinkRegex.IsMatch(image.Value))
                {
                    return image.Value;
                }

                // Groups 1 and 3 keep the attribute name and the optional quotes; a null
                // replacement leaves the attribute as found.
                return DataIdRegex.Replace(image.Value, dataId =>
                {
                    var value = TryParse(dataId.Groups[2].Value, out var id)
                        ? replacement(id)
                        : null;
                    return value is null ? dataId.Value : dataId.Groups[1].Value + value + dataId.Groups[3].Value;
                });
            });
        }

        private static bool TryParse(string value, out long id)
        {
            return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out id);
        }

        private static string Format(long id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
