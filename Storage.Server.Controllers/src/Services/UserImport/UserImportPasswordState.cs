namespace Storage.Server.Controllers.Services.UserImport;

/// <summary>
/// What an import row says about the user's password: nothing sent (kept as is), sent empty
/// (cleared) or sent with a value (specified).
/// </summary>
internal enum UserImportPasswordState
{
    Unchanged = 0,
    Cleared = 1,
    Specified = 2
}
