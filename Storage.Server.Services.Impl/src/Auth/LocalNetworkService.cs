/*
 * Tells whether a client address lies in one of a customer's configured local networks. Only the
 * first comma-separated address is used, and IPv4-mapped IPv6 is reduced to IPv4 before it is
 * matched against each entry as a range or single address.
 */
using System.Net;
using Storage.Server.Common.Utilities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Settings;

namespace Storage.Server.Services.Impl.Auth
{
	public sealed class LocalNetworkService : ILocalNetworkService
	{
		private readonly ICustomerSettingsService _customerSettingsService;

		public LocalNetworkService(ICustomerSettingsService customerSettingsService)
		{
			_customerSettingsService = customerSettingsService;
		}

		public bool IsLocalNetwork(int customerId, string ip)
		{
			var clientIp = ip?.Split(',')[0].Trim();
			IPAddress ipAddress;
			if (string.IsNullOrEmpty(clientIp) || !IPAddress.TryParse(clientIp, out ipAddress)) return false;

			if (ipAddress.IsIPv4MappedToIPv6) ipAddress = ipAddress.MapToIPv4();

			// Settings are read through the service on every call, with no local cache.
			var customerSettings = _customerSettingsService.Get(customerId);
			var networks = customerSettings?.LocalNetworks;
			if (networks == null ||
				networks.Count == 0 ||
				!customerSettings.IsLocalNetworksEnabled())
			{
				return false;
			}

			foreach (var address in networks.Values)
			{
				if (string.IsNullOrWhiteSpace(address)) continue;

				IpRange network;
				if (IpRange.TryParse(address, out network) && network.InRange(ipAddress)) return true;

				IPAddress ipA;
				if (IPAddress.TryParse(address, out ipA) && ipA.Equals(ipAddress)) return true;
			}

			return false;
		}
	}
}
