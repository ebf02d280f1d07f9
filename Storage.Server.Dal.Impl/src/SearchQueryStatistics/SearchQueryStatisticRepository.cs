/*
 * Tracks each customer's search queries in SearchQueryStatistics, keyed by an MD5 hash of the
 * query text after ToLowerInvariantLocal, with a running Count. Each query is linked to the users
 * who ran it through SearchQueryStatisticUsers. Save does the insert, the count and the link in
 * one batch, and Get, Increement and Link cover the same steps one at a time. GetMostPopular and
 * Like rank a customer's queries by Count, and GetLastUser lists a user's queries with the newest
 * link first.
 */
namespace Storage.Server.Dal.Impl.SearchQueryStatistics;
using Common;
using Common.Extensions;
using Contracts.Models;
using Dapper;
using Storage.Server.Dal.SearchQueryStatistics;
using System.Data;

public sealed class SearchQueryStatisticRepository : RepositoryBase, ISearchQueryStatisticRepository
{
    public SearchQueryStatisticRepository()
        : base(ConstsRepositories.StorageServerConnection)
    {
    }
    /// <summary>
    /// Returns all of the customer's queries, highest Count first, with no limit on how many rows
    /// come back.
    /// </summary>
    public List<SearchQueryStatistic> GetMostPopular(User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        var query = @"SELECT [Id]
						  ,[Query]
						  ,[Hash]
						  ,[CustomerId]
						  ,[Count]
						  ,[Timestamp]
					  FROM [dbo].[SearchQueryStatistics] with(nolock) WHERE [CustomerId]=@CustomerId 
				    	ORDER BY [Count] Desc";
        using var connection = GetConnection();
        return connection.Query<SearchQueryStatistic>(query, new { user.CustomerId }, commandType: CommandType.Text).ToList();
    }
    /// <summary>
    /// Orders by the timestamp of the user's link row rather than the query's own timestamp, newest
    /// first.
    /// </summary>
    public List<SearchQueryStatistic> GetLastUser(User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        var query = @"SELECT sq.[Id]
						  ,sq.[Query]
						  ,sq.[Hash]
						  ,sq.[CustomerId]
						  ,sq.[Count]
						  ,sq.[Timestamp]
					  FROM [dbo].[SearchQueryStatisticUsers]  sqs with(nolock)
						INNER JOIN [dbo].[SearchQueryStatistics] sq with(nolock) ON sq.[Id]=sqs.[QueryId]
					WHERE [UserId]=@UserId 
					ORDER BY sqs.[Timestamp] Desc";
        using var connection = GetConnection();
        return connection.Query<SearchQueryStatistic>(query, new { userId = user.Id }, commandType: CommandType.Text).ToList();
    }
    /// <summary>
    /// Runs as one batch: it inserts the query for the customer if its hash is new, looks up the id
    /// either way, and adds 1 to Count on every call. It then links the user unless a link already
    /// exists and returns the id. For example, a second user's identical search raises the shared
    /// Count and adds a second link row.
    /// </summary>
    public SearchQueryStatistic Save(string query, User user)
    {
        ArgumentNullException.ThrowIfNull(query, nameof(query));
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        var q = @"DECLARE @queryid bigint;
				INSERT INTO [dbo].[SearchQueryStatistics]
					   ([Query],
						[Hash]
					   ,[CustomerId])
				 SELECT 
					   @Query
					   ,@Hash
					   ,@CustomerId
				WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[SearchQueryStatistics] where [Hash]=@Hash AND [CustomerId]=@CustomerId)
				SELECT @queryid=[Id] FROM [dbo].[SearchQueryStatistics] with(nolock) where [Hash]=@Hash AND [CustomerId]=@CustomerId

			UPDATE [dbo].[SearchQueryStatistics] SET [Count]=[Count]+1 where [Id]=@queryid;

			INSERT INTO [dbo].[SearchQueryStatisticUsers]
					   ([QueryId]
					   ,[UserId])
				 SELECT 
					   @queryid
					   ,@UserId WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[SearchQueryStatisticUsers] where [QueryId]=@queryid AND [UserId]=@UserId)
			SELECT @queryid;
   ";
        // The returned entity keeps Count 0 and an unset Timestamp; only Id is filled, from the
        // batch's final SELECT.
        var ent = new SearchQueryStatistic() { Query = query, Count = 0, CustomerId = user.CustomerId, Hash = query.ToLowerInvariantLocal().ComputeMd5String() };
        using var connection = GetConnection();
        ent.Id = connection.ExecuteScalar<long>(q, new { ent.Id, ent.Query, ent.Hash, ent.CustomerId, UserId = user.Id }, commandType: CommandType.Text);
        return ent;
    }
    /// <summary>
    /// Matches by hash only among the queries this user is linked to, and returns null when the
    /// user has never run that query.
    /// </summary>
    public SearchQueryStatistic? Get(string query, User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        var q = @"SELECT sq.[Id]
						  ,sq.[Query]
						  ,sq.[Hash]
						  ,sq.[CustomerId]
						  ,sq.[Count]
						  ,sq.[Timestamp]
					  FROM [dbo].[SearchQueryStatisticUsers]  sqs with(nolock)
						INNER JOIN [dbo].[SearchQueryStatistics] sq with(nolock) ON sq.[Id]=sqs.[QueryId]
					WHERE [UserId]=@UserId AND sq.[Hash] =@Hash
				    	ORDER BY [Count] Desc";
        using var connection = GetConnection();
        // The hash here is computed from the lower-cased text, as in Save, so any spelling of a
        // query matches the same row.
        return connection.Query<SearchQueryStatistic>(q, new { UserId = user.Id, Hash = query.ToLowerInvariantLocal().ComputeMd5String() }, commandType: CommandType.Text).FirstOrDefault();
    }
    /// <summary>
    /// Finds the row by hash and customer rather than by Id, so both fields must be set on the
    /// entity; it does not link any user.
    /// </summary>
    public void Increement(SearchQueryStatistic queryStatistic)
    {
        ArgumentNullException.ThrowIfNull(queryStatistic, nameof(queryStatistic));
        var q = @"UPDATE  [dbo].[SearchQueryStatistics] SET [Count]= [Count]+1 where [Hash]=@Hash AND [CustomerId]=@CustomerId";
        using var connection = GetConnection();
        connection.ExecuteScalar(q, new { queryStatistic.Hash, queryStatistic.CustomerId }, commandType: CommandType.Text);
    }
    /// <summary>
    /// Adds the user link only if it is absent, so repeated calls leave a single link row.
    /// </summary>
    public void Link(SearchQueryStatistic queryStatistic, User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        ArgumentNullException.ThrowIfNull(queryStatistic, nameof(queryStatistic));
        var q = @"INSERT INTO [dbo].[SearchQueryStatisticUsers]				
					   ([QueryId]
					   ,[UserId])
				 SELECT 
					   @id
					   ,@UserId WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[SearchQueryStatisticUsers] where [QueryId]=@id AND [UserId]=@UserId)
";
        using var connection = GetConnection();
        connection.ExecuteScalar(q, new { id = queryStatistic.Id, UserId = user.Id }, commandType: CommandType.Text);
    }
    /// <summary>
    /// Substring search: the text is wrapped in % on both sides, so any % or _ in the input also
    /// works as a LIKE wildcard.
    /// </summary>
    public List<SearchQueryStatistic> Like(string query, User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        var q = @"SELECT [Id]
						  ,[Query]
						  ,[Hash]
						  ,[CustomerId]
						  ,[Count]
						  ,[Timestamp]
					  FROM [dbo].[SearchQueryStatistics] with(nolock) WHERE [CustomerId]=@CustomerId AND [Query] like @query 
				    	ORDER BY [Count] Desc";
        using var connection = GetConnection();
        return connection.Query<SearchQueryStatistic>(q, new { query = $"%{query}%", user.CustomerId }, commandType: CommandType.Text).ToList();
    }
}
