using System.IO;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// File name helpers.
    /// </summary>
    public static class FileNameExtensions
    {
        /// <summary>
        /// The name cut to at most maxLength characters; the extension is kept when the name has
        /// one shorter than the limit, so "report.docx" stays a .docx file.
        /// </summary>
        public static string TruncateFileName(this string fileName, int maxLength)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.Length <= maxLength)
                return fileName;

            if (maxLength <= 0)
                return string.Empty;

            string extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension) || extension.Length >= maxLength)
                return fileName.Substring(0, maxLength);

            string baseName = fileName.Substring(0, fileName.Length - extension.Length);
            return baseName.Substring(0, maxLength - extension.Length) + extension;
        }
    }
}
