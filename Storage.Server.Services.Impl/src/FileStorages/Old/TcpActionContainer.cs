/*
 * Holds a TCP folder storage service with a busy flag, a call counter and a UTC last-use time that
 * is refreshed on construction and on each IsBusy assignment.
 */
using FileStorage.Contracts.Rest.Impl;

namespace Storage.Server.Services.Impl.FileStorages.Old;

internal sealed class TcpActionContainer
{
	public bool _isBusy;
	public long CallCount;
	public DateTime LastUse;
	public ITcpFolderStorageService Service;

	internal TcpActionContainer(ITcpFolderStorageService service)
	{
		LastUse = DateTime.UtcNow;
		Service = service;
	}

	public bool IsBusy
	{
		get => _isBusy;
		set
		{
			_isBusy = value;
			LastUse = DateTime.UtcNow;
		}
	}
}
