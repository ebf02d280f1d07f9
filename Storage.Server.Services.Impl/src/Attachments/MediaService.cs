/*
 * Declares MediaService as an implementation of IMediaService that adds no members of its own.
 */
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Abstractions;
using Storage.Server.Contracts.V2;

namespace Storage.Server.Services.Impl.Attachments
{
    public class MediaService : IMediaService
    {
    }
}
