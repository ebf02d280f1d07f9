/*
 * Contract for a remote disk API. Login takes a user name and password, while every other call
 * takes a token string. Each call names the API URL explicitly, and the file operations address
 * items by an optional numeric id, returning JSON-style strings or a stream.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using Storage.Server.Common.Extensions;
using System.Net.Http;
using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.Sync
{
    public interface IApiDiskService
    {
        string Login(string userName, string password, string apiUrl);
        string GetDirectoryTree(long? id, string token, string apiUrl);
        Stream GetFileStream(long? id, string token, string apiUrl);
        string GetFileInfo(long? id, string token, string apiUrl);
        void UploadFile(long? id, Stream stream, string token, string apiUrl);
        void DeleteFile(long? id, string token, string apiUrl);
    }
}
