/*
 * Converts documents either as a queued background task or synchronously through the Document
 * Server's ConvertService.ashx endpoint. Convert saves a user task and publishes a message
 * carrying it, returning the task id for progress tracking. GetConvertedUri reads the server URL
 * from settings and adds thumbnail or spreadsheet options by output type. It signs the body as a
 * JWT placed both in the Authorization header and in the body's Token, posts the JSON, and waits
 * for a response with up to three tries on timeout. GetResponseUri parses the reply, turns an
 * error field into an exception through ProcessResponseError, and returns a URL only for a
 * finished conversion.
 */
using ErrorCode = Storage.Server.Services.Documents.ErrorCode;
using System.Net;
using System.Net.Security;

using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService
{
    /// <summary>
    /// Конвертация файла
    /// </summary>
    public long Convert(DocumentInfo doc, string type, User? user)
    {
        // A null document yields -1 and creates no task.
        if (doc == null) return -1;
        // The task's user falls back to the document owner, then to -1.
        var task = _taskRepository.Save(new UserTask { Status = UserTaskStatus.New, Type = UserTaskType.ConvertDocument, UserId = user?.Id ?? doc.OwnerId ?? -1 });
        // The message is published after the save, so it carries the saved task.
        _singleRmqBus.Publish(new ConvertDocumentMessage { DocumentId = doc.Id, Type = type, Task = task });
        return task.Id;
    }

    /// <summary>
    /// Конвертация данных с помощью сервиса OnlyOffice
    /// </summary>
    /// <param name="body">Объект с данными и параметрами конвертации</param>
    /// <returns>Ссылка на скачивание конвертированного файла</returns>
    public string GetConvertedUri(ConvertFile body)
    {
        ArgumentNullException.ThrowIfNull(body, nameof(body));

        string? docServerUrl = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault);

        docServerUrl += "/ConvertService.ashx";

        if (string.IsNullOrEmpty(body.FileType))
        {
            throw new ArgumentNullException(nameof(body.FileType), "Document's extension for conversion is not known");
        }

        if (string.IsNullOrEmpty(body.OutputType))
        {
            throw new ArgumentNullException(nameof(body.OutputType), "Extension for conversion is not known");
        }

        // Only jpeg/jpg, png and xlsx/xls get extra options, matched case-sensitively; other
        // output types are sent unchanged.
        switch (body.OutputType)
        {
            case "jpeg":
            case "jpg":
                // Image output is bounded to 1000 by 1000.
                body.Thumbnail = new ThumbnailData
                {
                    Format = 3,
                    Aspect = 1,
                    First = false,
                    Width = 1000,
                    Height = 1000
                };
                break;
            case "png":
                body.Thumbnail = new ThumbnailData
                {
                    Format = 4,
                    Aspect = 1,
                    First = false,
                    Width = 1000,
                    Height = 1000
                };
                break;
            case "xlsx":
            case "xls":
                // Spreadsheet output ignores the print area.
                body.SpreadsheetLayout = new SpreadsheetLayout
                {
                    FitToHeight = 100,
                    FitToWidth = 100,
                    IgnorePrintArea = true
                };
                break;
            default:
                break;
        }

        var webRequest = (HttpWebRequest)WebRequest.Create(docServerUrl);
        webRequest.Method = "POST";
        webRequest.ContentType = "application/json";
        webRequest.Accept = "application/json";

        // The signed payload wraps the whole body under the "payload" key.
        var payload = new Dictionary<string, object>
        {
            { "payload", body }
        };

        // создание jwt-токена Document Server
        var encodedJwt = _jwtManager.Encode(payload);
        webRequest.Headers.Add("Authorization", "Bearer " + encodedJwt);

        // Token is assigned after Encode has run, and the same value is sent in both the body and
        // the header.
        body.Token = encodedJwt;

        //loading request stream to memory and set webRequest.ContentLength
        var convertedJson = JsonConvert.SerializeObject(body);
        var bytes = System.Text.Encoding.UTF8.GetBytes(convertedJson);
        // ContentLength has to be known before the request stream is opened and written.
        webRequest.ContentLength = bytes.Length;

        using (var stream = webRequest.GetRequestStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        WebResponse? webResponse = null;
        Stream? webResponseStream = null;
        try
        {
            int attempt = 0;
            int attemptCount = 3;
            // Each try calls GetResponse again on the same request. A WebException with any status
            // other than Timeout becomes a BadRequest ApiException at once.
            while (attempt < attemptCount)
            {
                try
                {
                    attempt++;
                    webResponse = webRequest.GetResponse();
                    webResponseStream = webResponse.GetResponseStream();
                    break;
                }
                catch (WebException e)
                {
                    if (e.Status != WebExceptionStatus.Timeout)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, e.Message, e);
                    }
                }
            }

            // Using up all attempts without a response ends in a timeout WebException.
            if (attempt == attemptCount && webResponse == null)
            {
                throw new WebException("Timeout", WebExceptionStatus.Timeout);
            }

            // Reached with a response whose GetResponseStream returned null.
            if (webResponseStream == null)
            {
                throw new WebException("Could not get an answer");
            }

            string response;
            using (var sr = new StreamReader(webResponseStream))
            {
                response = sr.ReadToEnd();
            }

            return GetResponseUri(response);
        }
        finally
        {
            // Both objects are disposed in reverse order of creation, even when an exception is
            // thrown.
            webResponseStream?.Dispose();
            webResponse?.Dispose();
        }
    }

    private static void ProcessResponseError(string errorCode)
    {
        // Parsing ignores case, and unparsable text maps to Unknown ("unknown error"). A numeric
        // string that matches no named member still parses and falls to the default arm, which
        // echoes the raw code.
        if (!Enum.TryParse(errorCode, true, out ErrorCode errorCodeValue))
        {
            errorCodeValue = ErrorCode.Unknown;
        }

        var errorMessage = errorCodeValue switch
        {
            ErrorCode.VkeyUserCountExceed => "user count exceed",
            ErrorCode.VkeyKeyExpire => "signature expire",
            ErrorCode.VkeyEncrypt => "encrypt signature",
            ErrorCode.UploadCountFiles => "count files",
            ErrorCode.UploadExtension => "extension",
            ErrorCode.UploadContentLength => "upload length",
            ErrorCode.Vkey => "document signature",
            ErrorCode.Convert => "convertation",
            ErrorCode.ConvertTimeout => "convertation timeout",
            ErrorCode.Unknown => "unknown error",
            ErrorCode.Database => "database",
            ErrorCode.ConvertPassword => "password",
            ErrorCode.ConvertDownload => "download",
            _ => "errorCode = " + errorCode
        };
        // This always throws, so callers never continue past an error field.
        throw new InvalidOperationException(errorMessage);
    }

    private static string GetResponseUri(string? response)
    {
        if (string.IsNullOrEmpty(response))
        {
            throw new ArgumentException("Invalid param", "response " + response);
        }

        // Invalid JSON throws from Parse itself, before the null check below.
        var jResponse = Newtonsoft.Json.Linq.JObject.Parse(response);

        if (jResponse == null)
        {
            throw new WebException("Invalid answer format");
        }

        var errorCode = jResponse.Value<string>("error");
        if (!string.IsNullOrEmpty(errorCode))
        {
            ProcessResponseError(errorCode);
        }

        var isEndConvert = jResponse.Value<bool>("endConvert");

        int result;
        var uri = string.Empty;

        // Only a finished conversion supplies fileUrl; otherwise uri stays empty.
        if (isEndConvert)
        {
            uri = jResponse.Value<string>("fileUrl");
            result = 100;
        }
        else
        {
            // Progress is capped at 99 while unfinished, e.g. percent 100 with endConvert false
            // becomes 99. It then only appears in the exception below, because uri is still empty.
            result = jResponse.Value<int>("percent");
            if (result >= 100)
            {
                result = 99;
            }
        }

        if (string.IsNullOrEmpty(uri))
        {
            throw new InvalidOperationException($"Response contains empty url {response} {result}");
        }

        return uri;
    }
}
