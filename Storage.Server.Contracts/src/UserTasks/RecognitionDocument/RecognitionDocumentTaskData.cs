/*
 * State of a document recognition task: source document and file, target directory, result file
 * and document, and current stage.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.UserTasks.RecognitionDocument;

public sealed class RecognitionDocumentTaskData
{
  public long? TaskTrackId { get; set; }
  public string ResultFile { get; set; }
  public long DocumentId { get; set; }
  public long FileId { get; set; }
  public string FileName { get; set; }
  public long ToDirectoryId { get; set; }
  public long ResultDocumentId { get; set; }
  public RecognitionStage RecognitionStage { get; set; }
}
