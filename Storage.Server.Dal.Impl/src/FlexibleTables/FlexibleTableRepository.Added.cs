using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.FlexibleTable;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Dal.Impl.FlexibleTables;

public sealed partial class FlexibleTableRepository
{
    private const string SelectLinked = "SELECT ft.[Id], ft.[Name], ft.[CustomerId], ft.[Description], ft.[OwnerId], ft.[Type], ft.[Status], ft.[State], ft.[Color], pftl.[Order], ft.[DeleteUserId], ft.[Updated]";

    /// <summary>
    /// The tables linked to projects, by table id; with includeAccessType the user's access (owner,
    /// or the direct right) comes with each. A table linked to several projects appears once per link.
    /// </summary>
    public List<FlexibleTable> GetWithAccess(List<long> ids, long userId, bool includeAccessType = false)
    {
        if (ids == null || ids.Count == 0)
        {
            return new List<FlexibleTable>(0);
        }
        var accessColumn = includeAccessType
            ? $", (SELECT MAX(v) FROM (VALUES (CASE WHEN ft.[OwnerId] = @UserId THEN {(int)AccessType.Owner} ELSE 0 END), (COALESCE(direct.[Type], 0))) AS access(v)) AS [AccessType]"
            : string.Empty;
        var joinAcl = includeAccessType
            ? $" LEFT JOIN [dbo].[UserAccessRights] direct with(nolock) ON direct.[UserId] = @UserId AND direct.[EntityType] = {(int)EntityTypes.FlexibleTable} AND direct.[EntityId] = ft.[Id]"
            : string.Empty;
        var sql = SelectLinked + accessColumn +
                  " FROM [dbo].[FlexibleTables] ft with(nolock) JOIN [dbo].[ProjectFlexibleTableLinks] pftl with(nolock) ON pftl.[TableId] = ft.[Id]" +
                  joinAcl + " WHERE pftl.[TableId] IN (SELECT [Id] FROM @Ids);";
        using var con = GetConnection();
        return con.Query<FlexibleTable>(sql, new { Ids = ids.ToLongIds(x => x), UserId = userId }).ToList();
    }

    /// <summary>
    /// The tables linked to the project, with the order of the link.
    /// </summary>
    public List<FlexibleTable> GetByProjectId(long projectId)
    {
        var sql = SelectLinked + " FROM [dbo].[FlexibleTables] ft with(nolock) JOIN [dbo].[ProjectFlexibleTableLinks] pftl with(nolock) ON pftl.[TableId] = ft.[Id] WHERE pftl.[ProjectId] = @ProjectId;";
        using var con = GetConnection();
        return con.Query<FlexibleTable>(sql, new { ProjectId = projectId }).ToList();
    }

    /// <summary>
    /// Name, description, type, status and color; CustomerId, OwnerId and State are left as they are.
    /// </summary>
    public FlexibleTable UpdateTable(FlexibleTable item)
    {
        ArgumentNullException.ThrowIfNull(item);
        using var con = GetConnection();
        con.Execute("UPDATE [dbo].[FlexibleTables] SET [Name] = @Name, [Description] = @Description, [Updated] = GETUTCDATE(), [Type] = @Type, [Status] = @Status, [Color] = @Color WHERE [Id] = @Id;",
            new { item.Id, item.Name, item.Description, item.Type, item.Status, item.Color });
        return item;
    }

    /// <summary>
    /// Returns the changed table, or null when no table has this id.
    /// </summary>
    public FlexibleTable ChangeStatus(long tableId, int newStatus, long? userId)
    {
        using var con = GetConnection();
        return con.Query<FlexibleTable>("UPDATE [dbo].[FlexibleTables] SET [Status] = @Status, [Updated] = GETUTCDATE() OUTPUT INSERTED.* WHERE [Id] = @Id;",
            new { Id = tableId, Status = newStatus }).FirstOrDefault();
    }

    /// <summary>
    /// Sets the state of the tables and of their project links and records who did it; returns the
    /// first changed table, or null.
    /// </summary>
    public FlexibleTable ChangeState(List<long> ids, FlexibleTableState newState, long? userId)
    {
        if (ids == null || ids.Count == 0) return null;
        const string sql = "UPDATE [dbo].[FlexibleTables] SET [State] = @State, [Updated] = GETUTCDATE(), [DeleteUserId] = @UserId OUTPUT INSERTED.* WHERE [Id] IN (SELECT [Id] FROM @Ids);" +
                           "UPDATE [dbo].[ProjectFlexibleTableLinks] SET [State] = @State WHERE [TableId] IN (SELECT [Id] FROM @Ids);";
        using var con = GetConnection();
        return con.Query<FlexibleTable>(sql, new { Ids = ids.ToLongIds(x => x), UserId = userId, State = (int)newState }).FirstOrDefault();
    }

    /// <summary>
    /// Removes the table with its typed field values, entities, fields, user and role rights,
    /// project links, and the project attributes that point at it with their links, values and options.
    /// </summary>
    public void Delete(long id)
    {
        var sql =
            "DELETE FROM [dbo].[FlexibleTables] WHERE [Id] = @Id; " +
            "DELETE FROM [dbo].[FlexibleFieldBigInt] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[FlexibleFieldBit] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[FlexibleFieldDate] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[FlexibleFieldFloat] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[FlexibleFieldInt] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[FlexibleFieldString] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[FlexibleTableEntity] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[FlexibleTableFields] WHERE [TableId] = @Id; " +
            "DELETE FROM [dbo].[UserAccessRights] WHERE [EntityType] = @Type AND [EntityId] = @Id; " +
            "DELETE FROM [dbo].[RoleAccessRights] WHERE [EntityType] = @Type AND [EntityId] = @Id; " +
            "DELETE FROM [dbo].[ProjectFlexibleTableLinks] WHERE [TableId] = @Id; " +
            "DECLARE @attributes TABLE ([Id] BIGINT); " +
            $"INSERT INTO @attributes SELECT [Id] FROM [dbo].[ProjectAttributes] WHERE [ValueType] = {(int)EntityJoiningTypes.FlexibleTableField} AND [Name] = CAST(@Id AS NVARCHAR(64)); " +
            "DELETE FROM [dbo].[ProjectAttributeLinks] WHERE [AttributeId] IN (SELECT [Id] FROM @attributes); " +
            "DELETE FROM [dbo].[ProjectTaskAttributeValues] WHERE [AttributeId] IN (SELECT [Id] FROM @attributes); " +
            "DELETE FROM [dbo].[ProjectAttributeOptions] WHERE [AttributeId] IN (SELECT [Id] FROM @attributes); " +
            "DELETE FROM [dbo].[ProjectAttributes] WHERE [Id] IN (SELECT [Id] FROM @attributes);";
        using var con = GetConnection();
        con.Execute(sql, new { Id = id, Type = (int)EntityTypes.FlexibleTable });
    }
}
