/*
 * Runs ShortLinkRepository's Save, update and Delete against PostgreSQL, with a fresh Uid each
 * run.
 */
using Storage.Dal.Postgre.Impl.Messages;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Xunit;

namespace Storage.Server.Tests.Dal;

public class ShortLinkRepositoryTests
{
    private readonly ShortLinkRepository _repository = new(Database.Provider);

    [Fact]
    public void SaveInsertsOnceByUidThenUpdatesAndDeletes()
    {
        var uid = Guid.NewGuid().ToString("N");
        var link = new ShortLink { Uid = uid, EntityId = 7, EntityType = EntityTypes.Document, UserId = 1, Url = "/s/" + uid };

        var saved = _repository.Save(link);
        Assert.True(saved.Id > 0);

        // A second link with the same Uid and no Id is not inserted; Save returns null instead.
        var again = _repository.Save(new ShortLink { Uid = uid, EntityId = 8, EntityType = EntityTypes.Document, UserId = 2, Url = "/other" });
        Assert.Null(again);

        saved.Url = "/changed";
        // saved now has an Id, so this Save updates the existing row.
        _repository.Save(saved);
        Assert.Equal("/changed", _repository.GetByUid(uid).Url);

        _repository.Delete(saved.Id);
        Assert.Null(_repository.GetByTechnicalId(saved.Id));
    }
}
