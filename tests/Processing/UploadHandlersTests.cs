/*
 * Drives the upload routes of the started program over HTTP and waits for the work that follows on
 * the bus. Each test signs in through SignedInClient and posts multipart forms built by Form. It
 * then polls with EventuallyAsync until the avatar or preview can be read back, because that
 * result exists only after a handler has run. SendAsync carries the client's token and returns raw
 * bytes, so binary avatars and JSON bodies go through one path. The deletion test also queries the
 * database with Dapper to check the preview link rows by file id.
 */
using System.Net.Http.Headers;
using Dapper;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Storage.Server.Tests.Jobs;
using Xunit;

namespace Storage.Server.Tests.Processing;

/// <summary>
/// Uploads whose follow-up runs on the bus: the avatar saved by the profile route and made by the 009
/// PersistAvatarImageMessageHandler, and the preview that the document upload asks FileToCheckPreviewMessageHandler for.
/// </summary>
public class UploadHandlersTests : IClassFixture<HostFactory>
{
    /// <summary>
    /// One host shared by every test in the class through xUnit's class fixture, so uploads from
    /// different tests land in the same running program.
    /// </summary>
    private readonly HostFactory _factory;

    public UploadHandlersTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// Builds a 4x4 PNG filled entirely with red, so any pixel the avatar test samples must come
    /// back red.
    /// </summary>
    private static byte[] Png()
    {
        using var bitmap = new SKBitmap(4, 4);
        bitmap.Erase(SKColors.Red);
        return SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// Sends a GET when no content is given and a POST otherwise. The body is returned as bytes
    /// because avatar reads answer binary image data.
    /// </summary>
    private async Task<(int Status, byte[] Body)> SendAsync(SignedInClient client, string url, HttpContent content = null)
    {
        using var http = _factory.CreateClient();
        using var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = content };
        // The token is added without header validation, so it is sent exactly as SignedInClient
        // holds it and is not parsed as scheme plus parameter.
        request.Headers.TryAddWithoutValidation("Authorization", client.Token);
        using var response = await http.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// Puts the file part under the given form field with its file name and content type; each
    /// extra pair becomes a plain string field.
    /// </summary>
    private static MultipartFormDataContent Form(string field, string name, string type, byte[] bytes, params (string, string)[] values)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(type);
        var form = new MultipartFormDataContent { { file, field, name } };
        foreach (var (key, value) in values)
        {
            form.Add(new StringContent(value), key);
        }
        return form;
    }

    /// <summary>
    /// Calls read up to 60 times with a 500 ms pause after each miss, about 30 seconds in all, and
    /// yields null if nothing ever came back.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T>> read) where T : class
    {
        // The delay sits in the increment clause, so it runs only after a read that returned null,
        // including the last one.
        for (var i = 0; i < 60; i++, await Task.Delay(500))
        {
            if (await read() is { } found)
            {
                return found;
            }
        }
        return null;
    }

    [Fact]
    public async Task UploadedAvatarIsStoredThroughTheBusAndReadBack()
    {
        var client = new SignedInClient(_factory, RoleType.SuperUser);
        var upload = await SendAsync(client, "/api/v1/Profile/UploadAvatar", Form("FormFile", "me.png", "image/png", Png()));
        // The upload route is expected to answer 200 with the bare text -1 at once; the stored
        // avatar shows up only later.
        Assert.Equal((200, "-1"), (upload.Status, System.Text.Encoding.UTF8.GetString(upload.Body)));

        var avatar = await EventuallyAsync(async () =>
        {
            // A non-200 status means the handler has not saved the avatar yet, so null makes
            // EventuallyAsync try again.
            var read = await SendAsync(client, "/api/v1/Profile/GetAvatar?id=" + client.UserId + "&numPhoto=0");
            return read.Status == 200 ? read.Body : null;
        });
        using var image = SKBitmap.Decode(avatar);
        // Size and colour match the 4x4 red source, so the image went through the bus unchanged in
        // both.
        Assert.Equal((4, 4, SKColors.Red), (image.Width, image.Height, image.GetPixel(1, 1)));
    }

    [Fact]
    public async Task TextGivenAsAnAvatarImageIsRefused()
    {
        var client = new SignedInClient(_factory, RoleType.SuperUser);
        var upload = await SendAsync(client, "/api/v1/Profile/UploadAvatar",
            Form("FormFile", "me.png", "image/png", "not an image"u8.ToArray()));
        Assert.Equal((400, "Unknown image format"), (upload.Status, System.Text.Encoding.UTF8.GetString(upload.Body)));
    }

    [Fact]
    public async Task UploadedDocumentGetsAPreview()
    {
        var client = new SignedInClient(_factory);
        var upload = await SendAsync(client, "/api/v1/Documents/Upload",
            Form("File", "picture.png", "image/png", Png(), ("DirectoryId", client.CreateFolder().ToString())));
        Assert.Equal(200, upload.Status);
        // The upload answers a JSON array of created documents; the single picture is element 0.
        var id = (long)JArray.Parse(System.Text.Encoding.UTF8.GetString(upload.Body))[0]["id"];

        var preview = await EventuallyAsync(async () =>
        {
            // The base64 field stays null until the preview handler has run, which keeps the
            // polling going.
            var (_, body) = await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/FilePreviews", "{\"documentIds\":[" + id + "]}");
            return (string)JArray.Parse(body)[0]["base64"];
        });
        using var image = SKBitmap.Decode(Convert.FromBase64String(preview));
        // The preview is expected at 140x140 even though the source is only 4x4.
        Assert.Equal((140, 140), (image.Width, image.Height));
    }

    /// <summary>
    /// A document with a preview, deleted for good (DocumentRepository.Delete), takes the preview's link with it and
    /// leaves the other document of its folder; the link was looked up by the document's id taken as a file id.
    /// </summary>
    [Fact]
    public async Task DocumentDeletedForGoodTakesItsPreviewLinkAndLeavesTheOtherDocument()
    {
        var client = new SignedInClient(_factory);
        var folderId = client.CreateFolder().ToString();
        var upload = await SendAsync(client, "/api/v1/Documents/Upload", Form("File", "picture.png", "image/png", Png(), ("DirectoryId", folderId)));
        var id = (long)JArray.Parse(System.Text.Encoding.UTF8.GetString(upload.Body))[0]["id"];
        // Waits for the preview first, so the link row exists before the deletion that should
        // remove it.
        Assert.NotNull(await EventuallyAsync(async () =>
        {
            var (_, body) = await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/FilePreviews", "{\"documentIds\":[" + id + "]}");
            return (string)JArray.Parse(body)[0]["base64"];
        }));
        // A second document in the same folder, used to show the deletion touches only the
        // picture.
        var note = await SendAsync(client, "/api/v1/Documents/Upload", Form("File", "note.txt", "text/plain", "note"u8.ToArray(), ("DirectoryId", folderId)));
        var kept = (long)JArray.Parse(System.Text.Encoding.UTF8.GetString(note.Body))[0]["id"];
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        // Reads the file id straight from the table, because the link rows are counted by file id
        // after the document is gone.
        var fileId = connection.ExecuteScalar<long>(@"SELECT ""FileId"" FROM public.""Documents"" WHERE ""Id"" = :id", new { id });

        // Both delete responses are ignored; only the link table and the folder listing are
        // checked afterwards.
        await client.SendAsync(HttpMethod.Delete, "/api/v1/Documents?id=" + id);
        await client.SendAsync(HttpMethod.Post, "/api/v1/Documents/Delete", "{\"ids\":[" + id + "],\"ignoreCache\":true}");

        Assert.Equal(0L, connection.ExecuteScalar<long>(@"SELECT COUNT(*) FROM public.""FilePreviewLinks"" WHERE ""FileId"" = :fileId", new { fileId }));
        var folder = SignedInClient.Parse(await client.SendAsync(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?id=" + folderId));
        Assert.Equal(new[] { kept }, folder[0]["documents"].Select(x => (long)x["id"]).ToArray());
    }
}
