namespace Storage.Server.Dal.Impl.Addresses
{
	using Storage.Server.Dal.Addresses.Entities;

	public sealed partial class AddressRepository
	{
		/// <summary> Получить информацию об адресе по Id (как <see cref="Get"/>) </summary>
		public AddressElement GetById(long id, AddressObjType type)
		{
			return Get(id, type);
		}
	}
}
