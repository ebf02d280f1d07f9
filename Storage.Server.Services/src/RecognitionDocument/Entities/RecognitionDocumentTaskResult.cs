using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Storage.Server.Services.RecognitionDocument.Entities;

/// <summary>
/// Класс, представляющий результат выполнения задачи по распознаванию документа
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class RecognitionDocumentTaskResult
{
    /// <summary>
    /// Статус задачи
    /// </summary>
    [JsonProperty("status")]
    public TaskTrackStatus Status { get; set; }

    /// <summary>
    /// Прогресс выполнения задачи
    /// </summary>
    [JsonProperty("")]
    public int Progress { get; set; }

    /// <summary>
    /// Путь к файлу с результатом обработки
    /// </summary>
    [JsonProperty("result_file")]
    public string ResultFile { get; set; }

    /// <summary>
    /// Сообщение об ошибки задачи
    /// </summary>
    [JsonProperty("message")]
    public string Message { get; set; }

    /// <summary>
    /// Stage db
    /// </summary>
    [JsonProperty("stage")]
    public string Stage { get; set; }

    /// <summary>
    /// Stage label
    /// </summary>
    [JsonProperty("stage_label")]
    public string StageLabel { get; set; }

    /// <summary>
    /// Reason
    /// </summary>
    [JsonProperty("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Detail
    /// </summary>
    [JsonProperty("detail")]
    public string? Detail { get; set; }
}
