/*
 * Reads address elements from the PostgreSQL address tables through Dapper, and each method opens
 * its own connection from the base repository. GetById and Search choose the tables (addresses,
 * houses or apartments) by AddressObjType and throw KeyNotFoundException for any other value.
 * GetUpTree instead walks the Relations table upward from one object and joins only address and
 * house data. Names come back as the element name joined by a space with its type's short name,
 * and concat_ws skips nulls.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;

namespace Storage.Dal.Postgre.Impl.Addresses;

public sealed class AddressRepository
	: RepositoryBase,
	IAddressRepository
{
	public AddressRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

	public AddressElement GetById(long id, AddressObjType type)
	{
		// Each branch builds only the SELECT and its join, because the WHERE clause is appended
		// afterwards, so every branch must end where a WHERE can follow. Houses return PostIndex
		// in place of Level.
		var sql = type switch
		{
			AddressObjType.Address =>
				"""
				SELECT a."ObjectId", a."ObjectGuid", concat_ws (' ',a."Name",at."ShortName") as Name,a."TypeId",a."Level",a."IsActual",a."IsActive" 
				FROM public."Address" a 
				JOIN public."AddressTypes" at ON at."Id" = a."TypeId"
				""",
			AddressObjType.House =>
				"""
				SELECT a."ObjectId", a."ObjectGuid", concat_ws (' ',a."Name",at."ShortName") as Name,a."TypeId", a."PostIndex",a."IsActual",a."IsActive" 
				FROM public."Houses" a 
				JOIN public."HouseTypes" at ON at."Id" = a."TypeId" 
				""",
			AddressObjType.Appartment =>
				"""
				SELECT a."ObjectId", a."ObjectGuid", concat_ws (' ',a."Name",at."ShortName") as Name,a."TypeId",a."Level",a."IsActual",a."IsActive" 
				FROM public."Apartments" a 
				JOIN public."ApartmentTypes" at ON at."Id" = a."TypeId"
				""",
			_ => throw new KeyNotFoundException(type.ToString())
		};

		sql += """ WHERE a."ObjectId" = :Id LIMIT 1""";

		using var connection = GetConnection();
		// Returns null when no row has the id, and LIMIT 1 keeps at most one row even if an
		// ObjectId repeats.
		return connection.QueryFirstOrDefault<AddressElement>(sql, new { Id = id });
	}

	public IEnumerable<AddressElement> GetUpTree(long id)
	{
		using var connection = GetConnection();
		// The recursive part starts from the object's own Relations rows and, each round, adds the
		// rows whose ObjectId is the previous ParentId, so a chain 30→20→10 started at 30 yields
		// the rows for 30, 20 and 10. Each row is named from Address if it matches, else from
		// Houses with Level fixed at 100, and rows matching neither get null Name and Level.
		// Without an ORDER BY the row order is not fixed. Dapper's default buffering reads all
		// rows before the connection is disposed.
		return
			connection.Query<AddressElement>("""
			WITH RECURSIVE r AS(
			SELECT "Id", "ParentId", "ObjectId", "ObjectType"
			FROM public."Relations" dep
			WHERE "ObjectId" = :Id
			UNION ALL
			SELECT dep."Id", dep."ParentId", dep."ObjectId", dep."ObjectType"
			FROM public."Relations" dep
			JOIN r ON dep."ObjectId" = r."ParentId")
			SELECT r."ParentId", r."ObjectId",ap."PostIndex", 
			case when a."Name" IS NOT NULL THEN concat_ws(' ', at."ShortName", a."Name")
			 when ap."Name" IS NOT NULL THEN concat_ws(' ',ht."ShortName" ,ap."Name") 
			END as Name,
			case when a."Name" IS NOT NULL THEN a."Level" 
			 when ap."Name" IS NOT NULL THEN 100
			END as Level
			 
			FROM r 
			LEFT JOIN public."Address"  a ON a."ObjectId" = r."ObjectId" 
			LEFT JOIN public."AddressTypes" at ON at."Id" = a."TypeId"
			LEFT JOIN public."Houses" ap ON ap."ObjectId" = r."ObjectId" 
			LEFT JOIN public."HouseTypes" ht ON ht."Id" = ap."TypeId"
			""", new { Id = id });
	}

	public IEnumerable<AddressElement> Search(
		List<string> search,
		List<long> parentIds,
		AddressObjType type)
	{
		// The join with Relations returns one row per parent link, so an element with two parents
		// comes back twice, each with its own ParentId.
		var sql = type switch
		{
			AddressObjType.Address =>
				"""
				SELECT a."ObjectId", a."ObjectGuid", concat_ws(' ',at."ShortName", a."Name") as Name 
				,a."TypeId",a."Level",a."IsActual",a."IsActive",	r."ParentId"
				FROM public."Address" a 
				JOIN public."AddressTypes" at ON at."Id" = a."TypeId"
				JOIN public."Relations" r ON r."ObjectId" = a."ObjectId"
				""",
			AddressObjType.House =>
				"""
				SELECT a."ObjectId", a."ObjectGuid", concat_ws(' ',at."ShortName",a."Name") as Name,a."TypeId", a."PostIndex",a."IsActual",a."IsActive",
				r."ParentId" FROM public."Houses" a 
				JOIN public."HouseTypes" at ON at."Id" = a."TypeId"
				JOIN public."Relations" r ON r."ObjectId" = a."ObjectId"
				""",
			AddressObjType.Appartment =>
				"""
				SELECT a."ObjectId", a."ObjectGuid", concat_ws(' ',at."ShortName", a."Name") as Name,a."TypeId",a."Level",a."IsActual",a."IsActive",
				r."ParentId"
				FROM public."Apartments" a 
				JOIN public."ApartmentTypes" at ON at."Id" = a."TypeId"
				JOIN public."Relations" r ON r."ObjectId" = a."ObjectId"
				""",
			_ => throw new KeyNotFoundException(type.ToString())
		};

		// Only a non-empty parent list narrows the result; otherwise every element of the chosen
		// type is searched.
		if (parentIds.FastAny())
		{
			sql += """ WHERE r."ParentId" = ANY(:ParentIds)""";
		}

		// Search terms keep the elements whose own name holds any of them, case aside; with none,
		// no name filter is added.
		if (search.FastAny())
		{
			// The connector depends on whether the parent filter already opened the WHERE clause.
			// With parents [5] and the term "len", the tail reads WHERE r."ParentId" =
			// ANY(:ParentIds) AND a."Name" ILIKE ANY(:Search).
			sql += (parentIds.FastAny() ? " AND" : " WHERE") + """ a."Name" ILIKE ANY(:Search)""";
		}

		using var connection = GetConnection();

		// The lists are passed as arrays so that they bind as PostgreSQL arrays for ANY, and each
		// term is wrapped as %term% so that it matches anywhere in the name.
		return connection.Query<AddressElement>(sql, new { ParentIds = parentIds?.ToArray(), Search = search?.Select(x => "%" + x + "%").ToArray() });
	}
}
