/*
 * Declares recognition in three async steps: StartRecognition takes a file stream, name and output
 * format and returns a long id, GetStatus takes a long task id, and GetResult fetches by a URL
 * string.
 */
using System.IO;
using System.Threading.Tasks;
using Storage.Server.Services.Impl.RecognitionDocument.Entities;
using Storage.Server.Services.RecognitionDocument.Entities;

namespace Storage.Server.Services.RecognitionDocument
{
    public interface IRecognitionDocumentService
    {
        Task<long> StartRecognition(Stream fileStream, string fileName, string outputFormat);
        Task<RecognitionDocumentTaskResult> GetStatus(long taskId);
        Task<RecognitionResultResponse> GetResult(string url);
    }
}
