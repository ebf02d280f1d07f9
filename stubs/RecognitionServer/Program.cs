// Stand-in for the outside document recognition (OCR) server (not available here): an HTTP server on this machine
// answering the three calls of 004's RecognitionDocumentService, which the program reaches through its TrackTrackUrl
// setting (a MessageSettings row that sql/035_recognition_server_settings.sql writes: http://localhost:5095, where this
// listens unless "Urls" says otherwise). The ?token= that each call carries (the TrackTrackToken setting) is not checked.
//   POST /api/recognition/start/  multipart input_file (the PDF), recognition_type ("docx", or "xlsx_invoice" for xlsx:
//        taken as given) and output_format (docx or xlsx, the formats the program's route accepts): answers
//        {"status":"success","task_id":N} and recognises the file in the background (Recognizer.cs). A request without
//        a file, or asking for another format, is refused with 400 {"status":"error","message":...}.
//   GET  /api/recognition/check/{id}/  {"status":"queued"|"processing"|"completed"|"error","result_file","message"}:
//        result_file is the (relative) address of the result once completed, message the failure on error; an
//        unknown task answers 404 with status "error".
//   GET  /api/recognition/result/{id}/  the result file, with its media type.
// Tasks and their results are kept in memory while the server runs.

using System.Collections.Concurrent;
using RecognitionServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["Urls"]))
    builder.WebHost.UseUrls("http://localhost:5095");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var app = builder.Build();
var tasks = new ConcurrentDictionary<long, RecognitionTask>();
var lastId = new long[1];
var logger = app.Logger;

app.MapPost("/api/recognition/start/", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
        return Refused("A multipart form with input_file is expected");
    var form = await request.ReadFormAsync();
    var file = form.Files["input_file"];
    if (file == null || file.Length == 0)
        return Refused("input_file is missing");
    var format = form["output_format"].ToString().Trim().ToLowerInvariant();
    if (!Recognizer.MediaTypes.ContainsKey(format))
        return Refused("Unknown output_format: " + format);

    using var input = new MemoryStream();
    await file.CopyToAsync(input);
    var id = Interlocked.Increment(ref lastId[0]);
    var resultName = Path.GetFileNameWithoutExtension(file.FileName) + "." + format;
    tasks[id] = new RecognitionTask("queued");
    logger.LogInformation("Task {Id}: {Name} ({Bytes} bytes), {Type} to {Format}", id, file.FileName, input.Length,
        form["recognition_type"].ToString(), format);
    _ = Task.Run(() => Recognise(id, input.ToArray(), format, resultName));
    return Results.Json(new { status = "success", task_id = id });
});

app.MapGet("/api/recognition/check/{id:long}/", (long id) => tasks.TryGetValue(id, out var task)
    ? Results.Json(new
    {
        status = task.Status,
        result_file = task.Result != null ? $"/api/recognition/result/{id}/" : null,
        message = task.Message
    })
    : Results.Json(new { status = "error", message = "Unknown task " + id }, statusCode: StatusCodes.Status404NotFound));

app.MapGet("/api/recognition/result/{id:long}/", (long id) => tasks.TryGetValue(id, out var task) && task.Result != null
    ? Results.File(task.Result, Recognizer.MediaTypes[task.Format], task.FileName)
    : Results.NotFound());

app.Run();

void Recognise(long id, byte[] pdf, string format, string resultName)
{
    tasks[id] = new RecognitionTask("processing");
    try
    {
        var pages = Recognizer.ReadPages(pdf, table: format == "xlsx", out var how);
        var result = format == "xlsx" ? Recognizer.WriteXlsx(pages) : Recognizer.WriteDocx(pages);
        tasks[id] = new RecognitionTask("completed", Result: result, Format: format, FileName: resultName);
        logger.LogInformation("Task {Id}: {Pages} page(s) read from {How}, {Format} of {Bytes} bytes written", id,
            pages.Count, how, format, result.Length);
    }
    catch (Exception exception)
    {
        tasks[id] = new RecognitionTask("error", Message: exception.Message);
        logger.LogWarning("Task {Id} failed: {Error}", id, exception.Message);
    }
}

static IResult Refused(string message) =>
    Results.Json(new { status = "error", message }, statusCode: StatusCodes.Status400BadRequest);

internal sealed record RecognitionTask(string Status, string Message = null, byte[] Result = null, string Format = null,
    string FileName = null);
