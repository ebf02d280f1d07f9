using System;
using FileStorage.Core.Helpers;

namespace Storage.Server.Services.Impl;

/// <summary>
/// Gives a per-host key derived only from the machine name.
/// </summary>
public sealed class MachineKeyService : IMachineKeyService
{
	/// <summary>
	/// Initializes a new instance of the <see cref="MachineKeyService"/> class.
	/// </summary>
	public MachineKeyService()
	{
		// The key is computed once per instance. The same host name always yields the same SHA-1
		// text, so renaming the host changes the key.
		_machineKey = StringHelper.GetSha1Hash(Environment.MachineName);
	}

	/// <summary>
	/// Получить ключ машины на которой запущена служба
	/// </summary>
	public string GetMachineKey()
	{
		return _machineKey;
	}

	private readonly string _machineKey;
}
