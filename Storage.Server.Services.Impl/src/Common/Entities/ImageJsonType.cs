/*
 * Plain data holder: one source picture string plus four size-suffixed picture strings, all
 * settable.
 */
namespace Storage.Server.Services.Impl.Common.Entities;

public sealed class ImageJsonType
{
    public string PicSource { get; set; }
    public string Pic1024 { get; set; }
    public string Pic512 { get; set; }
    public string Pic144 { get; set; }
    public string Pic96 { get; set; }
}
