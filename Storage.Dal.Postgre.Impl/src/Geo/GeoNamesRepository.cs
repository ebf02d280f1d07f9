/*
 * Stores and reads cities, countries and geo names in PostgreSQL through Dapper. Every method
 * opens its own connection from RepositoryBase and disposes it before returning. Each Save method
 * inserts a row only when no row with the same Hash exists, then reads the Id for that Hash back,
 * so saving the same place twice yields the same Id. A GeoName references a country and a city by
 * Id, and the read methods rebuild that graph from one joined query. Lookups by name go through
 * the same lower-casing and ComputeMd5String step that the Save methods use to derive Hash values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Entities.Geo;
using Storage.Server.Dal;
using Storage.Server.Dal.Geo;

namespace Storage.Dal.Postgre.Impl.Geo
{
    /// <summary>
    /// Flat row shape for the joined GeoNames/Countries/Cities query. Dapper fills it by column
    /// name, so the aliases in the SELECT (CountryLocalName, CityHash and so on) must match these
    /// property names.
    /// </summary>
    internal sealed class GeoNameData
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public long CountryId { get; set; }
        public long CityId { get; set; }
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public string Json { get; set; }
        public string CountryLocalName { get; set; }
        public string CountryName { get; set; }
        public string CountryHash { get; set; }
        public string CountryJson { get; set; }
        public string CityLocalName { get; set; }
        public string CityName { get; set; }
        public string CityHash { get; set; }
        public string CityJson { get; set; }
    }

    public sealed class GeoNamesRepository : RepositoryBase, IGeoNamesRepository
    {
        /// <summary>
        /// Binds the repository to the GeoNames connection key; the base class turns it into
        /// connections.
        /// </summary>
        public GeoNamesRepository(IConnectionProvider connectionProvider) : base(
            connectionProvider,
            ConstsRepositories.GeoNamesConnection)
        {
        }

        public City GetCity(long id)
        {
            using var context = GetConnection();
            // Returns null when no city has this id. The 300 passed as commandTimeout is in
            // seconds, as in the other queries here.
            return context.QueryFirstOrDefault<City>(
                "SELECT  \"Id\" ,\"LocalName\" ,\"Name\" ,\"Json\" ,\"Hash\" " +
                " FROM public.\"Cities\" WHERE \"Id\" = :id LIMIT 1",
                new {id},
                commandTimeout: 300);
        }

        public List<City> Search(string query)
        {
            // With a null or empty query no condition is added, so the name filter is dropped and
            // up to 30 cities come back in no set order.
            var cond = new List<string>();

            if (!string.IsNullOrEmpty(query))
            {
                cond.Add("\"Name\" Ilike :like");
            }

            using var context = GetConnection();
            // Only the WHERE text is formatted into the SQL; the search value itself travels as
            // the :like parameter.
            var sql = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "SELECT \"Id\" ,\"LocalName\" ,\"Name\" ,\"Json\" ,\"Hash\" FROM public.\"Cities\" {0} LIMIT 30",
                SqlHelper.GetWhere(cond, " AND "));
            // The query is used as a case-insensitive prefix match: "Par" becomes the pattern
            // "Par%" and ILIKE also matches "paris". When there is no condition, the like
            // parameter is sent but not used.
            return context.Query<City>(
                    sql,
                    new {like = query + "%"},
                    commandType: CommandType.Text,
                    commandTimeout: 300)
                .ToList();
        }

        public City Save(City city)
        {
            ArgumentNullException.ThrowIfNull(city, nameof(city));

            using var context = GetConnection();
            // The first statement inserts only when no city has this Hash. The second statement
            // always selects the Id by Hash, so ExecuteScalar yields the new Id or the Id of the
            // existing row. The Hash comes from LocalName, so two cities with the same LocalName
            // in different case share one row, and the Name and Json of the later save are not
            // written.
            city.Id = context.ExecuteScalar<long>(
                "INSERT INTO \"Cities\"(\"LocalName\",\"Name\",\"Json\",\"Hash\") " +
                " (SELECT :LocalName, :Name,:Json,:Hash where not exists(select \"Id\" FROM \"Cities\" o " +
                " where o.\"Hash\"=:Hash));" +
                " SELECT \"Id\" FROM \"Cities\" o " +
                " where o.\"Hash\"=:Hash",
                new
                {
                    city.Name,
                    city.LocalName,
                    Hash = (city.LocalName).ToLowerInvariantLocal().ComputeMd5String(),
                    city.Json
                },
                commandTimeout: 300,
                commandType: CommandType.Text);

            return city;
        }

        public Country Save(Country country)
        {
            ArgumentNullException.ThrowIfNull(country, nameof(country));

            using var context = GetConnection();
            // Works the same way as the city save: the Hash comes from the lower-cased LocalName,
            // the insert is skipped for a known Hash, and country.Id is set to the Id of the row
            // that holds that Hash.
            country.Id = context.ExecuteScalar<long>(
                "INSERT INTO \"Countries\"(\"LocalName\",\"Name\",\"Json\",\"Hash\") " +
                " (SELECT :LocalName, :Name,:Json,:Hash where not exists(select \"Id\" FROM \"Countries\" o " +
                " where o.\"Hash\"=:Hash));" +
                " SELECT \"Id\" FROM \"Countries\" o " +
                " where o.\"Hash\"=:Hash ",
                new
                {
                    country.Name,
                    country.LocalName,
                    Hash = (country.LocalName).ToLowerInvariantLocal().ComputeMd5String(),
                    country.Json
                },
                commandTimeout: 300,
                commandType: CommandType.Text);

            return country;
        }

        public GeoName Save(GeoName geo)
        {
            ArgumentNullException.ThrowIfNull(geo, nameof(geo));

            using var context = GetConnection();

            // A Hash the caller already set is kept. Otherwise it is derived from Name, which is
            // the same derivation GetByName applies to its argument.
            geo.Hash = string.IsNullOrEmpty(geo.Hash) ? (geo.Name).ToLowerInvariantLocal().ComputeMd5String() : geo.Hash;
            // Country must be set, because geo.Country.Id is read directly and a null Country
            // throws. City may be null, in which case CityId is sent as NULL.
            geo.Id = context.ExecuteScalar<long>(
                "INSERT INTO \"GeoNames\"(\"Name\",\"Hash\",\"CountryId\",\"CityId\",\"Latitude\",\"Longitude\",\"Json\") " +
                " (SELECT @Name,@Hash,@CountryId,@CityId,@Latitude,@Longitude,@Json where not exists(select \"Id\"" +
                " FROM \"GeoNames\" o  where o.\"Hash\"=@Hash));" +
                " SELECT \"Id\" FROM \"GeoNames\" o " +
                " where o.\"Hash\"=@Hash ",
                new
                {
                    geo.Name,
                    geo.Hash,
                    CountryId = geo.Country.Id,
                    CityId = geo.City?.Id,
                    geo.Latitude,
                    geo.Longitude,
                    geo.Json
                },
                commandTimeout: 300,
                commandType: CommandType.Text);
            return geo;
        }

        public GeoName GetByName(string name)
        {
            // The name is lower-cased and hashed the same way as in Save(GeoName). It therefore
            // finds a row whose Hash was derived from this name, whatever its case.
            ArgumentNullException.ThrowIfNull(name, nameof(name));

            var geoNames = new List<GeoName>();
            using (var context = GetConnection())
            {
                // The hash is written into the SQL text, and null is passed for the parameters.
                // The inner joins drop any geo name whose country or city row is missing,
                // including one saved with a null CityId.
                foreach (var dto in context.Query<GeoNameData>(
                             "SELECT g.\"Id\",g.\"Name\",g.\"Hash\",g.\"CountryId\",g.\"CityId\",g.\"Latitude\",g.\"Longitude\",g.\"Json\"" +
                             " ,co.\"LocalName\" CountryLocalName,co.\"Name\" CountryName,co.\"Json\" CountryJson,co.\"Hash\" CountryHash" +
                             " ,c.\"LocalName\" CityLocalName,c.\"Name\" CityName,c.\"Json\" CityJson,c.\"Hash\" CityHash" +
                             " FROM public.\"GeoNames\" g " +
                             " JOIN public.\"Countries\" co ON co.\"Id\"=g.\"CountryId\"" +
                             " JOIN public.\"Cities\" c ON c.\"Id\"=g.\"CityId\" where g.\"Hash\"=" +
                             "'" + name.ToLowerInvariantLocal().ComputeMd5String() + "'", null,
                             commandTimeout: 300,
                             commandType: CommandType.Text)
                             .ToList())
                {
                    var g = new GeoName
                    {
                        Id = dto.Id,
                        Hash = dto.Hash,
                        Name = dto.Name,
                        Latitude = dto.Latitude,
                        Longitude = dto.Longitude,
                        Json = dto.Json,
                        City = new City
                        {
                            Id = dto.CityId,
                            Name = dto.CityName,
                            LocalName = dto.CityLocalName,
                            Hash = dto.CityHash,
                            Json = dto.CityJson
                        },
                        Country = new Country
                        {
                            Id = dto.CountryId,
                            Name = dto.CountryName,
                            LocalName = dto.CountryLocalName,
                            Hash = dto.CountryHash,
                            Json = dto.CountryJson
                        }
                    };
                    geoNames.Add(g);
                }
            }

            // Returns null when nothing matches. If several rows share the hash, the first one
            // read wins.
            return geoNames.FirstOrDefault();
        }

        public List<GeoName> GetAll()
        {
            var geoNames = new List<GeoName>();

            using var context = GetConnection();
            // The whole result is materialized with ToList before mapping. As in GetByName, the
            // inner joins leave out geo names that have no matching country and city.
            foreach (var dto in context.Query<GeoNameData>(
                         "SELECT g.\"Id\",g.\"Name\",g.\"Hash\",g.\"CountryId\",g.\"CityId\",g.\"Latitude\",g.\"Longitude\",g.\"Json\"" +
                         " ,co.\"LocalName\" CountryLocalName,co.\"Name\" CountryName,co.\"Json\" CountryJson,co.\"Hash\" CountryHash" +
                         " ,c.\"LocalName\" CityLocalName,c.\"Name\" CityName,c.\"Json\" CityJson,c.\"Hash\" CityHash" +
                         " FROM public.\"GeoNames\" g " +
                         " JOIN public.\"Countries\" co ON co.\"Id\"=g.\"CountryId\"" +
                         " JOIN public.\"Cities\" c ON c.\"Id\"=g.\"CityId\"", null,
                         commandTimeout: 300,
                         commandType: CommandType.Text).ToList())
            {
                // Each row is split back into a GeoName with a fresh City and Country built from
                // the aliased columns. Rows that point to the same city get separate City objects.
                var g = new GeoName
                {
                    Id = dto.Id,
                    Hash = dto.Hash,
                    Name = dto.Name,
                    Latitude = dto.Latitude,
                    Longitude = dto.Longitude,
                    Json = dto.Json,
                    City = new City
                    {
                        Id = dto.CityId,
                        Name = dto.CityName,
                        LocalName = dto.CityLocalName,
                        Hash = dto.CityHash,
                        Json = dto.CityJson
                    },
                    Country = new Country
                    {
                        Id = dto.CountryId,
                        Name = dto.CountryName,
                        LocalName = dto.CountryLocalName,
                        Hash = dto.CountryHash,
                        Json = dto.CountryJson
                    }
                };
                geoNames.Add(g);
            }

            return geoNames;
        }
    }
}
