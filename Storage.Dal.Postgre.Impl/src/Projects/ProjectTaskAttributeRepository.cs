/*
 * Reads and writes project attribute definitions, attribute-to-project links, per-project
 * attribute options and per-task attribute values in PostgreSQL through Dapper. Attribute
 * definitions are deduplicated by a SHA-1 hash of their name, value type and non-default type, so
 * saving a definition that already exists returns the stored row's Id. Most reads join
 * ProjectAttributes to FlexibleTables and hide FlexibleField attributes whose Name is not the id
 * of an existing, non-deleted flexible table. Database methods get a connection from GetConnection
 * inside a using, so it is disposed when the method or loop iteration ends; the only state kept
 * between calls is the two read-only query prefixes.
 */
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.FlexibleTable;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;


namespace Storage.Dal.Postgre.Impl.Projects;

public sealed class ProjectTaskAttributeRepository : RepositoryBase, IProjectTaskAttributeRepository
{
    /// <summary>
    /// The LEFT JOIN matches a flexible table only for FlexibleField attributes, comparing the
    /// table Id as text with the attribute Name. The WHERE keeps every other attribute type, and
    /// keeps a FlexibleField attribute only when the join found a table whose State is not Deleted.
    /// The text ends inside a WHERE clause, so callers append further conditions starting with AND.
    /// </summary>
    private readonly string _select = $"SELECT pa.\"Id\",pa.\"Name\",pa.\"ValueType\",pa.\"Hash\",pa.\"Type\" FROM public.\"ProjectAttributes\" pa " +
                                      $"LEFT JOIN public.\"FlexibleTables\" ft ON pa.\"Type\" = {(int) ProjectAttributeType.FlexibleField} AND ft.\"Id\"::text = pa.\"Name\" " +
                                      $"WHERE (pa.\"Type\" != {(int) ProjectAttributeType.FlexibleField} OR (pa.\"Type\" = {(int) ProjectAttributeType.FlexibleField} AND ft.\"Id\" IS NOT NULL " +
                                      $"AND ft.\"State\" != {(int) FlexibleTableState.Deleted})) ";

    /// <summary>
    /// Same visibility filter as _select, but it starts from task value rows and adds the
    /// attribute's Name, ValueType and Type, without Hash; callers append " AND " and their own
    /// conditions.
    /// </summary>
    private readonly string SelectForByTask = 
        $"SELECT ptav.\"Id\",ptav.\"Value\",ptav.\"AttributeId\",ptav.\"TaskId\",pa.\"Name\",pa.\"ValueType\",pa.\"Type\" " +
        $" FROM public.\"ProjectTaskAttributeValues\" ptav " +
        $" INNER JOIN public.\"ProjectAttributes\" pa ON pa.\"Id\"=ptav.\"AttributeId\" " +
        $" LEFT JOIN public.\"FlexibleTables\" ft ON pa.\"Type\" = {(int) ProjectAttributeType.FlexibleField} AND ft.\"Id\"::text = pa.\"Name\" " +
        $" WHERE (pa.\"Type\" != {(int) ProjectAttributeType.FlexibleField} OR (pa.\"Type\" = {(int) ProjectAttributeType.FlexibleField} " +
        $" AND ft.\"Id\" IS NOT NULL AND ft.\"State\" != {(int) FlexibleTableState.Deleted})) ";

    public ProjectTaskAttributeRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {            
    }

    /// <summary>
    /// Rewrites Value from odlValue to newValue for this attribute on every task of the project,
    /// found through the ProjectTasks subquery; rows holding any other value are left unchanged.
    /// </summary>
    public void UpdateValue(long projectId, long attributeId, string odlValue, string newValue)
    {
        var p = new{projectId, odlValue, newValue, attributeId};
        using var connection = GetConnection();
        connection.Execute("UPDATE  public.\"ProjectTaskAttributeValues\" SET \"Value\"=:newValue" +
                             $" WHERE  \"TaskId\" IN (SELECT \"Id\" FROM public.\"ProjectTasks\" where \"ProjectId\"=:ProjectId ) AND " +
                             $" \"AttributeId\"=:attributeId AND \"Value\"=:odlValue ", p);
    }

    /// <summary>
    /// Moves task values of the project's tasks from oldAttributeId to newAttributeId; values of
    /// other projects keep the old attribute.
    /// </summary>
    public void Update(long projectId, long oldAttributeId, long newAttributeId)
    {
        var p = new{projectId, oldAttributeId,newAttributeId};
        using var connection = GetConnection();
        connection.Execute("UPDATE  public.\"ProjectTaskAttributeValues\" SET \"AttributeId\"=:newAttributeId" +
                           $" WHERE  \"TaskId\" IN (SELECT \"Id\" FROM public.\"ProjectTasks\" where \"ProjectId\"=:ProjectId ) AND " +
                           $" \"AttributeId\"=:oldAttributeId", p);
    }

    /// <summary>
    /// The projectId condition is always present and attributeId is added only when it has a value,
    /// so a null attributeId returns all links of the project. The visibility filter follows with
    /// AND, so GetWhere's output must form a complete WHERE clause.
    /// </summary>
    public List<ProjectAttributeLink> Get(long projectId, long? attributeId = null)
    {
        var pl=new List<string>();
        pl.Add("pal.\"ProjectId\"=:projectId");
        if (attributeId.HasValue)
            pl.Add("pal.\"AttributeId\"=:attributeId");
        var where=SqlHelper.GetWhere(pl, " AND ");
        
        // Values is aliased to ValuesJson so Dapper maps it by name onto the ValuesJson property.
        var sql=$"SELECT pal.\"Id\",pal.\"ProjectId\",pal.\"AttributeId\",pal.\"Values\" as \"ValuesJson\",pa.\"Name\",pa.\"ValueType\",pa.\"Hash\",pal.\"ImageId\", pal.\"Order\", pa.\"Type\" " +
                $"FROM public.\"ProjectAttributeLinks\" pal " +
                $"INNER JOIN public.\"ProjectAttributes\" pa ON pa.\"Id\"=pal.\"AttributeId\" " +
                $"LEFT JOIN public.\"FlexibleTables\" ft ON pa.\"Type\" = {(int)ProjectAttributeType.FlexibleField} AND ft.\"Id\"::text = pa.\"Name\" " + 
                $"{where} AND (pa.\"Type\" != {(int)ProjectAttributeType.FlexibleField} OR (pa.\"Type\" = {(int)ProjectAttributeType.FlexibleField} AND ft.\"Id\" IS NOT NULL " +
                $"AND ft.\"State\" != {(int)FlexibleTableState.Deleted})); ";
        
        var p=new{projectId,attributeId};
        using var connection = GetConnection();
        return connection.Query<ProjectAttributeLink>(sql, p).ToList();
    }


    /// <summary>
    /// Returns an empty list when no attribute has this Id or when it is a FlexibleField whose
    /// table is missing or deleted.
    /// </summary>
    public List<ProjectTaskAttribute> Get(long attributeId)
    {
        var sql = _select+" AND pa.\"Id\"=:attributeId ;";
        var p=new{attributeId};
        using var connection = GetConnection();
        return connection.Query<ProjectTaskAttribute>(sql, p).ToList();
    }

    /// <summary>
    /// Looks the attribute up by its recomputed hash rather than its Id, returning null when no
    /// visible row has that hash.
    /// </summary>
    public ProjectTaskAttribute Get(ProjectTaskAttribute item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var hash = GetSha1Hash(item);
        var sql = _select+" AND pa.\"Hash\"=:hash ;";
        using var connection = GetConnection();
        return connection.Query<ProjectTaskAttribute>(sql, new {hash}).FirstOrDefault();
    }

    /// <summary>
    /// Runs insert-if-absent and then a select by hash in one batch, so item.Id becomes the Id of
    /// the existing row whenever one has the same hash; that row's stored values are not updated
    /// from item.
    /// </summary>
    public ProjectTaskAttribute Save(ProjectTaskAttribute item)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.Hash = GetSha1Hash(item);
        var p=new {id=item.Id,name=item.Name,item.ValueType, item.Hash, item.Type};
        using var connection = GetConnection();
        item.Id = connection.ExecuteScalar<long>("INSERT INTO public.\"ProjectAttributes\"(\"Name\",\"ValueType\",\"Hash\", \"Type\") SELECT :Name,:ValueType,:Hash, :Type " +
                                                 "WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"ProjectAttributes\" pta where pta.\"Hash\"=:Hash);"+
                                                 "SELECT \"Id\" FROM public.\"ProjectAttributes\" pta where pta.\"Hash\"=:Hash;",p);
        return item;
    }
    
    /// <summary>
    /// A null Type and Type Field give the same string, "{Name}_{ValueType}", while any other type
    /// adds its enum name; for example FlexibleField gives "{Name}_{ValueType}_FlexibleField", so
    /// the same name and value type yield different hashes for Field and FlexibleField.
    /// </summary>
    private static string GetSha1Hash(ProjectTaskAttribute item)
    {
        var s = $"{item.Name}_{item.ValueType}" + (item.Type != null && item.Type != ProjectAttributeType.Field ? $"_{item.Type}" : string.Empty);
        return StringHelper.GetSha1Hash(s);
    }

    /// <summary>
    /// An Id of 0 inserts a row and stores the returned Id on item; any other Id updates only
    /// Value, leaving AttributeId and TaskId as stored.
    /// </summary>
    public ProjectTaskAttributeValue Save(ProjectTaskAttributeValue item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var p = new {item.Id, item.Value, item.AttributeId, item.TaskId};
        using var connection = GetConnection();
        if (item.Id == 0)
        {
            item.Id = connection.ExecuteScalar<long>(
                @"INSERT INTO public.""ProjectTaskAttributeValues""(""Value"",""AttributeId"",""TaskId"") 
                                    SELECT :Value,:AttributeId,:TaskId RETURNING ""Id"";",
                p);
        }
        else
        {
            connection.Execute(
                @"UPDATE public.""ProjectTaskAttributeValues"" SET ""Value"" = :Value  WHERE ""Id""=:Id", 
                p);
        }

        return item;
    }

    /// <summary>
    /// An attributeId of zero or less drops the attribute condition, returning every option of the
    /// project.
    /// </summary>
    public List<ProjectAttributeLinkValue> GetOptions(long projectId, long attributeId)
    {
        var wl=new List<string>();
        wl.Add("\"ProjectId\"=:projectId");
        if (attributeId>0)
            wl.Add("\"AttributeId\"=:AttributeId");
        var sql="SELECT \"Id\",\"Value\",\"AttributeId\",\"ProjectId\",\"Order\",\"Color\",\"ImageId\" FROM public.\"ProjectAttributeOptions\" "+ 
                SqlHelper.GetWhere(wl, " AND ");
        var p=new {projectId, attributeId};
        using var connection = GetConnection();
        return connection.Query<ProjectAttributeLinkValue>(sql, p).ToList();
    }

    /// <summary>
    /// Returns without opening a connection when FastAny finds no ids. The ids are long values
    /// written into the SQL as numeric text, e.g. {3, 7} gives "Id" IN (3,7).
    /// </summary>
    public void DeleteOptions(ICollection<long> ids)
    {
        if (!ids.FastAny())
            return;
        var wl=new List<string>();
        wl.Add("\"Id\" IN (" + String.Join(',',ids)  +")");
        var sql="DELETE FROM public.\"ProjectAttributeOptions\" "+SqlHelper.GetWhere(wl, " AND ")+";";
        using var connection = GetConnection();
        connection.Execute(sql);
    }
    /// <summary>
    /// Items are written one at a time, each through its own connection, so an exception partway
    /// through leaves earlier items saved with their new Ids set. Updates change Value, Order,
    /// Color and ImageId but not AttributeId or ProjectId.
    /// </summary>
    public List<ProjectAttributeLinkValue> Save(List<ProjectAttributeLinkValue> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        foreach (var item in items)
        {
            var p = new {item.Id, item.Value, item.AttributeId, item.ProjectId,item.Order,item.Color,item.ImageId};
            using var connection = GetConnection();
            if (item.Id == 0)
            {
                item.Id = connection.ExecuteScalar<long>(
                    "INSERT INTO public.\"ProjectAttributeOptions\"(\"Value\",\"AttributeId\",\"ProjectId\",\"Order\",\"Color\",\"ImageId\") " +
                    "SELECT :Value,:AttributeId,:ProjectId,:Order,:Color,:ImageId RETURNING \"Id\";",
                    p);
            }
            else
            {
                connection.Execute(
                    "UPDATE public.\"ProjectAttributeOptions\" SET \"Value\" = :Value,\"Order\"=:Order,\"Color\"=:Color,\"ImageId\"=:ImageId " +
                    " WHERE \"Id\"=:Id;",
                    p);
            }
        }            
        return items;
    }

    /// <summary>
    /// With Id 0 the batch works as an upsert keyed on ProjectId and AttributeId: it updates a
    /// matching row, inserts one only if none exists, then selects that row's Id. An item with Id 0
    /// for an existing pair therefore overwrites that row and takes its Id. With a nonzero Id every
    /// column, including ProjectId and AttributeId, is set on the row with that Id.
    /// </summary>
    public ProjectAttributeLink Save(ProjectAttributeLink item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var p = new {item.Id, item.ProjectId, item.AttributeId, Values = item.ValuesJson,item.ImageId, item.Order};
        using (var connection = GetConnection())
        {
            if (item.Id == 0)
            {
                item.Id = connection.ExecuteScalar<long>(
                    "UPDATE public.\"ProjectAttributeLinks\" SET \"Order\" = :Order," +
                    "\"Values\" = :Values,\"ImageId\" = :ImageId " +
                    "WHERE \"ProjectId\"=:ProjectId AND \"AttributeId\"=:AttributeId; "+
                    "INSERT INTO public.\"ProjectAttributeLinks\"(\"ProjectId\",\"AttributeId\",\"Values\",\"ImageId\",\"Order\") " +
                    " SELECT :ProjectId,:AttributeId,:Values,:ImageId,:Order " +
                    " where NOT EXISTS(SELECT \"Id\" FROM public.\"ProjectAttributeLinks\" " +
                    " WHERE \"ProjectId\"=:ProjectId AND \"AttributeId\"=:AttributeId); " +
                    "SELECT \"Id\" FROM public.\"ProjectAttributeLinks\" " +
                    " WHERE \"ProjectId\"=:ProjectId AND \"AttributeId\"=:AttributeId; ",
                    p);
            }
            else
            {
                connection.ExecuteScalar<long>(
                    "UPDATE public.\"ProjectAttributeLinks\" SET \"Order\" = :Order," +
                        "\"Values\" = :Values,\"ImageId\" = :ImageId , \"ProjectId\"=:ProjectId , \"AttributeId\"=:AttributeId " +
                        "WHERE \"Id\"=:Id;",
                    p);
            }
        }
        return item;
    }

    /// <summary>
    /// JoinWhere's result is appended after " AND ", so it must give bare conditions without a
    /// WHERE keyword. buffered: true reads all rows before the connection is disposed.
    /// </summary>
    public List<ProjectTaskAttributeValue> GetByTaskId(long taskId)
    {
        var where = SqlHelper.JoinWhere(new List<string>() {@"ptav.""TaskId""=:taskId"}, " AND ");
        var sql = SelectForByTask + " AND " + where;
        using var connection = GetConnection();
        return connection.Query<ProjectTaskAttributeValue>(sql, new {taskId}, buffered: true).ToList();
    }

    /// <summary>
    /// Возвращает значения всех атрибутов, но задачам, к которым принадлежат эти атрибуты.
    /// </summary>
    public List<ProjectTaskAttributeValue> GetByTaskIds(ICollection<long> taskIds, ICollection<long> attributeIds)
    {
        // With both collections empty it returns an empty list without querying. Otherwise it
        // filters on each non-empty collection and ANDs them, so taskIds {5} with no attributeIds
        // gives TaskId IN(5), and giving both keeps only rows matching both lists. A null
        // collection makes Any throw ArgumentNullException.
        if (!taskIds.Any() && !attributeIds.Any())
            return new List<ProjectTaskAttributeValue>();
        
        var where = new List<string>();
        if (taskIds.Any())
            where.Add(@"ptav.""TaskId"" IN(" + string.Join(",", taskIds) + ")");
        if (attributeIds.Any())
            where.Add(@"ptav.""AttributeId"" IN(" + string.Join(",", attributeIds) + ")");
        
        var sql = SelectForByTask + " AND " + SqlHelper.JoinWhere(where, " AND ");
        using var connection = GetConnection();
        return connection.Query<ProjectTaskAttributeValue>(sql).ToList();
    }

    public List<ProjectTaskAttributeValue> GetTaskAttributeValuesByAttributeId(long attributeId)
    {
        // Explicit columns over a three-table join, so names such as Id come from one table only
        // before Dapper maps them by name onto the result.
        var sql = $"SELECT pav.\"Id\",pav.\"Value\",pav.\"AttributeId\",pav.\"TaskId\",pa.\"Name\",pa.\"ValueType\",pa.\"Type\" FROM public.\"ProjectTaskAttributeValues\" pav" +
                  $" INNER JOIN public.\"ProjectAttributes\" pa ON pa.\"Id\"=pav.\"AttributeId\" " +
                  $" LEFT JOIN public.\"FlexibleTables\" ft ON pa.\"Type\" = {(int)ProjectAttributeType.FlexibleField} AND ft.\"Id\"::text = pa.\"Name\" " +
                  $" WHERE (pa.\"Type\" != {(int)ProjectAttributeType.FlexibleField} OR (pa.\"Type\" = {(int)ProjectAttributeType.FlexibleField} " + 
                  $" AND ft.\"Id\" IS NOT NULL AND ft.\"State\" != {(int)FlexibleTableState.Deleted})) " + 
                  $" AND pav.\"AttributeId\" = :AttributeId;";
        // Returns this attribute's values across all tasks of all projects, or nothing when it is
        // a FlexibleField whose table is missing or deleted.
        var p=new{attributeId};
        using var connection = GetConnection();
        return connection.Query<ProjectTaskAttributeValue>(sql, p, buffered: true).ToList();
    }

    /// <summary>
    /// Matches links in every project on exact Name and Type, with no flexible-table visibility
    /// filter, unlike the other link reads. Dapper sends the enum type as its underlying integer.
    /// </summary>
    public List<ProjectAttributeLink> GetAttributesByNameType(string name, ProjectAttributeType type)
    {
        var sql = "SELECT pal.\"Id\",pal.\"ProjectId\",pal.\"AttributeId\",pal.\"Values\" as \"ValuesJson\"," +
                  "pa.\"Name\",pa.\"ValueType\",pa.\"Hash\",pal.\"ImageId\", pal.\"Order\", pa.\"Type\" " +
                  "FROM public.\"ProjectAttributeLinks\" pal " +
                  "INNER JOIN public.\"ProjectAttributes\" pa ON pa.\"Id\"=pal.\"AttributeId\" " +
                  SqlHelper.GetWhere(
                      new List<string> { @"pa.""Name"" = :Name", @"pa.""Type"" = :Type" }, " AND ");
        var p = new { name, type };

        using var connection = GetConnection();
        return connection.Query<ProjectAttributeLink>(sql, p).ToList();
    }

    /// <summary>
    /// An attId of zero or less removes every link and option of the project. The same WHERE text
    /// serves both tables because each has ProjectId and AttributeId columns. Task values are not
    /// deleted here.
    /// </summary>
    public void Delete(long projectId, long attId)
    {
        var wl=new List<string>();
        wl.Add("\"ProjectId\"=:projectId");
        if (attId>0)
            wl.Add("\"AttributeId\"=:AttributeId");

        var where = SqlHelper.GetWhere(wl, " AND ");
        var sql = $"DELETE FROM public.\"ProjectAttributeLinks\" {where}; " +
                  $"DELETE FROM public.\"ProjectAttributeOptions\" {where};";
        var p=new {projectId,attributeId = attId};
        using var connection = GetConnection();
        connection.Execute(sql, p);
    }

    /// <summary>
    /// Removes the value rows of one attribute on one task.
    /// </summary>
    public void DeleteValue(long taskId, long attId)
    {
        var p=new {taskId,attributeId = attId};
        using var connection = GetConnection();
        connection.Execute("DELETE FROM public.\"ProjectTaskAttributeValues\"" +
                           " WHERE \"TaskId\"=:TaskId AND \"AttributeId\"=:AttributeId", p);
    }

    /// <summary>
    /// The values are sent as one array parameter and matched with ANY, so an empty collection
    /// deletes nothing, while a null collection makes ToArray throw. Matching rows are removed from
    /// tasks in every project.
    /// </summary>
    public void DeleteTaskAttributeValuesByAttributeIdAndValues(long attId, ICollection<string> values)
    {
        var p=new {attributeId = attId,values=values.ToArray()};
        using var connection = GetConnection();
        connection.Execute("DELETE FROM public.\"ProjectTaskAttributeValues\"" +
                           " WHERE \"AttributeId\"=@AttributeId AND \"Value\" = ANY(@Values);", p);
    }
}
