/*
 * Loads address reference data into PostgreSQL one row per statement and skips rows whose key
 * already exists, so a repeated load adds only the missing rows. Each public Add method rejects a
 * null list and hands its table name to InsertAddress or InsertTypes, where boolean flags choose
 * the optional columns that table has. Elements are deduplicated by ObjectId, types by Id and
 * relations by their ParentId and ObjectId pair. IsExists reports whether the Address table holds
 * any row.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Addresses;
using Storage.Server.Dal.Addresses.Entities;

namespace Storage.Dal.Postgre.Impl.Addresses;

public sealed class UploadAddressRepository
	: RepositoryBase,
	IUploadAddressRepository
{
	public UploadAddressRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

	public void AddAddresses(List<AddressElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		// The flags are hasLevel, hasType and hasPostIndex, so addresses carry TypeId and Level
		// but no PostIndex.
		InsertAddress(elements, @"public.""Address""", true, true, false);
	}

	public void AddAddrTypes(List<AddressType> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		InsertTypes(elements, @"public.""AddressTypes""");
	}

	public void AddApartments(List<AddressElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		InsertAddress(elements, @"public.""Apartments""", false, true, false);
	}

	public void AddHouses(List<AddressElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		// Houses carry TypeId and PostIndex but no Level.
		InsertAddress(elements, @"public.""Houses""", false, true, true);
	}

	public void AddHouseTypes(List<AddressType> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		InsertTypes(elements, @"public.""HouseTypes""");
	}

	public void AddRooms(List<AddressElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		// Rooms, steads and car places store only the base columns.
		InsertAddress(elements, @"public.""Rooms""", false, false, false);
	}

	public void AddSteads(List<AddressElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		InsertAddress(elements, @"public.""Steads""", false, false, false);
	}

	public void AddCarPlaceses(List<AddressElement> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));
		InsertAddress(elements, @"public.""Carplaces""", false, false, false);
	}

	public void AddRelations(List<AddressRelation> elements)
	{
		ArgumentNullException.ThrowIfNull(elements, nameof(elements));

		using var connection = GetConnection();

		foreach (var element in elements)
		{
			// A relation is skipped only when the same ParentId and ObjectId pair already exists,
			// so one object can gain several parents. ObjectType is sent as its integer value.
			var sql = """
			INSERT INTO public."Relations"("ObjectId","ParentId","ObjectType") 
			SELECT :ObjectId, :ParentId, :ObjectType 
			WHERE NOT EXISTS(SELECT "Id" FROM public."Relations" r WHERE r."ParentId" = :ParentId AND r."ObjectId" = :ObjectId)
			""";
			connection.Execute(sql, new
			{
				ObjectId = element.ObjectId,
				ParentId = element.ParentId,
				ObjectType = (int)element.ObjectType
			});
		}

	}
	private void InsertAddress(
		List<AddressElement> elements,
		string table,
		bool hasLevel,
		bool hasType,
		bool hasPostIndex)
	{
		// Overwrites ObjectGUID on the caller's own elements before any insert, so every stored
		// row gets the same empty string, whatever the source held.
		elements.ForEach(x => { x.ObjectGUID = string.Empty; });
		using var connection = GetConnection();
		// Optional columns are added in the order TypeId, Level, PostIndex in both the column list
		// and the SELECT list, and the two lists must stay aligned. For houses the columns become
		// ObjectId, ObjectGuid, Name, TypeId, PostIndex, IsActual, IsActive. The element itself
		// supplies the parameters, so its property names must match the placeholders.
		var sql = $"""
		INSERT INTO {table}("ObjectId","ObjectGuid","Name",{(hasType ? "\"TypeId\"," : string.Empty)}{(hasLevel ? "\"Level\"," : string.Empty)}{(hasPostIndex ? "\"PostIndex\", " : string.Empty)}"IsActual","IsActive") 
		SELECT :ObjectId,:ObjectGuid,:Name,{(hasType ? ":TypeId," : string.Empty)}{(hasLevel ? ":Level," : string.Empty)}{(hasPostIndex ? ":PostIndex, " : string.Empty)}:IsActual,:IsActive 
		WHERE NOT EXISTS( SELECT "Id" FROM {table} a WHERE a."ObjectId" = :ObjectId)
		""";
		foreach ( var element in elements)
		{
			connection.Execute(sql, element);
		}
	}

	private void InsertTypes(
	List<AddressType> elements,
	string table)
	{
		using var connection = GetConnection();
		// A type is skipped when its Id already exists, so a reload keeps the stored Name and
		// ShortName.
		var sql = @$"INSERT INTO {table}(""Id"", ""Name"", ""ShortName"") SELECT :Id, :Name, :ShortName WHERE NOT EXISTS( SELECT ""Id"" FROM {table} a  WHERE a.""Id"" = :Id)";
		foreach (var element in elements)
		{
			connection.Execute(sql, element);
		}
	}

	public bool IsExists()
	{
		using var connection = GetConnection();
		// Returns true when Address holds at least one row; the other tables are not checked.
		return connection.Query<long>("""SELECT "Id" FROM public."Address" LIMIT 1""").Any();
	}

}
