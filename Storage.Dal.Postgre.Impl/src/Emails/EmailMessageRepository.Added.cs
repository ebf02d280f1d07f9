using System.Data;
using Dapper;

namespace Storage.Dal.Postgre.Impl.Emails;

/// <summary>
/// The member of IEmailMessageRepository that neither EmailMessageRepository.cs nor its second
/// copy holds.
/// </summary>
public sealed partial class EmailMessageRepository
{
    /// <inheritdoc />
    public void DeleteAttachmentsByHash(List<string> filenamesHashes)
    {
        if (filenamesHashes == null || filenamesHashes.Count == 0) return;
        // As in Delete, the stored files go first, while the attachment rows still point at them.
        const string query = """
            DELETE FROM public."Files" WHERE "Id" IN (SELECT "FileId" FROM public."EmailAttachments" WHERE "Hash" = ANY(:hashes));
            DELETE FROM public."EmailAttachments" WHERE "Hash" = ANY(:hashes);
            """;
        using var connection = GetConnection();
        using var transaction = connection.BeginTransaction();
        connection.Execute(query, new { hashes = filenamesHashes.Distinct().ToArray() }, transaction);
        transaction.Commit();
    }
}
