namespace Storage.Server.Dal.Impl.Addresses
{
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using Dapper;
	using Storage.Server.Dal.Addresses.Entities;

	/// <summary>
	/// Address lists as table-valued parameters of the SQL Server table types [dbo].[RelationType],
	/// [dbo].[AddressElementType] and [dbo].[TypesType], with the columns the inserts read from @items.
	/// </summary>
	internal static class AddressTableTypes
	{
		/// <summary> Relations: ObjectId, ParentId, ObjectType </summary>
		public static SqlMapper.ICustomQueryParameter ToRelationType(this List<AddressRelation> elements)
		{
			return elements.Select(x => new
			{
				x.ObjectId,
				x.ParentId,
				ObjectType = (int)x.ObjectType
			}).ToDataTable().AsTableValuedParameter("[dbo].[RelationType]");
		}

		/// <summary> Address objects: ObjectId, ObjectGuid, Name, TypeId, Level, PostIndex, IsActual, IsActive </summary>
		public static SqlMapper.ICustomQueryParameter ToAddressElementType(this List<AddressElement> elements)
		{
			return elements.Select(x => new
			{
				x.ObjectId,
				ObjectGuid = x.ObjectGUID,
				x.Name,
				x.TypeId,
				x.Level,
				x.PostIndex,
				x.IsActual,
				x.IsActive
			}).ToDataTable().AsTableValuedParameter("[dbo].[AddressElementType]");
		}

		/// <summary> Address types: Id, Name, ShortName </summary>
		public static SqlMapper.ICustomQueryParameter ToTypesType(this List<AddressType> elements)
		{
			return elements.Select(x => new
			{
				x.Id,
				x.Name,
				x.ShortName
			}).ToDataTable().AsTableValuedParameter("[dbo].[TypesType]");
		}
	}
}
