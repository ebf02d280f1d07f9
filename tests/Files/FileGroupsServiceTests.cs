/*
 * Runs one file group through the real FileGroupsService and its PostgreSQL repository: create,
 * read, update, the customer filter, a system group's refusals and delete. Each group made is
 * tracked in _ids so that Dispose can remove the rows from the shared database after the test.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.FileGroups;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal;
using Storage.Server.Dal.FileGroups.Entities;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.Impl.FileGroups;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Files;

/// <summary>File groups of the FileGroupsController, through the real service and PostgreSQL repository.</summary>
public sealed class FileGroupsServiceTests : IDisposable
{
    private readonly FileGroupsRepository _repository = new(Database.Provider);
    private readonly FileGroupsService _service;
    /// <summary>
    /// Ids of every group this test puts in the database, read by Dispose.
    /// </summary>
    private readonly List<long> _ids = new();

    public FileGroupsServiceTests()
    {
        _service = new FileGroupsService(_repository);
    }

    [Fact]
    public void GroupsKeepTheirListsSystemGroupsStayAndIdsAreFilteredByCustomer()
    {
        var customerId = 900000 + Random.Shared.Next(90000);
        // Create trims the name and the patterns and drops duplicates and empty ones, so these
        // four patterns read back as "*.docx" and "*.xlsx". A null ExcludeFiles reads back empty,
        // and the IsSystem sent here is not kept.
        var own = Keep(_service.Create(new FileGroupDetails
        {
            CustomerId = customerId,
            Name = " Office ",
            IsSystem = true,
            IncludeFiles = new List<string> { "*.docx", " *.xlsx ", "*.docx", "" },
            ExcludeFiles = null,
            MimeTypeCheck = new List<string> { "application/pdf" }
        }, 7));

        var read = _service.Get(own.Id);
        Assert.Equal("Office", read.Name);
        Assert.False(read.IsSystem);
        Assert.Equal(new[] { "*.docx", "*.xlsx" }, read.IncludeFiles);
        Assert.Empty(read.ExcludeFiles);
        Assert.Equal(new[] { "application/pdf" }, read.MimeTypeCheck);

        read.Name = "Office files";
        read.IncludeFiles = new List<string> { "*.odt" };
        _service.Update(read, 8);
        Assert.Equal(new[] { "*.odt" }, _service.Get(own.Id).IncludeFiles);
        Assert.Equal("Office files", _service.Get(own.Id).Name);
        // A name that is blank after trimming is refused with BadRequest.
        Assert.Equal(ApiStatusCode.BadRequest, Assert.Throws<ApiException>(() => _service.Update(new FileGroupDetails { Id = own.Id, Name = " " }, 8)).Code);

        // Only groups of the customer or of no customer pass, once each and in the given order.
        var global = Keep(_service.Create(new FileGroupDetails { Name = "Global" }, 7));
        // Owned by the next customer id, so the filter must drop it.
        var other = Keep(_service.Create(new FileGroupDetails { CustomerId = customerId + 1, Name = "Other" }, 7));
        // Of the five ids, the other customer's group, the unknown long.MaxValue and the repeated
        // global id are dropped, leaving global then own.
        Assert.Equal(new List<long> { global.Id, own.Id },
            _service.FilterAllowedGroupIds(new List<long> { global.Id, other.Id, own.Id, long.MaxValue, global.Id }, customerId));
        // A null list comes back null, not empty.
        Assert.Null(_service.FilterAllowedGroupIds(null, customerId));

        // A system group is neither changed nor deleted.
        var system = _repository.Add(new FileGroup { Name = "System", IsSystem = true, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
        // Made through the repository, as the service's Create does not keep IsSystem, and tracked
        // so that Dispose removes it.
        _ids.Add(system.Id);
        Assert.Equal(ApiStatusCode.BadRequest, Assert.Throws<ApiException>(() => _service.Update(new FileGroupDetails { Id = system.Id, Name = "x" }, 8)).Code);
        Assert.Equal(ApiStatusCode.BadRequest, Assert.Throws<ApiException>(() => _service.Delete(system.Id, 8)).Code);

        // A deleted group is gone for the reads and the filter.
        _service.Delete(own.Id, 8);
        Assert.Equal(ApiStatusCode.NotFound, Assert.Throws<ApiException>(() => _service.Get(own.Id)).Code);
        Assert.Empty(_service.FilterAllowedGroupIds(new List<long> { own.Id }, customerId));
    }

    private FileGroupDetails Keep(FileGroupDetails group)
    {
        _ids.Add(group.Id);
        return group;
    }

    public void Dispose()
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        // Deletes every tracked row in one statement; ids the test already deleted match nothing.
        connection.Execute("DELETE FROM public.\"FileGroups\" WHERE \"Id\" = ANY(@Ids)", new { Ids = _ids.ToArray() });
    }
}
