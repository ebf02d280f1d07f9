/*
 * Pairs an imported password's state with its hash bytes in one record.
 */
using System.Security.Cryptography;

namespace Storage.Server.Controllers.Services.UserImport;

/// <summary>
/// Record equality compares the Hash array by reference, not by contents.
/// </summary>
internal sealed record UserImportPasswordFingerprint(
    UserImportPasswordState State,
    byte[] Hash);
