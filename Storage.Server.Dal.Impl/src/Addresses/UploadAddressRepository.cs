/*
 * Bulk-loads address reference data into SQL Server. Object lists go through InsertAddress, type
 * lists through InsertTypes, and relations through AddRelations, and each passes the whole list as
 * one table-valued parameter built by an extension method. Each insert skips rows whose key is
 * already in the target table, so repeating a load adds only new keys. The public Add methods
 * differ only in the target table and in which optional columns (TypeId, Level, PostIndex) the
 * generated INSERT lists. IsExists reports whether the Address table holds any row.
 */
namespace Storage.Server.Dal.Impl.Addresses
{
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using Dapper;
	using Storage.Server.Dal.Addresses;
	using Storage.Server.Dal.Addresses.Entities;
	using System;

	public sealed class UploadAddressRepository : RepositoryBase, IUploadAddressRepository
	{
		/// <summary>Конструктор </summary>
		public UploadAddressRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary> Добавить все данные об адресах​</summary>
		public void AddAddresses(List<AddressElement> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			// Address rows carry TypeId and Level; Houses carry TypeId and PostIndex; Apartments
			// carry only TypeId; Rooms, Steads and Carplaces carry none of the optional columns.
			InsertAddress(elements, "[dbo].[Address]", true, true, false);
		}
		/// <summary> Добавить все Типы адресов​</summary>
		public void AddAddrTypes(List<AddressType> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertTypes(elements, "[dbo].[AddressTypes]");
		}

		/// <summary> Добавить все данные об квартирах​</summary>
		public void AddApartments(List<AddressElement> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertAddress(elements, "[dbo].[Apartments]", false, true, false);
		}

		/// <summary> Добавить все Типы квартир​</summary>
		public void AddApartmentTypes(List<AddressType> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertTypes(elements, "[dbo].[ApartmentTypes]");
		}

		/// <summary> Добавить все данные об домах​</summary>
		public void AddHouses(List<AddressElement> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertAddress(elements, "[dbo].[Houses]", false, true, true);
		}

		/// <summary> Добавить все Типы домов​</summary>
		public void AddHouseTypes(List<AddressType> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertTypes(elements, "[dbo].[HouseTypes]");
		}

		/// <summary> Добавить все Типы помещений​</summary>
		public void AddRoomTypes(List<AddressType> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertTypes(elements, "[dbo].[RoomTypes]");
		}
		/// <summary> Добавить все данные об помещениях​</summary>
		public void AddRooms(List<AddressElement> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertAddress(elements, "[dbo].[Rooms]", false, false, false);
		}

		/// <summary> Добавить все данные об участках​</summary>
		public void AddSteads(List<AddressElement> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertAddress(elements, "[dbo].[Steads]", false, false, false);
		}

		/// <summary> Добавить все данные о парковочных местах​</summary>
		public void AddCarPlaceses(List<AddressElement> elements)
		{
			ArgumentNullException.ThrowIfNull(elements);
			InsertAddress(elements, "[dbo].[Carplaces]", false, false, false);
		}


		/// <summary> Добавить все связи​</summary>
		public void AddRelations(List<AddressRelation> elements)
		{
			using IDbConnection cnn = GetConnection();
			// A relation is skipped only when the same ObjectId and ParentId pair is already
			// stored, so an object can still gain a row for a different parent.
			const string whereDefQuery = """
									INSERT INTO [dbo].[Relations](ObjectId,ParentId,ObjectType)
												SELECT i.ObjectId, i.ParentId, i.[ObjectType]
												FROM @items i
												WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[Relations] r WHERE r.ParentId = i.ParentId AND r.ObjectId = i.ObjectId)
								""";
			// Query is used for a statement that returns no rows, and its result is discarded.
			cnn.Query(whereDefQuery, new
			{
				items = elements.ToRelationType()
			});
		}

		/// <summary>
		/// The three flags pick the optional columns; the table name goes straight into the SQL
		/// text.
		/// </summary>
		private void InsertAddress(List<AddressElement> elements, string table, bool hasLevel, bool hasType, bool hasPostIndex)
		{
			// This blanks ObjectGUID on the caller's own element objects, not on copies, before
			// they are converted, so stored rows take no GUID from the input.
			elements.ForEach(x =>
			{
				x.ObjectGUID = string.Empty;
			});
			using IDbConnection cnn = GetConnection();
			// The column list and the SELECT list are built from the same flags in the same order,
			// so they always line up; for example, hasType alone gives
			// ObjectId,ObjectGuid,Name,TypeId,IsActual,IsActive. Duplicates are checked by
			// ObjectId only.
			var whereDefQuery = $"""
									INSERT INTO {table}(ObjectId,ObjectGuid,Name,{(hasType ? "TypeId," : string.Empty)}{(hasLevel ? "Level," : string.Empty)}{(hasPostIndex ? "PostIndex, " : string.Empty)}IsActual,IsActive)
												SELECT ObjectId,ObjectGuid,Name,{(hasType ? "TypeId," : string.Empty)}{(hasLevel ? "Level," : string.Empty)}{(hasPostIndex ? "PostIndex, " : string.Empty)}IsActual,IsActive FROM @items i
												WHERE NOT EXISTS( SELECT TOP 1 1 FROM {table} a with(nolock) WHERE a.ObjectId = i.ObjectId)
								""";
			cnn.Query(whereDefQuery, new
			{
				items = elements.ToAddressElementType()
			});
		}

		private void InsertTypes(List<AddressType> elements, string table)
		{
			using IDbConnection cnn = GetConnection();
			// Type rows are deduplicated on Id alone, so a stored type keeps its old Name and
			// ShortName even if the incoming row differs.
			var whereDefQuery = $"""
									INSERT INTO {table}(Id, Name, ShortName)
												SELECT Id, Name, ShortName FROM @items i
												WHERE NOT EXISTS( SELECT TOP 1 1 FROM {table} a with(nolock) WHERE a.Id = i.Id)
								""";
			cnn.Query(whereDefQuery, new
			{
				items = elements.ToTypesType()
			});
		}
		public bool IsExists()
		{
			// TOP(1) stops the scan at the first row, and Any is true when that row exists.
			const string whereDefQuery = "SELECT TOP(1) Id FROM [dbo].[Address] with(nolock)";
			using IDbConnection cnn = GetConnection();
			return cnn.Query<long>(whereDefQuery).Any();
		}
	}
}
