/*
 * Stores and looks up geographic names, countries and cities in the geo-names database. The three
 * Save methods share one pattern: a hash of the name keys the row, an INSERT runs only if no row
 * has that hash yet, and a following SELECT returns the Id of the row with that hash. Saving the
 * same name again therefore returns the same Id. Reads join GeoNames with Countries and Cities
 * into flat GeoNameData rows, which are then mapped into GeoName objects with nested City and
 * Country.
 */
using Dapper;
using Storage.Server.Contracts.Entities.Geo;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Geo;
using System.Data;

namespace Storage.Server.Dal.Impl.Geo
{
    public sealed partial class GeoNamesRepository : RepositoryBase, IGeoNamesRepository
    {

        public GeoNamesRepository() : base(ConstsRepositories.GeoNamesConnection)
        {
        }

		/// <summary>
		/// First is used on the result, so this throws when no city has the given id.
		/// </summary>
		public City GetCity(long id)
		{
			var sql = @"SELECT  [Id]
						      ,[LocalName]
						      ,[Name]
						      ,[Json]
						      ,[Hash]
						  FROM [dbo].[Cities] {0}";

			// The single id filter goes through SqlHelper.GetWhere, whose output fills the {0}
			// placeholder of the query.
			var filters = new List<string>() { "[id]=@id" };
			using var connection = GetConnection();
			var multi = connection.Query<City>
				 (string.Format(System.Globalization.CultureInfo.InvariantCulture, sql, SqlHelper.GetWhere(filters, " AND "))
				 , new { id }, commandType: CommandType.Text, commandTimeout: 300);

			return multi.First<City>();
		}

		/// <summary>
		/// With a null or empty term no filter is added and up to 30 cities come back. Otherwise
		/// [Name] must start with the term, so 'Ber' matches names beginning with Ber. There is no
		/// ORDER BY, so the database picks which 30 rows are returned.
		/// </summary>
		public List<City> Search(string like)
		{
			var sql = @"SELECT TOP (30) [Id]
						      ,[LocalName]
						      ,[Name]
						      ,[Json]
						      ,[Hash]
						  FROM [dbo].[Cities] {0}";

			var filters = new List<string>();
			if (!string.IsNullOrEmpty(like))
			{
				filters.Add("[Name] like @like+'%'");
			}

			using var connection = GetConnection();
			var multi = connection.Query<City>
				 (string.Format(sql, SqlHelper.GetWhere(filters, " AND "))
				 , new { like }, commandType: CommandType.Text, commandTimeout: 300);

			return multi.ToList();
		}

		/// <summary>
		/// City rows are keyed by the hash of LocalName. A second city with the same LocalName
		/// receives the first city's Id, and its own Name and Json are not stored. The computed
		/// hash is not written back to the City object.
		/// </summary>
		public City Save(City city)
		{
            ArgumentNullException.ThrowIfNull(city, nameof(city));
            var sql = @"INSERT INTO [Cities]([LocalName],[Name],[Json],[Hash]) 
                        (SELECT @LocalName, @Name,@Json,@Hash where not exists(select top 1 1 FROM [Cities] o with(nolock) where o.Hash=@Hash)) 
                        SELECT ID FROM [Cities] o with(nolock) where o.Hash=@Hash";

			using var connection = GetConnection();
			var parameters = new
			{
				city.Name,
				city.LocalName,
				Hash = CommonStringExtensions.ComputeMd5String(FileMimeType.ToLowerInvariantLocal(city.LocalName)),
				city.Json
			};
			city.Id = connection.ExecuteScalar<long>(sql, parameters, commandType: CommandType.Text, commandTimeout: 300);
			return city;
		}

        /// <summary>
        /// Same insert-if-absent pattern as the city overload, keyed on the hash of the country's
        /// LocalName.
        /// </summary>
        public Country Save(Country country)
        {
            ArgumentNullException.ThrowIfNull(country, nameof(country));
            var sql = @"INSERT INTO [Countries]([LocalName],[Name],[Json],[Hash])
						(SELECT @LocalName, @Name,@Json,@Hash where not exists(select top 1 1 FROM [Countries] o with(nolock) where o.Hash=@Hash))
						SELECT ID FROM [Countries] o with(nolock) where o.Hash=@Hash ";

			using var connection = GetConnection();
			var hash = new
			{
				country.Name,
				country.LocalName,
				Hash = CommonStringExtensions.ComputeMd5String(FileMimeType.ToLowerInvariantLocal(country.LocalName)),
				country.Json
			};
			country.Id = connection.ExecuteScalar<long>(sql, hash, commandType: CommandType.Text, commandTimeout: 300);
			return country;
		}

        /// <summary>
        /// Unlike the city and country overloads, the hash comes from Name and is computed only
        /// when the caller left Hash empty, and it is written back to geo. Country must be set
        /// because its Id is read without a null check. City may be null, which stores a null
        /// CityId.
        /// </summary>
        public GeoName Save(GeoName geo)
		{
            ArgumentNullException.ThrowIfNull(geo, nameof(geo));
            var sql = @"INSERT INTO [GeoNames]([Name],[Hash],[CountryId],[CityId],[Latitude],[Longitude],[Json]) 
						(SELECT @Name,@Hash,@CountryId,@CityId,@Latitude,@Longitude,@Json where not exists(select top 1 1 FROM [GeoNames] o with(nolock) where o.Hash=@Hash)) 
						SELECT ID FROM [GeoNames] o with(nolock) where o.Hash=@Hash ";

			using var connection = GetConnection();
			geo.Hash = string.IsNullOrEmpty(geo.Hash) ? Storage.Server.Common.Extensions.CommonStringExtensions.ComputeMd5String(FileMimeType.ToLowerInvariantLocal(geo.Name)) : geo.Hash;
			var parameters = new
			{
				geo.Name,
				geo.Hash,
				CountryId = geo.Country.Id,
				CityId = geo.City?.Id,
				geo.Latitude,
				geo.Longitude,
				geo.Json
			};
			geo.Id = connection.ExecuteScalar<long>(sql, parameters, commandType: CommandType.Text, commandTimeout: 300);
			return geo;
		}

		/// <summary>
		/// The lookup uses the same hash that Save computes from Name, so two names that produce
		/// the same hash find the same row. Both joins are inner, so a geo name without matching
		/// city and country rows is not found. Returns null when nothing matches and the first row
		/// when several do.
		/// </summary>
		public GeoName GetByName(string name)
		{
            ArgumentNullException.ThrowIfNull(name, nameof(name));
			List<GeoName> result = new();
			using (var connection = GetConnection())
			{
				var sql = $@"SELECT g.[Id],g.[Name],g.[Hash],g.[CountryId],g.[CityId],g.[Latitude],g.[Longitude],g.[Json]" +
						   $" ,co.[LocalName] CountryLocalName,co.[Name] CountryName,co.[Json] CountryJson,co.[Hash] CountryHash" +
						   $" ,c.[LocalName] CityLocalName,c.[Name] CityName,c.[Json] CityJson,c.[Hash] CityHash" +
						   $" FROM [dbo].[GeoNames] g with(nolock)" +
						   $" JOIN [dbo].[Countries] co (nolock) ON co.[Id]=g.[CountryId]" +
						   $" JOIN [dbo].[Cities] c (nolock) ON c.[Id]=g.[CityId]" +
						   " where g.Hash=@hash";
				var multi = connection.Query<GeoNameData>(sql, new { hash = CommonStringExtensions.ComputeMd5String(FileMimeType.ToLowerInvariantLocal(name)) }, commandType: CommandType.Text, commandTimeout: 300);
				var temp = multi.ToList();
				foreach (var t in temp)
				{
					var r = new GeoName
					{
						Id = t.Id,
						Hash = t.Hash,
						Name = t.Name,
						Latitude = t.Latitude,
						Longitude = t.Longitude,
						Json = t.Json,
						City = new City
						{
							Id = t.CityId,
							Name = t.CityName,
							LocalName = t.CityLocalName,
							Hash = t.CityHash,
							Json = t.CityJson
						},
						Country = new Country
						{
							Id = t.CountryId,
							Name = t.CountryName,
							LocalName = t.CountryLocalName,
							Hash = t.CountryHash,
							Json = t.CountryJson
						}
					};
					result.Add(r);
				}
			}
			return result.FirstOrDefault();
		}

        /// <summary>
        /// Runs the same joined query as GetByName without the hash filter and maps every row. An
        /// empty table yields an empty list.
        /// </summary>
        public List<GeoName> GetAll()
        {
            List<GeoName> result = new();
            using (var connection = GetConnection()) {
                const string sql = "SELECT g.[Id],g.[Name],g.[Hash],g.[CountryId],g.[CityId],g.[Latitude],g.[Longitude],g.[Json] ,co.[LocalName] CountryLocalName,co.[Name] CountryName,co.[Json] CountryJson,co.[Hash] CountryHash ,c.[LocalName] CityLocalName,c.[Name] CityName,c.[Json] CityJson,c.[Hash] CityHash FROM [dbo].[GeoNames] g with(nolock) JOIN [dbo].[Countries] co (nolock) ON co.[Id]=g.[CountryId] JOIN [dbo].[Cities] c (nolock) ON c.[Id]=g.[CityId]";
                var multi = connection.Query<GeoNameData>(sql, null, commandType: CommandType.Text, commandTimeout: 300);
                var temp = multi.ToList();
                foreach (var t in temp) {
                    var r = new GeoName {
                        Id = t.Id,
                        Hash = t.Hash,
                        Name = t.Name,
                        Latitude = t.Latitude,
                        Longitude = t.Longitude,
                        Json = t.Json,
                        City = new City
                        {
                            Id = t.CityId,
                            Name = t.CityName,
                            LocalName = t.CityLocalName,
                            Hash = t.CityHash,
                            Json = t.CityJson
                        },
                        Country = new Country
                        {
                            Id = t.CountryId,
                            Name = t.CountryName,
                            LocalName = t.CountryLocalName,
                            Hash = t.CountryHash,
                            Json = t.CountryJson
                        }
                    };
                    result.Add(r);
                }
            }
            return result;
        }
	}

	/// <summary>
	/// Flat row shape for the joined GeoNames, Countries and Cities query. The Country and City
	/// columns are aliased in the SQL to match these property names.
	/// </summary>
	internal class GeoNameData
	{
		internal long Id { get; set; }
		internal string? Name { get; set; }
		internal string? Hash { get; set; }
		internal long CountryId { get; set; }
		internal long CityId { get; set; }
		internal decimal Latitude { get; set; }
		internal decimal Longitude { get; set; }
		internal string? Json { get; set; }
		internal string? CountryLocalName { get; set; }
		internal string? CountryName { get; set; }
		internal string? CountryHash { get; set; }
		internal string? CountryJson { get; set; }
		internal string? CityLocalName { get; set; }
		internal string? CityName { get; set; }
		internal string? CityHash { get; set; }

		public string? CityJson
		{
			get; set;
		}
	}

}
