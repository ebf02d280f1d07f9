namespace Storage.Server.Contracts.Abstractions;

/// <summary>
/// Service of media attachments (implemented by 004 Attachments/MediaService). It declares no
/// members yet: neither its implementation nor any caller uses one.
/// </summary>
public interface IMediaService
{
}
