/*
 * Checks PostgreSQL repository rules directly against the shared database from Database.Provider.
 * Each test makes its keys unique with a GUID or a large random number, so repeated runs do not
 * meet each other's rows. Where a rule cannot be seen through a repository reader, the test reads
 * or writes rows with raw SQL through Dapper on a connection from Connection. Each test creates
 * its own repository instance.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.Addresses;
using Storage.Dal.Postgre.Impl.Chats;
using Storage.Dal.Postgre.Impl.Contacts;
using Storage.Dal.Postgre.Impl.Emails;
using Storage.Dal.Postgre.Impl.Events;
using Storage.Dal.Postgre.Impl.Projects;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Addresses.Entities;
using Xunit;

namespace Storage.Server.Tests.Dal;

/// <summary>
/// The rules of the PostgreSQL repositories that the contact, e-mail, calendar and project jobs rest on:
/// upserts and their conflict handling, soft delete and restore, and the customer access-right filter.
/// </summary>
public class RepositoryRulesTests
{
    /// <summary>
    /// Returns a new connection on each call; callers dispose it with using.
    /// </summary>
    private static System.Data.IDbConnection Connection() =>
        Database.Provider.GetConnection(Storage.Server.Dal.ConstsRepositories.StorageServerConnection);

    [Fact]
    public void ContactSaveDedupesOnExternalIdSoftDeleteHidesAndSaveRestores()
    {
        var repository = new ContactRepository(Database.Provider);
        // The GUID makes the ExternalId unique to this run, so the dedupe can only match this
        // test's row.
        var externalId = "p005-" + Guid.NewGuid();

        var first = repository.Save([new Contact { ExternalId = externalId, FirstName = "Anna", Surname = "Lind" }]).Single();
        // A second insert with the same ExternalId maps to the stored contact instead of adding a row.
        var second = repository.Save([new Contact { ExternalId = externalId, FirstName = "Other" }]).Single();
        Assert.True(first.Id > 0);
        Assert.Equal(first.Id, second.Id);
        // The second save carried FirstName "Other", yet the stored name is still "Anna". Matching
        // on ExternalId therefore returned the stored contact without overwriting it.
        Assert.Equal("Anna", repository.Get(first.Id).FirstName);

        // Soft delete: the row stays, every reader leaves it out.
        repository.Delete(first.Id);
        Assert.Null(repository.Get(first.Id));
        // Both the single-id reader and the list reader leave the deleted contact out.
        Assert.Empty(repository.Get([first.Id]));
        using (var connection = Connection())
        {
            // Reads State directly because the repository readers no longer return the row.
            Assert.Equal(ContactStateConstants.Deleted,
                connection.ExecuteScalar<int>(@"SELECT ""State"" FROM public.""Contacts"" WHERE ""Id"" = :id", new { id = first.Id }));
        }

        // Saving the contact again (an update by Id) writes it back as active.
        first.FirstName = "Anne";
        // first carries its Id, so this save updates the existing row and also makes it active
        // again.
        repository.Save([first]);
        var restored = repository.Get(first.Id);
        Assert.NotNull(restored);
        Assert.Equal("Anne", restored.FirstName);
    }

    [Fact]
    public void EventAttendingSaveOfANewItemUpdatesTheRowOfTheSameEventContactAndDates()
    {
        var repository = new EventAttendingRepository(Database.Provider);
        // The id is drawn between 1,000,000,000 and long.MaxValue, so it does not meet events from
        // other runs.
        var eventId = Random.Shared.NextInt64(1_000_000_000, long.MaxValue);
        var start = new DateTime(2026, 5, 4, 10, 0, 0);
        var end = start.AddHours(1);

        var saved = repository.Save(new EventAttending { EventId = eventId, ContactId = 7, StartDate = start, EndDate = end, Type = AttendingType.None });
        // Same event, contact and dates as the first save but with no Id: the row saved above is
        // updated rather than a second one added.
        var again = repository.Save(new EventAttending { EventId = eventId, ContactId = 7, StartDate = start, EndDate = end, Type = AttendingType.WillVisit, Description = "yes" });
        // A different contact on the same event gives a separate row.
        repository.Save(new EventAttending { EventId = eventId, ContactId = 8, StartDate = start, EndDate = end, Type = AttendingType.None });

        Assert.Equal(saved.Id, again.Id);
        // Filtering by contact 7 returns only that contact's row, which now carries the updated
        // Type and Description.
        var mine = Assert.Single(repository.GetByEvents([eventId], 7));
        Assert.Equal(AttendingType.WillVisit, mine.Type);
        Assert.Equal("yes", mine.Description);
        // A null contact returns every row of the event: one for contact 7 and one for contact 8.
        Assert.Equal(2, repository.GetByEvents([eventId], null).Count);

        // A delete names the contact: another contact's id removes nothing.
        repository.Delete(saved.Id, 8);
        // Delete with contact 8 and the id of contact 7's row removes nothing, so both rows
        // remain.
        Assert.Equal(2, repository.GetByEvents([eventId], null).Count);
        // Deleting by event and contact 7 leaves only contact 8's row.
        repository.DeleteByEventAndUser(eventId, 7);
        Assert.Equal(8, Assert.Single(repository.GetByEvents([eventId], null)).ContactId);
    }

    [Fact]
    public void BlockedSenderNamesTheUserOnlyThroughAVisibleCustomerOrANonDenyingRight()
    {
        var repository = new EmailBlockedSenderRepository(Database.Provider);
        var userEmailId = Random.Shared.NextInt64(1_000_000_000, long.MaxValue);
        var email = $"p005-{Guid.NewGuid():N}@example.org";
        // userCustomer lies between 1,000,000 and int.MaxValue - 1, so subtracting 1 never
        // overflows. For example, 1,500,000 gives a visibleCustomer of 1,499,999, always different
        // from the user's own customer.
        int userCustomer = Random.Shared.Next(1_000_000, int.MaxValue), visibleCustomer = userCustomer - 1;
        long userId;
        using (var connection = Connection())
        {
            // Creates a contact with the address and a user linked to it (ContactId, Login) under
            // a customer that is not in the visible list.
            var contactId = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""Contacts"" (""FullName"", ""Email"", ""State"") VALUES ('Blocked Person', :email, 1) RETURNING ""Id""", new { email });
            userId = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""Users"" (""CustomerId"", ""ContactId"", ""Status"", ""Login"", ""Name"") VALUES (:userCustomer, :contactId, 1, :email, 'Blocked Person') RETURNING ""Id""",
                new { userCustomer, contactId, email });
        }

        // The user's customer is not visible and no right links it: only the address is known.
        var added = repository.Add(userEmailId, email, [visibleCustomer], [], false);
        // With no visible link to the user, UserId is null and Name falls back to the address.
        Assert.Null(added.UserId);
        Assert.Equal(email, added.Name);
        // Adding the same address again for the same mailbox throws.
        Assert.Throws<InvalidOperationException>(() => repository.Add(userEmailId, email, [visibleCustomer], [], false));

        // A customer-entity right on a visible customer makes the user visible; a denying one does not.
        using (var connection = Connection())
        {
            // Access type 0 on the visible customer, as a customer entity, is the link that makes
            // the user visible.
            connection.Execute(@"INSERT INTO public.""UserAccessRights"" (""UserId"", ""EntityId"", ""EntityType"", ""Type"") VALUES (:userId, :visibleCustomer, :customerType, 0)",
                new { userId, visibleCustomer, customerType = (int)Storage.Server.Contracts.EntityTypes.Customer });
        }
        Assert.Equal(userId, Assert.Single(repository.GetByUserEmailId(userEmailId, [visibleCustomer], [], false)).UserId);
        using (var connection = Connection())
        {
            connection.Execute(@"UPDATE public.""UserAccessRights"" SET ""Type"" = :deny WHERE ""UserId"" = :userId",
                new { userId, deny = (int)Storage.Server.Contracts.AccessType.Deny });
        }
        // After the right is switched to Deny, the same query no longer names the user.
        Assert.Null(Assert.Single(repository.GetByUserEmailId(userEmailId, [visibleCustomer], [], false)).UserId);

        // Global customer access and the user's own customer each show the user.
        Assert.Equal(userId, Assert.Single(repository.GetByUserEmailId(userEmailId, [visibleCustomer], [], true)).UserId);
        // Listing the user's own customer as visible shows the user's name instead of the address.
        Assert.Equal("Blocked Person", Assert.Single(repository.GetByUserEmailId(userEmailId, [userCustomer], [], false)).Name);
    }

    [Fact]
    public void ProjectDeleteMarksTheChildrenAndRestoreBringsBackOnlyTheMarkedOnes()
    {
        var repository = new ProjectRepository(Database.Provider);
        long projectId, markedTaskId, otherTaskId;
        using (var connection = Connection())
        {
            // Creates a project and two tasks, all Active.
            projectId = connection.ExecuteScalar<long>(@"INSERT INTO public.""Projects"" (""Name"", ""State"") VALUES ('p005', :active) RETURNING ""Id""",
                new { active = (int)ProjectState.Active });
            markedTaskId = connection.ExecuteScalar<long>(@"INSERT INTO public.""ProjectTasks"" (""ProjectId"", ""State"") VALUES (:projectId, :active) RETURNING ""Id""",
                new { projectId, active = (int)ProjectState.Active });
            otherTaskId = connection.ExecuteScalar<long>(@"INSERT INTO public.""ProjectTasks"" (""ProjectId"", ""State"") VALUES (:projectId, :active) RETURNING ""Id""",
                new { projectId, active = (int)ProjectState.Active });
        }

        // Reads State from the named table; the table name comes only from the literals in this
        // test.
        int StateOf(string table, long id)
        {
            using var connection = Connection();
            return connection.ExecuteScalar<int>($@"SELECT ""State"" FROM public.""{table}"" WHERE ""Id"" = :id", new { id });
        }

        // Deleting the project as user 42 sets it to Deleted, marks its active tasks
        // DeletedToRestore and records 42 as DeleteUserId.
        repository.UpdateState([projectId], ProjectState.Deleted, 42);
        Assert.Equal((int)ProjectState.Deleted, StateOf("Projects", projectId));
        Assert.Equal((int)ProjectState.DeletedToRestore, StateOf("ProjectTasks", markedTaskId));
        using (var connection = Connection())
        {
            Assert.Equal(42, connection.ExecuteScalar<long>(@"SELECT ""DeleteUserId"" FROM public.""Projects"" WHERE ""Id"" = :projectId", new { projectId }));
            // A child deleted on its own is not one the restore brings back.
            connection.Execute(@"UPDATE public.""ProjectTasks"" SET ""State"" = :deleted WHERE ""Id"" = :otherTaskId",
                new { otherTaskId, deleted = (int)ProjectState.Deleted });
        }

        // Restore makes the project and the marked task Active again. The task set to Deleted
        // afterwards stays Deleted.
        repository.UpdateState([projectId], ProjectState.Restore, 42);
        Assert.Equal((int)ProjectState.Active, StateOf("Projects", projectId));
        Assert.Equal((int)ProjectState.Active, StateOf("ProjectTasks", markedTaskId));
        Assert.Equal((int)ProjectState.Deleted, StateOf("ProjectTasks", otherTaskId));
    }

    [Fact]
    public void ChatMessageSaveStoresTheMessageWithItsTextAndAnswersItsId()
    {
        var text = "p005-" + Guid.NewGuid();
        // The returned message carries an Id, and its text is stored in ChatMessageContents under
        // that ChatMessageId.
        var saved = new ChatMessageRepository(Database.Provider).Save(new ChatMessage { FromId = 1, RoomId = 7, Text = text, Date = DateTime.UtcNow });
        using var connection = Connection();
        Assert.Equal(text, connection.ExecuteScalar<string>(@"SELECT ""Text"" FROM public.""ChatMessageContents"" WHERE ""ChatMessageId"" = :id", new { id = saved.Id }));
    }

    [Fact]
    public void AddressSearchKeepsTheElementsNamedByATerm()
    {
        // Random parent id; the two child addresses take parentId + 1 and parentId + 2.
        var parentId = Random.Shared.NextInt64(1_000_000_000, 1_000_000_000_000_000);
        using (var connection = Connection())
        {
            // The address type is shared by every run, so ON CONFLICT DO NOTHING lets a repeat
            // insert pass. Each child is linked to the parent through Relations.
            connection.Execute(@"INSERT INTO public.""AddressTypes"" (""Id"", ""ShortName"") VALUES (-5, 'st') ON CONFLICT DO NOTHING;
                INSERT INTO public.""Address"" (""ObjectId"", ""Name"", ""TypeId"") VALUES (:parentId + 1, 'Lenina', -5), (:parentId + 2, 'Mira', -5);
                INSERT INTO public.""Relations"" (""ParentId"", ""ObjectId"") VALUES (:parentId, :parentId + 1), (:parentId, :parentId + 2);", new { parentId });
        }

        // The lower-case term "lenin" is only part of "Lenina", yet it matches that child and not
        // "Mira".
        var found = new AddressRepository(Database.Provider).Search(["lenin"], [parentId], AddressObjType.Address);
        Assert.Equal(parentId + 1, Assert.Single(found).ObjectId);
    }
}
