/*
 * Reads and writes rows of the dbo.Customers table with Dapper, opening a connection per call and
 * disposing it when the method returns. Lookups add a WHERE clause to one of two shared column
 * lists: _select reads the table alone, while _selectParent joins it to itself so each row also
 * carries its parent's Title as ParentName. Deleting only changes Status, and most listing queries
 * keep to the active status. The paged List and Count use the same Company filter, so a page and
 * its total agree.
 */
using System.Globalization;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class CustomerRepository : RepositoryBase, ICustomerRepository
{
    /// <summary>
    /// Binds every query in this repository to the storage server connection setting held in
    /// ConstsRepositories.
    /// </summary>
    public CustomerRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Column names need no alias prefix here because only one table is read; ParentName is not
    /// selected, so it stays at its default on rows read this way.
    /// </summary>
    private string _select =
        "SELECT " +
        "[Id],[AuthType], [Status], [Title], [Company], [Description], [CreatedAt], [ParentId], [IsParentSettings],c.[Alias],c.[OwnerId],c.[Domain] " +
        "FROM [dbo].[Customers] c with(nolock)";

    /// <summary>
    /// The LEFT JOIN keeps customers without a parent, with ParentName null; the trailing space
    /// lets callers append a WHERE clause directly.
    /// </summary>
    private string _selectParent =
        "SELECT " +
        "c.[Id],c.[AuthType], c.[Status], c.[Title], c.[Company], c.[Description], c.[CreatedAt], c.[ParentId], cp.[Title] as ParentName, c.[IsParentSettings],c.[Alias],c.[OwnerId],c.[Domain] " +
        "FROM [dbo].[Customers] c with(nolock) " +
        "LEFT JOIN [dbo].[Customers] cp with(nolock) " +
        "ON cp.Id = c.ParentId ";


    /// <summary>
    /// FirstOrDefault gives null when no customer has this owner; if several do, the first row the
    /// server returns wins, since there is no ORDER BY.
    /// </summary>
    public Customer GetByUserId(long userId)
    {
        var sql = $"{_selectParent} WHERE c.[OwnerId] = @userId";
        using var conn = GetConnection();
        return conn.Query<Customer>(sql,
            new { userId }).FirstOrDefault();
    }

    public Customer GetByAlias(string alias)
    {
        var sql = $"{_selectParent} WHERE c.[Alias] = @alias";
        using var conn = GetConnection();
        return conn.Query<Customer>(sql,
            new { alias }).FirstOrDefault();
    }

    /// <summary>
    /// Has no status filter, so soft-deleted customers are listed too.
    /// </summary>
    public IEnumerable<Customer> List()
    {
        var sql = _select + " ORDER BY [Title]";

        using (var conn = GetConnection())
        {
            // Dapper buffers Query results by default, so the rows are read before the connection
            // is disposed on leaving the block.
            return conn.Query<Customer>(sql);
        }
    }

    /// <summary>
    /// The wildcards are added in SQL, so "ab" matches a Title such as "Lab"; a null or empty value
    /// drops the WHERE clause and returns every row, whatever its status.
    /// </summary>
    public IEnumerable<Customer> Search(string like)
    {
        var where = "WHERE [Title] like '%' +@like + '%'";
            
        if(string.IsNullOrEmpty(like))
        {
            where = string.Empty;
        }
    
        var sql = _select + " " + where;

        using var conn = GetConnection();
        return conn.Query<Customer>(sql, new { like });
    } 

    public Customer GetById(int id)
    {
        var sql = $"{_selectParent} WHERE c.[Id] = @id";

        using var conn = GetConnection();
            
        return conn.Query<Customer>(sql, new { id }).FirstOrDefault();
    }

    public Customer Add(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        string sql = "INSERT INTO [dbo].[Customers]" +
                     "([Title], [Company],[ParentId], [Status],[IsParentSettings],[Alias],[OwnerId],[Domain]) " +
                     "VALUES(@title, @company,@parentId, @status,@isParentSettings,@Alias,@OwnerId,@Domain) SELECT @@Identity";

        using var conn = GetConnection();
        customer.Id = conn.Query<int>(sql,
            new { title = customer.Title, company = customer.Company,parentId= customer.ParentId, status= (int)StorageStatus.ActiveStatus, AuthType= (int?) customer.AuthType,isParentSettings= customer.IsParentSettings,customer.Alias,customer.OwnerId, customer.Domain}).First();
        return customer;
    }

    /// <summary>
    /// Writes only Title, Alias, Domain, Company, Description and ParentId; owner, auth type and
    /// parent-settings flag change through their own methods below.
    /// </summary>
    public bool Update(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var sql = "UPDATE [dbo].[Customers] " +
                  "SET [Title] = @title," +
                  "[Alias]=@Alias," +
                  "[Domain]=@Domain, " +
                  "[Company] = @company, " +
                  "[Description] = @description, " +
                  "[ParentId] = @parentId WHERE [Id] = @id";

        using var conn = GetConnection();
            conn.Query(sql, new
        {
            title = customer.Title,
            company = customer.Company,
            description = customer.Description,
            parentId = customer.ParentId,
            AuthType= (int?)customer.AuthType,
            id = customer.Id,
            customer.Alias,
            customer.OwnerId,
            customer.Domain
        });

        return true;
    }

    /// <summary>
    /// Title must match exactly; the parent condition is added only when parentId has a value, so
    /// null matches customers under any parent.
    /// </summary>
    public List<Customer> GetByName(string name, long? parentId)
    {
        var wheres = new List<string>();

        wheres.Add("c.[Title]=@name");

        if (parentId.HasValue)
            wheres.Add("c.[ParentId]=@parentId");

        var sqlWhere = SqlHelper.GetWhere(wheres, " AND ");
        var sql = _selectParent + " " + sqlWhere;

        using var conn = GetConnection();
        return conn.Query<Customer>(sql,
            new { name, parentId}).ToList();
    }

    /// <summary>
    /// Only OwnerId changes; the customer row is otherwise left as it is.
    /// </summary>
    public bool ChangeOwner(long id, long ownerId)
    {
        var sql = "UPDATE [dbo].[Customers] "+
                  " SET [OwnerId] = @OwnerId "+
                  " WHERE [Id] = @id";

        using var conn = GetConnection();
        conn.Query(sql, new
        {
            Id= id,
            OwnerId = ownerId
        });
        return true;
    }

    /// <summary>
    /// A null type is written as NULL, which clears the auth type.
    /// </summary>
    public bool UpdateAuthType(int id, CustomerAuthType? type)
    {
        var sql = "UPDATE [dbo].[Customers] " +
                  "SET [AuthType] = @AuthType " +
                  "  WHERE [Id] = @id";

        using var conn = GetConnection();
        
        conn.Query(sql, new
        {
            id,
            AuthType = (int?)type,
        });

        return true;
    }

    /// <summary>
    /// Soft delete: the row stays, and queries that keep to the active status skip it, but GetById,
    /// GetByAlias and GetByUserId still find it.
    /// </summary>
    public bool Delete(int id)
    {
        var sql = $"Update [dbo].[Customers] SET Status = {(int)StorageStatus.Deleted} WHERE Id = @id";

        using var conn = GetConnection();
        conn.Query(sql, new { id });

        return true;
    }

    /// <summary>
    /// Returns active customers ordered by Id; with offset 20 and count 10 it gives the 21st to
    /// 30th. The wildcards are added in C#, so when like is empty the "%%" parameter is sent but
    /// not referenced.
    /// </summary>
    public IEnumerable<Customer> List(string like, int count, int offset)
    {
        string where = string.Empty;

        if (!string.IsNullOrEmpty(like))
        {
            where = " AND c.Company like @like ";
        }

        var sql = $"{_selectParent}"+
                  $" WHERE c.[Status] = {(int)StorageStatus.ActiveStatus} " + where +
                  "ORDER BY c.[Id]  " +
                  "OFFSET @offset ROWS " +
                  "FETCH NEXT @count ROWS ONLY";

        using var conn = GetConnection();
        return conn.Query<Customer>(sql, new { count, offset, like = "%"+like+"%" });
    }

    /// <summary>
    /// Uses the same status and Company filter as the paged List, so the total fits its pages.
    /// </summary>
    public int Count(string like)
    {
        var where = string.Empty;

        if (!string.IsNullOrEmpty(like))
        {
            where = " AND c.Company like @like";
        }

        var sql = $" SELECT Count(*) FROM [dbo].[Customers] c with(nolock) WHERE c.[Status] = {(int)StorageStatus.ActiveStatus} {where}";

        using var conn = GetConnection();

        return conn.QueryFirst<int>(sql, new
        {
            like = "%" + like + "%"
        });
    }

    /// <summary>
    /// Passing id leaves that customer out, so an edited customer is not counted as a clash with
    /// itself; only active customers are checked.
    /// </summary>
    public bool IsExists(string company, int? id = null)
    {
        var additional = string.Empty;

        if (id != null)
            additional = " AND Id <> @id ";

        var sql = $"SELECT Top 1 Id FROM [dbo].[Customers] WHERE Status = {(int)StorageStatus.ActiveStatus} AND  Company = @company {additional}";

        using var conn = GetConnection();
        return conn.Query(sql, new { company, id }).Any();
    }

    /// <summary>
    /// An empty collection returns an empty list with no query. Customers without roles are missing
    /// from the result rather than given zero; the Count and Entity aliases map onto
    /// CounterContainer.
    /// </summary>
    public IEnumerable<CounterContainer<int>> RolesCount(ICollection<int> customerIds)
    {
        var arr = customerIds as int[] ?? customerIds.ToArray();

        if (!arr.FastAny())
            return new List<CounterContainer<int>>(0);

        var sql = "SELECT Count(*) as Count, CustomerId as Entity " +
                  "FROM [dbo].[Roles] with(nolock) " +
                  "WHERE CustomerId IN (" + arr.ToInJoin(x => x.ToString()) + ") " +
                  "GROUP BY CustomerId";

        using var conn = GetConnection();
        return conn.Query<CounterContainer<int>>(sql);
    }

    /// <summary>
    /// Counts users whose status is either active or disabled; same empty-input and missing-row
    /// behaviour as RolesCount.
    /// </summary>
    public IEnumerable<CounterContainer<int>> UsersCount(ICollection<int> customerIds)
    {
        var arr = customerIds as int[] ?? customerIds.ToArray();

        if (!arr.FastAny())
            return new List<CounterContainer<int>>(0);

        var sql = "SELECT Count(*) as Count, CustomerId as Entity " +
                  $"FROM [dbo].[Users] with(nolock) WHERE CustomerId IN ({customerIds.ToInJoin(x => x.ToString())}) " + 
                  $"AND Status IN ({(int)StorageStatus.ActiveStatus},{(int)UserStatus.Disabled}) GROUP BY CustomerId";

        using var conn = GetConnection();
        return conn.Query<CounterContainer<int>>(sql);
    }

    /// <summary>
    /// Returns only direct, active children; grandchildren need GetFullChild.
    /// </summary>
    public IEnumerable<Customer>  GetChild(int customerId)
    {
        var sql = $"{_selectParent} " +
                  $" WHERE c.[ParentId] =  @customerId AND c.Status ={(int)StorageStatus.ActiveStatus}";

        using var conn = GetConnection();
        return conn.Query<Customer>(sql,
            new { customerId });
    }
    public IEnumerable<Customer>  All()
    {
          var sql = $"{_selectParent} " +
                  $" WHERE c.[Status] ={(int)StorageStatus.ActiveStatus}";

        using var conn = GetConnection();
        return conn.Query<Customer>(sql);
    }

    /// <summary>
    /// A recursive CTE: the anchor is the customer itself, whatever its status, and each step adds
    /// children of rows already found whose Status is 1. A child that fails this stops its whole
    /// subtree: in A, B, C where B fails, C is left out too. Alias, OwnerId, Domain and ParentName
    /// are not selected. SQL Server's default recursion limit of 100 levels applies.
    /// </summary>
    public IEnumerable<Customer> GetFullChild(int customerId)
    {
        var sql ="WITH ret AS"+
                 "("+
                 "SELECT  * FROM [dbo].[Customers] WHERE "+
                 "ID = @customerId "+
                 "UNION ALL "+
                 "SELECT  t.* FROM    [dbo].[Customers] t "+
                 "INNER JOIN ret r ON t.ParentID = r.ID and t.Status=1 "+
                 ")"+ 
                 "SELECT "+
                 "c.[Id],c.[AuthType], c.[Status], c.[Title], c.[Company], c.[Description], c.[CreatedAt], c.[ParentId], c.[IsParentSettings] "+
                 "FROM ret c";
        using var conn = GetConnection();
        return conn.Query<Customer>(sql,
            new { customerId });
    } 

    /// <summary>
    /// Only the IsParentSettings flag of this one customer is written.
    /// </summary>
    public void SetParentSettings(int customerId, bool set)
    {
        var sql = "UPDATE [dbo].[Customers] SET [IsParentSettings] = @set WHERE [Id] = @customerId";

        using var conn = GetConnection();
        conn.Query(sql, new { set, customerId });
    }

    /// <summary>
    /// An empty collection returns before any query; a null newParent sets ParentId to NULL for
    /// every listed id. Invariant culture keeps the ids' text in plain digits.
    /// </summary>
    public void ChangeParent(int? newParent, ICollection<int> ids)
    {
        if (!ids.FastAny())
            return;

        var sql = "UPDATE [dbo].[Customers] SET " +
                  " [ParentId] = @newParent WHERE [Id] IN (" +
                  ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture)) +
                  ")";

        using var conn = GetConnection();
        conn.Query(sql, new { newParent });
    }
}
