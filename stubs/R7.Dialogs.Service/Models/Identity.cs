// Stand-in for the outside library R7.Dialogs.Service (dialogs-service client); see R7.Dialogs.Service.csproj.
namespace R7.Dialogs.Service.Models;

/// <summary>The storage user a dialogs call is made for.</summary>
public sealed class DialogsUser
{
    public long Id { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }

    public int? CustomerId { get; set; }
}

/// <summary>
/// Credentials the dialogs service uses to call back the storage (Ks24) for the user: the storage
/// address and the user's access token.
/// </summary>
public sealed class Ks24Credentials
{
    public string ServerUrl { get; set; }

    public string AccessToken { get; set; }
}

/// <summary>Settings of the dialogs service.</summary>
public sealed class DialogsServiceOptions
{
    /// <summary>Public address of the storage, used to build document edit links.</summary>
    public string StorageUrl { get; set; }

    /// <summary>Storage folder under which chat upload folders are created.</summary>
    public long UploadRootFolderId { get; set; }

    /// <summary>Address of the call media server that call connections point to.</summary>
    public string CallServerUrl { get; set; }

    /// <summary>Lifetime of a guest call link.</summary>
    public TimeSpan GuestLinkLifetime { get; set; } = TimeSpan.FromHours(24);
}

/// <summary>An error of the dialogs service with the HTTP status it answers with.</summary>
public sealed class DialogsServiceException : Exception
{
    public DialogsServiceException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }

    public static DialogsServiceException NotFound(string what) => new(404, what + " not found");

    public static DialogsServiceException Forbidden(string message) => new(403, message);

    public static DialogsServiceException BadRequest(string message) => new(400, message);
}
