/*
 * Keeps each mailbox's list of blocked sender addresses in PostgreSQL through Dapper and returns
 * them with a display name, contact id, user id and avatar flag. GetByUserEmailId and Add each
 * define a blocked_sender CTE, a filtered select or an insert with RETURNING, in front of the
 * shared SenderDataSelect text. Both reads therefore use the same contact lookup and the same
 * visibility filter, driven by the caller's customer ids, address book ids and global access flag.
 * GetExistingEmails and Exists compare addresses exactly against stored rows, and Delete removes a
 * row only within its mailbox.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Dal.Postgre.Impl.Emails;

/// <summary>
/// Blocked senders are stored per mailbox and enriched with at most one matching contact or user
/// that the caller may see.
/// </summary>
public sealed class EmailBlockedSenderRepository : RepositoryBase, IEmailBlockedSenderRepository
{
    /// <summary>
    /// Expects a CTE named blocked_sender to be defined before it. The lateral subquery matches
    /// contacts by trimmed, lower-cased Email or Login against the stored address. That only
    /// matches if stored addresses are already lower-case and trimmed.
    /// </summary>
    private const string SenderDataSelect =
        """
            SELECT
                blocked_sender."Id",
                blocked_sender."UserEmailId",
                blocked_sender."Email",
                blocked_sender."CreatedAt",
                COALESCE(sender."Name", blocked_sender."Email") AS "Name",
                sender."ContactId",
                sender."UserId",
                COALESCE(sender."HasAvatar", FALSE) AS "HasAvatar"
            FROM blocked_sender
            LEFT JOIN LATERAL
            (
                SELECT
                    COALESCE(
                        NULLIF(c."FullName", ''),
                        NULLIF(u."Name", ''),
                        blocked_sender."Email") AS "Name",
                    c."Id" AS "ContactId",
                    u."Id" AS "UserId",
                    u."PhotoId" IS NOT NULL AS "HasAvatar"
                FROM public."Contacts" c
                LEFT JOIN public."Users" u ON u."ContactId" = c."Id" AND u."Status" <> -1
                WHERE
                    c."State" <> -1 AND
                    (
                        lower(btrim(c."Email")) = blocked_sender."Email"
                        OR lower(btrim(c."Login")) = blocked_sender."Email"
                    ) AND
                    (
                        (
                            u."Id" IS NOT NULL AND
                            (
                                :hasGlobalCustomerAccess OR
                                u."CustomerId" = ANY(:customerIds) OR
                                u."Id" IN
                                (
                                    SELECT uar."UserId"
                                    FROM public."UserAccessRights" uar
                                    WHERE
                                        uar."EntityId" = ANY(:customerIds) AND
                                        uar."EntityType" = :customerEntityType AND
                                        uar."Type" > :denyAccessType
                                )
                            )
                        )
                        OR
                        (
                            u."Id" IS NULL AND
                            c."Id" IN
                            (
                                SELECT uabl."ContactId"
                                FROM public."UserAddressBookLinks" uabl
                                WHERE uabl."AddressBookId" = ANY(:addressBookIds)
                            )
                        )
                    )
                ORDER BY u."Id" IS NULL, c."Id"
                LIMIT 1
            ) sender ON TRUE
            """;

    public EmailBlockedSenderRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// When a contact matches, one with a linked active user wins over one without, because false
    /// sorts before true in the ORDER BY; ties go to the lowest contact id. A user whose Status is
    /// -1 is dropped by the LEFT JOIN condition, so its contact is treated as userless and is
    /// visible only through one of addressBookIds. With no visible match, Name falls back to the
    /// stored address, ContactId and UserId are null and HasAvatar is false.
    /// </summary>
    public List<EmailBlockedSender> GetByUserEmailId(
        long userEmailId,
        List<int> customerIds,
        List<long> addressBookIds,
        bool hasGlobalCustomerAccess)
    {
        // Empty lists are allowed and turn into ANY('{}'), which matches nothing. Null is
        // rejected.
        ArgumentNullException.ThrowIfNull(customerIds);
        ArgumentNullException.ThrowIfNull(addressBookIds);

        // The $$ raw string makes the doubled braces the interpolation hole, so the shared SQL is
        // spliced in as text while every value below stays a bound parameter. The final ORDER BY
        // sorts the outer rows alphabetically by address.
        var sql =
            $$"""
            WITH blocked_sender AS
            (
                SELECT "Id", "UserEmailId", "Email", "CreatedAt"
                FROM public."EmailBlockedSenders"
                WHERE "UserEmailId" = :userEmailId
            )
            {{SenderDataSelect}}
            ORDER BY blocked_sender."Email";
            """;

        using (var connection = GetConnection())
        {
            // The enum values are cast to int so they compare as numbers with EntityType and Type.
            // A user counts as reachable through UserAccessRights only when Type is greater than
            // the Deny value on one of the given customers.
            return connection.Query<EmailBlockedSender>(
                    sql,
                    new
                    {
                        userEmailId,
                        customerIds = customerIds.ToArray(),
                        addressBookIds = addressBookIds.ToArray(),
                        customerEntityType = (int)EntityTypes.Customer,
                        denyAccessType = (int)AccessType.Deny,
                        hasGlobalCustomerAccess
                    },
                    commandType: CommandType.Text)
                .ToList();
        }
    }

    /// <summary>
    /// Returns those of the given addresses that are already blocked for the mailbox. A null or
    /// empty input returns an empty list without a query.
    /// </summary>
    public List<string> GetExistingEmails(long userEmailId, List<string> emails)
    {
        if (emails == null || emails.FastAny() == false)
            return new List<string>();

        using (var connection = GetConnection())
        {
            // Email is compared exactly, so callers must pass addresses in the same case and
            // trimming as stored. ON CONFLICT on (UserEmailId, Email) requires a unique index on
            // those columns, so each address comes back at most once even if the input repeats it,
            // in no guaranteed order.
            return connection.Query<string>(
                    """
                    SELECT "Email"
                    FROM public."EmailBlockedSenders"
                    WHERE "UserEmailId"=:userEmailId
                      AND "Email" = ANY(:emails);
                    """,
                    new { userEmailId, emails = emails.ToArray() },
                    commandType: CommandType.Text)
                .ToList();
        }
    }

    /// <summary>
    /// The inserted row flows straight from RETURNING into the lateral lookup in the same
    /// statement. The caller gets back the new Id and CreatedAt plus the same enrichment
    /// GetByUserEmailId would show for these visibility inputs.
    /// </summary>
    public EmailBlockedSender Add(
        long userEmailId,
        string email,
        List<int> customerIds,
        List<long> addressBookIds,
        bool hasGlobalCustomerAccess)
    {
        // Checked before any SQL runs, so a null list fails without touching the table.
        ArgumentNullException.ThrowIfNull(customerIds);
        ArgumentNullException.ThrowIfNull(addressBookIds);

        // On a duplicate (UserEmailId, Email), DO NOTHING makes RETURNING produce no row.
        // QuerySingle then throws, so callers should check Exists first.
        var sql =
            $$"""
            WITH blocked_sender AS
            (
                INSERT INTO public."EmailBlockedSenders" ("UserEmailId", "Email")
                VALUES (:userEmailId, :email)
                ON CONFLICT ("UserEmailId", "Email") DO NOTHING
                RETURNING "Id", "UserEmailId", "Email", "CreatedAt"
            )
            {{SenderDataSelect}};
            """;

        using (var connection = GetConnection())
        {
            // QuerySingle also throws if the statement ever returned more than one row; LIMIT 1 in
            // the lateral subquery keeps it to one row per inserted address.
            return connection.QuerySingle<EmailBlockedSender>(
                sql,
                new
                {
                    userEmailId,
                    email,
                    customerIds = customerIds.ToArray(),
                    addressBookIds = addressBookIds.ToArray(),
                    customerEntityType = (int)EntityTypes.Customer,
                    denyAccessType = (int)AccessType.Deny,
                    hasGlobalCustomerAccess
                });
        }
    }

    /// <summary>
    /// Deletes only when the row belongs to the given mailbox. Returns false if nothing matched.
    /// </summary>
    public bool Delete(long userEmailId, long id)
    {
        using (var connection = GetConnection())
        {
            var count = connection.Execute(
                """
                DELETE FROM public."EmailBlockedSenders"
                WHERE "UserEmailId"=:userEmailId AND "Id"=:id;
                """,
                new { userEmailId, id },
                commandType: CommandType.Text);
            // Any deleted row counts as success; a wrong mailbox for an existing id deletes
            // nothing and yields false.
            return count > 0;
        }
    }

    public bool Exists(long userEmailId, string email)
    {
        using (var connection = GetConnection())
        {
            // EXISTS always yields a non-null boolean, so the scalar conversion never meets a
            // missing value. The match is exact on Email, as in GetExistingEmails.
            return connection.ExecuteScalar<bool>(
                """
                SELECT EXISTS(SELECT 1 FROM public."EmailBlockedSenders"
                    WHERE "UserEmailId"=:userEmailId AND "Email"=:email);
                """,
                new { userEmailId, email });
        }
    }
}
