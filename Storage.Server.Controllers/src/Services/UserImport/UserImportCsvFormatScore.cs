/*
 * Result of scoring one CSV reading: a weighted Total for comparing readings, plus the counts it
 * was built from.
 */
namespace Storage.Server.Controllers.Services.UserImport;

internal sealed class UserImportCsvFormatScore
{
    internal int Total { get; init; }
    internal int Width { get; init; }
    internal int HeaderMatches { get; init; }
    internal int MandatoryHeaders { get; init; }
    internal int SampledRows { get; init; }
    internal int ValidEmails { get; init; }
    internal int GoodNames { get; init; }
    internal int BadNames { get; init; }
    internal int NameScore { get; init; }
    internal bool HasStrongPositionalData { get; init; }
    /// <summary>
    /// Three means the FirstName, LastName and Email headers all matched.
    /// </summary>
    internal bool HasMandatoryHeaders => MandatoryHeaders == 3;
}
