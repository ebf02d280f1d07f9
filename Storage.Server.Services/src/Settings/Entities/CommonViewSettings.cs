namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Branding of the whole installation: product name, brand colour and main logo.
/// </summary>
public sealed class CommonViewSettings
{
    /// <summary>
    /// Product name shown to users (at most 128 characters).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Brand colour, e.g. "#118eef".
    /// </summary>
    public string BrandColor { get; set; }

    /// <summary>
    /// File of the main logo.
    /// </summary>
    public long MainLogoId { get; set; }

    /// <summary>
    /// Address the main logo is downloaded from.
    /// </summary>
    public string MainLogoUrl { get; set; }
}
