/*
 * Talks to an external document-recognition HTTP service in three steps. StartRecognition uploads
 * a PDF as multipart form data and returns a task id, GetStatus reads that task's status, and
 * GetResult downloads a result file from a given URL. The base URL and token are read from
 * settings once, in the constructor, and GetRecognitionUrl adds the token as a query parameter to
 * every request URL. Each call creates and disposes its own HttpClient, and non-success HTTP codes
 * throw HttpRequestException.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Services.Impl.RecognitionDocument.Entities;
using Storage.Server.Services.RecognitionDocument;
using Storage.Server.Services.RecognitionDocument.Entities;

namespace Storage.Server.Services.Impl.RecognitionDocument
{
    /// <summary>
    /// Интеграция с сервисом распознавания документов.
    /// </summary>
    public sealed class RecognitionDocumentService : IRecognitionDocumentService
    {
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Read once at construction, so an existing instance does not see later changes to the
        /// settings.
        /// </summary>
        private readonly string _baseUrl;
        private readonly string _token;

        /// <summary>
        /// Инициализирует сервис распознавания документов.
        /// </summary>
        /// <param name="messageSettingsService">Сервис настроек.</param>
        public RecognitionDocumentService(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
            _baseUrl = _messageSettingsService.GetDefault(MessageKeys.TrackTrackUrl, MessageKeys.TrackTrackUrlDefault);
            _token = _messageSettingsService.GetDefault(MessageKeys.TrackTrackToken, MessageKeys.TrackTrackTokenDefault);
        }

        /// <summary>
        /// Отправляет PDF-файл в сервис распознавания и возвращает идентификатор задачи.
        /// </summary>
        /// <param name="fileStream">Поток PDF-файла.</param>
        /// <param name="fileName">Имя файла.</param>
        /// <param name="outputFormat">Формат результата распознавания.</param>
        /// <returns>Идентификатор задачи распознавания.</returns>
        public async Task<long> StartRecognition(Stream fileStream, string fileName, string outputFormat)
        {
            using HttpClient httpClient = GetClient();
            using MultipartFormDataContent content = new MultipartFormDataContent();
            using StreamContent fileContent = new StreamContent(fileStream);
            // The part is always labelled application/pdf, whatever the stream holds.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            content.Add(fileContent, "input_file", fileName);
            // recognition_type gets an "_invoice" suffix only for exactly "xlsx" (case-sensitive):
            // "xlsx" sends "xlsx_invoice" and "docx" sends "docx". output_format always carries
            // the raw value.
            content.Add(new StringContent($"{outputFormat}{(outputFormat == "xlsx" ? "_invoice" : string.Empty)}", Encoding.UTF8), "recognition_type");
            content.Add(new StringContent(outputFormat, Encoding.UTF8), "output_format");
            using HttpResponseMessage response = await httpClient.PostAsync(GetRecognitionUrl("/api/recognition/start/"), content).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            RecognitionStartResponse? result = JsonConvert.DeserializeObject<RecognitionStartResponse>(responseContent);
            if (result == null)
            {
                throw new InvalidOperationException("Пустой ответ сервиса распознавания.");
            }
            // Any status other than "success", ignoring case, throws; this includes a missing
            // status, which leaves Status null.
            if (!string.Equals(result.Status, "success", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Не удалось запустить распознавание документа.");
            }
            return result.TaskId;
        }

        /// <summary>
        /// Получает статус задачи распознавания.
        /// </summary>
        /// <param name="taskId">Идентификатор задачи распознавания.</param>
        /// <returns>Статус задачи распознавания.</returns>
        public async Task<RecognitionDocumentTaskResult> GetStatus(long taskId)
        {
            using HttpClient httpClient = GetClient();
            // The id is formatted into the path, so task 15 requests /api/recognition/check/15/
            // plus the token query.
            HttpResponseMessage response = await httpClient.GetAsync(
                GetRecognitionUrl($"/api/recognition/check/{taskId}/"));
            response.EnsureSuccessStatusCode();
            string responseContent = await response.Content.ReadAsStringAsync();
            RecognitionDocumentTaskResult? result = JsonConvert.DeserializeObject<RecognitionDocumentTaskResult>(responseContent);
            // A body of null deserializes to null and is turned into an exception.
            return result ?? throw new InvalidOperationException("Не удалось получить статус распознавания.");
        }

        /// <summary>
        /// Загружает результат распознавания по ссылке из статуса задачи.
        /// </summary>
        /// <param name="url">Ссылка на результат распознавания.</param>
        /// <returns>Файл результата распознавания.</returns>
        public async Task<RecognitionResultResponse> GetResult(string url)
        {
            using HttpClient httpClient = GetClient();
            // When GetRecognitionUrl combines them, an absolute url replaces the base address,
            // while a relative one is resolved against it.
            HttpResponseMessage response = await httpClient.GetAsync(GetRecognitionUrl(url)).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The whole body is buffered into memory; the new stream starts at position 0 and is
            // not disposed here.
            MemoryStream stream = new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            // Falls back to application/octet-stream when the response has no Content-Type.
            string contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
            return new RecognitionResultResponse
            {
                Stream = stream,
                ContentType = contentType
            };
        }

        /// <summary>
        /// Формирует абсолютную ссылку на сервис распознавания.
        /// </summary>
        /// <param name="path">Относительный путь.</param>
        /// <returns>Абсолютная ссылка.</returns>
        private string GetRecognitionUrl(string path)
        {
            Uri baseUri = new Uri(new Uri(_baseUrl), path);
            UriBuilder builder = new UriBuilder(baseUri);
            NameValueCollection query = HttpUtility.ParseQueryString(builder.Query);
            query["token"] = _token ?? string.Empty;
            builder.Query = query.ToString();
            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Создает HTTP-клиент для работы с сервисом распознавания.
        /// </summary>
        /// <returns>HTTP-клиент.</returns>
        private HttpClient GetClient()
        {
            // BaseAddress has no effect on these requests, because every call passes an absolute
            // URL from GetRecognitionUrl.
            return new HttpClient
            {
                BaseAddress = new Uri(_baseUrl)
            };
        }
    }

    /// <summary>
    /// Ответ сервиса при запуске задачи распознавания.
    /// </summary>
    public sealed class RecognitionStartResponse
    {
        /// <summary>
        /// Статус ответа.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; } = null!;

        /// <summary>
        /// Идентификатор задачи распознавания.
        /// </summary>
        [JsonProperty("task_id")]
        public long TaskId { get; set; }
    }
}
