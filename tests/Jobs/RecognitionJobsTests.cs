/*
 * Runs one end-to-end test. It uploads a generated one-page PDF, asks the started program to
 * recognise it into DOCX, and checks the downloaded result's text. RecognitionHostFactory starts
 * the recognition server process when first asked, under a lock, and kills it when the host is
 * disposed. The test signs in as a freshly registered company owner and polls the user task,
 * running RecognitionDocumentCheckingCommand through CommandScheduler each round. It then opens
 * the DOCX with OpenXml. Pdf writes the PDF bytes by hand, cross-reference table included.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using Bsa.Msa.Common.Services.Commands;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Storage.Server.Processing.Commands;
using Storage.Server.Tests.Host;
using Xunit;
using static Storage.Server.Tests.Jobs.SignedInClient;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// The program as it starts, beside the recognition (OCR) server stand-in at its TrackTrackUrl (sql/035:
/// http://localhost:5095, started here when nothing answers there).
/// </summary>
public sealed class RecognitionHostFactory : HostFactory
{
    private readonly object _sync = new();
    private Process _recognitionServer;

    public void EnsureRecognitionServer()
    {
        lock (_sync)
        {
            // The null check keeps one process per factory, and the probe skips starting when a
            // server already answers. In that case nothing is started, so Dispose kills nothing.
            if (_recognitionServer == null && !StandInProcess.Answers("http://localhost:5095/api/recognition/check/0/"))
            {
                _recognitionServer = StandInProcess.Start("RecognitionServer", "http://localhost:5095", "/api/recognition/check/0/");
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Only a process this factory started and that is still running is killed. The whole tree
        // goes so no child keeps the port, and the wait is capped at ten seconds.
        if (disposing && _recognitionServer is { HasExited: false })
        {
            _recognitionServer.Kill(entireProcessTree: true);
            _recognitionServer.WaitForExit(10000);
        }
        // Clearing the field afterwards makes a second Dispose call do nothing more to the
        // process.
        _recognitionServer?.Dispose();
        _recognitionServer = null;
    }
}

/// <summary>Job 1: a PDF is recognised into a document of the format asked for (PUT /api/v1/Documents/Recognition).</summary>
public class RecognitionJobsTests : IClassFixture<RecognitionHostFactory>
{
    private readonly RecognitionHostFactory _factory;

    public RecognitionJobsTests(RecognitionHostFactory factory) => _factory = factory;

    /// <summary>
    /// A registered owner's PDF with a text layer is sent to the recognition server (the bus's start handler); the
    /// checking command, run here as its schedule would every five minutes, finds the task completed, and the result
    /// is saved as a DOCX document in the PDF's folder that holds the PDF's words.
    /// </summary>
    [Fact]
    public async Task PdfIsRecognisedIntoADocxHoldingItsWords()
    {
        _factory.EnsureRecognitionServer();
        using var http = _factory.CreateClient();
        var (email, _, _) = await RegisterCompanyAsync(http);
        // The header lives on the client, so every Send and the later download carry the owner's
        // credentials.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(email + ":" + OwnerPassword)));
        async Task<JToken> Send(HttpMethod method, string url, HttpContent content = null)
        {
            using var request = new HttpRequestMessage(method, url) { Content = content };
            using var response = await http.SendAsync(request);
            return Parse(((int)response.StatusCode, await response.Content.ReadAsStringAsync()));
        }

        var folderId = (long)Assert.Single(await Send(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?type=MyDocument"))["id"];
        // An eight-character random suffix makes the words unique, so a matching DOCX can only
        // come from this upload.
        var words = "Ledger of barley " + Guid.NewGuid().ToString("N")[..8];
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(Pdf(words));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(file, "File", "ledger.pdf");
        form.Add(new StringContent(folderId.ToString()), "DirectoryId");
        var pdfId = (long)Assert.Single(await Send(HttpMethod.Post, "/api/v1/Documents/Upload", form))["id"];

        var taskId = (long)(await Send(HttpMethod.Put, "/api/v1/Documents/Recognition", new StringContent(
            "{\"documentId\":" + pdfId + ",\"toDirectoryId\":0,\"type\":\"docx\"}", Encoding.UTF8, "application/json")))["result"];
        var scheduler = _factory.Services.GetRequiredService<CommandScheduler>();
        var task = await Send(HttpMethod.Get, "/api/v1/UserTask?id=" + taskId);
        // Polls at most 60 times, 500 ms apart (about 30 seconds), and runs the checking command
        // itself each round rather than waiting for its schedule. The loop stops as soon as the
        // status is 3.
        for (var i = 0; i < 60 && (int)task["status"] != 3; i++)
        {
            await Task.Delay(500);
            scheduler.Run(typeof(RecognitionDocumentCheckingCommand), null);
            task = await Send(HttpMethod.Get, "/api/v1/UserTask?id=" + taskId);
        }
        // The task JSON is the failure message, so a timeout shows the last state seen.
        Assert.True((int)task["status"] == 3, task.ToString());

        var folder = Assert.Single(await Send(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?id=" + folderId));
        // The result is looked for in the PDF's folder under the PDF's name with a .docx
        // extension: ledger.pdf gives ledger.docx.
        var docx = folder["documents"].Single(x => (string)x["name"] == "ledger.docx");
        using var download = await http.GetAsync("/api/v1/Documents/Download?id=" + (long)docx["id"]);
        using var document = WordprocessingDocument.Open(new MemoryStream(await download.Content.ReadAsByteArrayAsync()), false);
        Assert.Equal(words, document.MainDocumentPart!.Document.Body!.InnerText);
    }

    /// <summary>A one-page PDF whose text layer holds the given words (Helvetica).</summary>
    private static byte[] Pdf(string words)
    {
        // Draws the words at 72,720 in 18-point F1. They go in unescaped, so they must hold no
        // parentheses or backslashes.
        var content = "BT /F1 18 Tf 72 720 Td (" + words + ") Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The offset is taken before each object is written. The text is ASCII, so
            // StringBuilder length equals the byte offset. Index i becomes object i+1, matching
            // references such as 2 0 R.
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 heads the free list, so Size is the object count plus one: 6 for five objects.
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        // Offsets are padded to ten digits (offset 9 becomes 0000000009) because xref entries have
        // a fixed width.
        offsets.ForEach(x => pdf.Append(x.ToString("D10")).Append(" 00000 n \n"));
        // startxref points at the xref keyword's offset, saved before the table was appended.
        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
