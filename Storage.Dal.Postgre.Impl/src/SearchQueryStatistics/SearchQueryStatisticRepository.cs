/*
 * Records the search queries users run, keeping one counted row per customer and lower-cased query
 * hash in "SearchQueryStatistics" and linking each user who ran it through
 * "SearchQueryStatisticUsers". Save does the counting and linking in one round trip, while
 * Increement and Link do the same two steps separately for a row already known. The read methods
 * list a customer's queries by count, a user's queries by link time, one exact query for a user,
 * or substring matches. Each call opens and disposes its own connection.
 */
#nullable disable
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.SearchQueryStatistics
{
    public sealed class SearchQueryStatisticRepository: RepositoryBase, Storage.Server.Dal.SearchQueryStatistics.ISearchQueryStatisticRepository
    {        
		public SearchQueryStatisticRepository(IConnectionProvider connectionProvider):base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Lists every query of the user's customer, with no limit, most counted first.
		/// </summary>
		public List<Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic> GetMostPopular(Server.Contracts.Models.User user)
		{
		 ArgumentNullException.ThrowIfNull(user, nameof(user));
		
		 using var connect= GetConnection();
		 return connect.Query<Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic>(
			 @"SELECT ""Id"" ,""Query""  ,""Hash"" ,""CustomerId"" ,""Count"" ,""Timestamp""  FROM public.""SearchQueryStatistics""  WHERE ""CustomerId""=:CustomerId   ORDER BY ""Count"" Desc",
		    commandType: System.Data.CommandType.Text,
		    param: new { CustomerId = user.CustomerId }
		    ).ToList();
		}


		/// <summary>
		/// Follows the user's links to their queries, newest link Timestamp first; queries run only
		/// by other users of the same customer are not included.
		/// </summary>
		public List<Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic> GetLastUser(Server.Contracts.Models.User user)
		{
		ArgumentNullException.ThrowIfNull(user, nameof(user));

		using var connect= GetConnection();
		return connect.Query<Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic>(
		  @"SELECT sq.""Id"" ,sq.""Query"" ,sq.""Hash"" ,sq.""CustomerId"" ,sq.""Count"" ,sq.""Timestamp""  FROM public.""SearchQueryStatisticUsers""  sqs   INNER JOIN public.""SearchQueryStatistics"" sq  ON sq.""Id""=sqs.""QueryId"" WHERE ""UserId""=:UserId   ORDER BY sqs.""Timestamp"" Desc",
		  commandType: System.Data.CommandType.Text,
		  param: new { UserId = user.Id }
		  ).ToList();
		}

		public Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic Save(string query, Server.Contracts.Models.User user)
		{
		 ArgumentNullException.ThrowIfNull(query, nameof(query));
		 ArgumentNullException.ThrowIfNull(user, nameof(user));

		 // The hash is taken over the lower-cased text, so "Invoice" and "invoice" map to the same
		 // row; the returned object keeps Count 0 and no Timestamp, and only Id is filled from the
		 // database.
		 var v= new Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic(){Query=query, Count = 0, CustomerId=user.CustomerId, Hash=query.ToLowerInvariant().ComputeMd5String()};   
		 using var connect= GetConnection();
		 // Inserts the row when the customer has no row with this hash, adds one to Count whether
		 // the row is new or old, links the user if not yet linked, and reads the row's Id from
		 // the closing SELECT.
		 v.Id=connect.ExecuteScalar<long>(
		   @"INSERT INTO public.""SearchQueryStatistics"" (""Query"", ""Hash"" ,""CustomerId"") SELECT  :Query ,:Hash ,:CustomerId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""SearchQueryStatistics"" where ""Hash""=:Hash AND ""CustomerId""=:CustomerId);  UPDATE public.""SearchQueryStatistics"" SET ""Count""=""Count""+1 where ""Hash""=:Hash AND ""CustomerId""=:CustomerId;  INSERT INTO public.""SearchQueryStatisticUsers"" (""QueryId"" ,""UserId"")  SELECT  sq.""Id"" ,:UserId FROM public.""SearchQueryStatistics"" sq where sq.""Hash""=:Hash AND sq.""CustomerId""=:CustomerId AND NOT EXISTS(SELECT ""Id"" FROM public.""SearchQueryStatisticUsers"" where ""QueryId""=sq.""Id"" AND ""UserId""=:UserId);  SELECT ""Id"" FROM public.""SearchQueryStatistics"" where ""Hash""=:Hash AND ""CustomerId""=:CustomerId;",
		    commandType: System.Data.CommandType.Text,
		    param: new 
			  { 
				Id=v.Id,
				Query = v.Query,
				Hash=v.Hash,
				CustomerId=v.CustomerId,
			    UserId= user.Id
			  }
		    );

		  return v;
		}	


		/// <summary>
		/// Matches by hash of the lower-cased query among queries already linked to this user, so a
		/// query that only other users ran is not found; FirstOrDefault gives the default when
		/// nothing matches.
		/// </summary>
		public Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic Get(string query, Server.Contracts.Models.User user)
		{		
		 ArgumentNullException.ThrowIfNull( user, nameof(user));
		
		 using var connect= GetConnection();
		 return connect.Query<Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic>(
			 @"SELECT sq.""Id"" ,sq.""Query""  ,sq.""Hash""  ,sq.""CustomerId"" ,sq.""Count"" ,sq.""Timestamp""  FROM public.""SearchQueryStatisticUsers""  sqs   INNER JOIN public.""SearchQueryStatistics"" sq  ON sq.""Id""=sqs.""QueryId""  WHERE ""UserId""=:UserId AND sq.""Hash"" =:Hash ORDER BY ""Count"" Desc",
		    commandType: System.Data.CommandType.Text,
		    param: new { UserId = user.Id, Hash=(query?.ToLowerInvariant()).ComputeMd5String() }
		    ).FirstOrDefault();
		}

		/// <summary>
		/// Matches by Hash and CustomerId, not by Id, so the object needs both set.
		/// </summary>
		public void Increement(Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic queryStatistic)
		{
		    ArgumentNullException.ThrowIfNull(queryStatistic,nameof(queryStatistic));
    
		    using var connect= GetConnection();
		    connect.ExecuteScalar(
		   @"UPDATE  public.""SearchQueryStatistics"" SET ""Count""= ""Count""+1 where ""Hash""=:Hash AND ""CustomerId""=:CustomerId",
		    commandType: System.Data.CommandType.Text,
			param: new { Hash=queryStatistic.Hash, CustomerId=queryStatistic.CustomerId }
		    );
		}
        

    
	
		public void Link(Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic queryStatistic, Server.Contracts.Models.User user)
		{
		ArgumentNullException.ThrowIfNull(queryStatistic, nameof(queryStatistic));
		ArgumentNullException.ThrowIfNull(user, nameof(user));

		using var connect= GetConnection();
		// Inserts the link only when this query and user are not yet linked, so repeated calls
		// leave one link row.
		connect.ExecuteScalar(
		  @"INSERT INTO public.""SearchQueryStatisticUsers""	 (""QueryId"" ,""UserId"")  SELECT  :id ,:UserId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""SearchQueryStatisticUsers"" where ""QueryId""=:id AND ""UserId""=:UserId)",
		  commandType: System.Data.CommandType.Text,
		  param: new { id = queryStatistic.Id , UserId=user.Id }
		  );
		}

        /// <summary>
        /// The text is wrapped in % so any substring matches, and Postgres LIKE is case-sensitive
        /// here; a null query becomes "%%", which matches every row of the customer with a non-null
        /// Query, and % or _ inside the text act as wildcards.
        /// </summary>
        public List<Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic> Like(string query, Server.Contracts.Models.User user)
        {
		 ArgumentNullException.ThrowIfNull(user, nameof(user));		
		
		 using var connect= GetConnection();
		 return connect.Query<Storage.Server.Dal.SearchQueryStatistics.SearchQueryStatistic>(
			 @"SELECT ""Id"" ,""Query"" ,""Hash"" ,""CustomerId""  ,""Count"" ,""Timestamp""   FROM public.""SearchQueryStatistics""  WHERE ""CustomerId""=:CustomerId AND ""Query"" like :query   ORDER BY ""Count"" Desc",
		    commandType: System.Data.CommandType.Text,
		    param: new { query = "%"+ query +"%" , CustomerId = user.CustomerId }
		    ).ToList();
        }
    }
}
