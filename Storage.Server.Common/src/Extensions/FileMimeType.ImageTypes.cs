namespace Storage.Server.Common.Extensions;

public static partial class FileMimeType
{
    /// <summary>
    /// MIME type of JPEG images, as <see cref="GetContentType"/> reports it.
    /// </summary>
    public const string JPEG = ImageJpeg;

    /// <summary>
    /// MIME type of PNG images, as <see cref="GetContentType"/> reports it.
    /// </summary>
    public const string PNG = ImagePng;

    /// <summary>
    /// MIME type of BMP images, as <see cref="GetContentType"/> reports it.
    /// </summary>
    public const string BMP = ImageBmp;
}
