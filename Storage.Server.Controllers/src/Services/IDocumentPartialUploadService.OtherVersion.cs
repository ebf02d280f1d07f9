/*
 * Contract for files built in parts, each identified by a session and a file name: existence
 * check, batch writes, current size and a stream.
 */
namespace Storage.Server.Controllers.Services
{
    using System;
    using System.IO;

    public interface IDocumentPartialUploadService
    {
        bool IsExists(string session, string fileName);

        bool WriteBatch(string session, string fileName, Stream from, long size, Action<Stream> action);

        long GetSize(string session, string fileName);

        Stream GetStream(string session, string fileName);
    }
}
