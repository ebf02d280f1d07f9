/*
 * Reads address objects from SQL Server through Dapper and maps each row onto AddressElement. Get
 * and Search use AddressObjType to pick one of three object tables, each joined to its type table,
 * and only then append their filters, so the switch must run before any WHERE text is added.
 * GetUpTree climbs the Relations table from one object with a recursive CTE and names each
 * ancestor from either the Address or the Houses table. Each method opens its own connection from
 * the base class and disposes it before returning.
 */
namespace Storage.Server.Dal.Impl.Addresses
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using Dapper;
	using Storage.Server.Contracts.Helpers;
	using Storage.Server.Dal.Addresses;
	using Storage.Server.Dal.Addresses.Entities;

	/// <summary> Репозиторий адресов </summary>
	public sealed partial class AddressRepository : RepositoryBase, IAddressRepository
	{
		/// <summary>Конструктор </summary>
		public AddressRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary> Получить информация об адресе </summary>
		/// <param name="id">Id адреса</param>
		public AddressElement Get(long id, AddressObjType type)
		{
			string whereDefQuery = string.Empty;

			// Any AddressObjType value other than the three handled cases throws a plain Exception
			// before a connection is opened.
			switch (type)
			{
				case AddressObjType.Address:
					whereDefQuery = $"""
									SELECT a.ObjectId, a.ObjectGuid, a.Name + at.ShortName as Name,a.TypeId,a.Level,a.IsActual,a.IsActive 
												FROM [dbo].[Address] a
												JOIN [dbo].[AddressTypes] at ON at.Id = a.TypeId
								""";
					break;
				// House rows select PostIndex in place of Level, so for houses Level is left unset
				// on the mapped element.
				case AddressObjType.House:
					whereDefQuery = $"""
									SELECT a.ObjectId, a.ObjectGuid, a.Name + at.ShortName as Name,a.TypeId, a.PostIndex,a.IsActual,a.IsActive 
												FROM [dbo].[Houses] a
												JOIN [dbo].[HouseTypes] at ON at.Id = a.TypeId
								""";
					break;
				case AddressObjType.Appartment:
					whereDefQuery = $"""
									SELECT a.ObjectId, a.ObjectGuid, a.Name + at.ShortName as Name,a.TypeId,a.Level,a.IsActual,a.IsActive 
												FROM [dbo].[Apartments] a
												JOIN [dbo].[ApartmentTypes] at ON at.Id = a.TypeId
								""";
					break;
				default:
					throw new Exception();
			}

			// The filter is appended after the switch so all three SELECTs share it; id binds as
			// the Dapper parameter @id.
			whereDefQuery = whereDefQuery + " WHERE a.ObjectId = @id";
			using IDbConnection cnn = GetConnection();
			// FirstOrDefault gives null when no row has that ObjectId, and the first row when
			// several match.
			return cnn.Query<AddressElement>(whereDefQuery, new
			{
				id
			}).FirstOrDefault();
		}

		/// <summary> Получить информация об адресе среди элементов рекурсивного дерева запроса родительских объектов</summary>
		/// <param name="id">Id адреса</param>
		public IEnumerable<AddressElement> GetUpTree(long id)
		{
			// The anchor takes the Relations rows whose ObjectId is id, and each recursive step
			// adds rows whose ObjectId equals a found ParentId, until no parent matches. For
			// example, house 30 under street 20 under city 10 yields rows for 30, 20 and 10. Name
			// and Level come from Address when it holds the object and otherwise from Houses,
			// where Level is fixed at 100; objects found in neither table get a null Name and
			// Level.
			var whereDefQuery = $"""
										WITH RecursiveQuery (Id, ParentId, ObjectId, ObjectType)
												AS
												(
												 SELECT Id, ParentId, ObjectId, ObjectType
												 FROM [dbo].[Relations] dep
												 WHERE ObjectId = @id
												 UNION ALL
												 SELECT dep.Id, dep.ParentId, dep.ObjectId, dep.ObjectType
												 FROM [dbo].[Relations] dep
												 JOIN RecursiveQuery rec ON dep.ObjectId = rec.ParentID
												)
												SELECT 
												q.ParentId,
												q.ObjectId,
												case when a.Name IS NOT NULL THEN at.ShortName + ' ' + a.Name
													when ap.Name IS NOT NULL THEN ht.ShortName + ' ' + ap.Name END as Name,
												case when a.Name IS NOT NULL THEN a.Level
													when ap.Name IS NOT NULL THEN 100 END as Level,
												ap.PostIndex
												FROM RecursiveQuery q
												LEFT JOIN [dbo].[Address]  a ON a.ObjectId = q.ObjectId
												LEFT JOIN [dbo].[AddressTypes] at ON at.Id = a.TypeId
												LEFT JOIN [dbo].[Houses] ap ON ap.ObjectId = q.ObjectId
												LEFT JOIN [dbo].[HouseTypes] ht ON ht.Id = ap.TypeId
								""";
			using IDbConnection cnn = GetConnection();
			// ToList reads every row before the connection is disposed at the end of the method.
			return cnn.Query<AddressElement>(whereDefQuery, new
			{
				id
			}).ToList();
		}

		/// <summary> Поиск адреса </summary>
		public IEnumerable<AddressElement> Search(List<string> search, List<long> parentIds, AddressObjType type)
		{
			var objQuery = string.Empty;

			switch (type)
			{
				case AddressObjType.Address:
					objQuery = $"""
									SELECT a.ObjectId, a.ObjectGuid, (at.ShortName + ' ' + a.Name) as Name ,a.TypeId,a.Level,a.IsActual,a.IsActive, r.ParentId
												FROM [dbo].[Address] a
												JOIN [dbo].[AddressTypes] at ON at.Id = a.TypeId
												JOIN [dbo].[Relations] r ON r.ObjectId = a.ObjectId
								""";
					break;
				case AddressObjType.House:
					objQuery = $"""
									SELECT a.ObjectId, a.ObjectGuid, (at.ShortName + ' ' + a.Name) as Name,a.TypeId, a.PostIndex,a.IsActual,a.IsActive, r.ParentId
												FROM [dbo].[Houses] a
												JOIN [dbo].[HouseTypes] at ON at.Id = a.TypeId
												JOIN [dbo].[Relations] r ON r.ObjectId = a.ObjectId
								""";
					break;
				case AddressObjType.Appartment:
					objQuery = $"""
									SELECT a.ObjectId, a.ObjectGuid, (at.ShortName + ' ' + a.Name) as Name,a.TypeId,a.Level,a.IsActual,a.IsActive, r.ParentId
												FROM [dbo].[Apartments] a
												JOIN [dbo].[ApartmentTypes] at ON at.Id = a.TypeId
												JOIN [dbo].[Relations] r ON r.ObjectId = a.ObjectId
								""";
					break;
				default:
					throw new Exception();
			}
			// With parent ids, only objects related to one of those parents are kept; the list is
			// written into the SQL by joining the longs, so [5, 7] gives IN(5,7).
			if (parentIds.FastAny())
			{
				objQuery += $" WHERE r.ParentId IN({string.Join(",", parentIds)})";
			}
			// Search terms keep the objects whose own name holds any of them; with none, no name
			// filter is added. The terms go in as one JSON parameter.
			if (search.FastAny())
			{
				// The connector depends on whether the parent filter has already opened the WHERE
				// clause; each term matches as a substring, so "ab" matches any name containing
				// ab.
				objQuery += (parentIds.FastAny() ? " AND" : " WHERE") + " EXISTS (SELECT 1 FROM OPENJSON(@search) s WHERE a.Name LIKE '%' + s.[value] + '%')";
			}
			using IDbConnection cnn = GetConnection();

			// The join on Relations returns an object once for each of its parent rows. The term
			// list is serialized to a JSON array such as ["a","b"], which OPENJSON reads back as
			// rows.
			return cnn.Query<AddressElement>(objQuery, new { search = System.Text.Json.JsonSerializer.Serialize(search) }).ToList();
		}
	}
}
