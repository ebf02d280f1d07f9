
namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Invalid is kept apart from NotExists for values that are not addresses.
    /// </summary>
    public enum EmailExistsStatus
    {
        None = 0,
        Exists = 1,
        NotExists = 2,
        Invalid = 3
    }
}
