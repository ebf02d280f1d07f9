using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;

namespace Storage.Server.Common.Helpers
{
    /// <summary>
    /// Checks and cleans names of files and folders given by users.
    /// </summary>
    public static class FileNameHelper
    {
        /// <summary>
        /// Application error code of a file or folder name that can not be stored.
        /// </summary>
        public const int InvalidNameErrorCode = 53001;

        /// <summary>
        /// Character that stands for a path separator inside a name.
        /// </summary>
        public const char SeparatorReplacement = '_';

        /// <summary>
        /// Characters no stored name may hold (besides control characters); path separators are
        /// replaced before the check, see <see cref="ReplacePathSeparators"/>.
        /// </summary>
        private static readonly char[] ForbiddenChars = { '<', '>', ':', '"', '|', '?', '*', '\0' };

        /// <summary>
        /// The name with every '/' and '\' replaced by <see cref="SeparatorReplacement"/>, so a
        /// name never reads as a path; null stays null.
        /// </summary>
        public static string ReplacePathSeparators(string name)
        {
            if (name == null)
                return null;

            return name.Replace('/', SeparatorReplacement).Replace('\\', SeparatorReplacement);
        }

        /// <summary>
        /// Throws when the name holds a forbidden or control character, or is "." or "..".
        /// </summary>
        /// <exception cref="ApiException">BadRequest with code 53001.</exception>
        public static void EnsureNoForbiddenChars(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;

            bool invalid = name.IndexOfAny(ForbiddenChars) >= 0
                           || name.Any(char.IsControl)
                           || name.Trim() == "."
                           || name.Trim() == "..";
            if (invalid)
                throw new ApiException(ApiStatusCode.BadRequest, InvalidNameErrorCode, "Некорректное имя файла.");
        }
    }
}
