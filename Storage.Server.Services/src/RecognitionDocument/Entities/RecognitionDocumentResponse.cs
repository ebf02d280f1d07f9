/*
 * Declares an empty internal class that holds no data or behavior.
 */
namespace Storage.Server.Services.Impl.RecognitionDocument.Entities;

class RecognitionDocumentResponse
{
}
