/*
 * Decides whether a user may act from a given client IP address. CheckIp reloads the user by id
 * from a user cache or the repository and fetches the customer's settings through a cache that is
 * filled on a miss. It then picks the admin or the user allow-list by the user's role and matches
 * the address against each entry, first as a range and then as a single address.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Utilities;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Auth
{
	public class IpFilterService : IIpFilterService
	{
		private readonly ICustomerSettingsService _customerSettingsService;
		private readonly IAdminService _adminService;
		private readonly ICache<string, CustomerSettingDataModel> _cache;
		private readonly ILogger _logger;
		private readonly ICache<long, Contracts.Models.User> _cacheUser;
		private readonly Cache<string, Contracts.Models.User> _cacheIp;
		private readonly IUserRepository _userRepository;

		public IpFilterService(ICustomerSettingsService customerSettingsService, ILoggerFactory loggerFactory, IAdminService adminService, ICache<string, CustomerSettingDataModel> cache, ICache<long, Contracts.Models.User> cacheUser, IUserRepository userRepository)
		{
			_customerSettingsService = customerSettingsService;
			_adminService = adminService;
			_logger = loggerFactory.CreateLogger<IpFilterService>();
			_cache = cache;
			_cacheUser = cacheUser;
			_cacheIp = new Cache<Contracts.Models.User>(360);
			_userRepository = userRepository;
		}

		public bool CheckIp(Contracts.Models.User user, string ip)
		{
			// With no user there is nothing to filter, so the request is allowed.
			if (user == null) return true;

			var userId = user.Id;
			// The passed object only supplies the id; the copy from the cache or repository
			// supplies CustomerId.
			user = _cacheUser[userId];
			if (user == null)
				user = _userRepository.Get(userId);

			// An entry for this exact ip string in _cacheIp allows the call before the user or any
			// settings are checked.
			if (_cacheIp[ip] != null) return true;

			if (user == null) return false;

			var customerId = user.CustomerId;
			// Invariant culture keeps the cache key the same under any thread culture, e.g.
			// customer 42 becomes "42".
			var customerKey = customerId.ToString(CultureInfo.InvariantCulture);
			var customerSettings = _cache[customerKey];
			if (customerSettings == null)
			{
				customerSettings = _customerSettingsService.Get(customerId);
				_cache.SetValue(customerKey, customerSettings);
			}

			var userSettings = customerSettings.UserIp;
			var adminSettings = customerSettings.AdminIp;
			// This shortcut applies only when both sections are present and explicitly disabled; a
			// missing section leaves the decision to the role branch below.
			if (adminSettings?.Enabled == false && userSettings?.Enabled == false) return true;

			if (string.IsNullOrEmpty(ip)) return false;

			var ipAddress = Parse(ip);
			// An unparseable address is denied; Parse logs it.
			if (ipAddress == null) return false;

			if (_adminService.IsAdmin(user, customerId))
			{
				// A missing or disabled admin section allows any address, even when the user
				// section is enabled.
				if (adminSettings?.Enabled != true) return true;

				// Blank entries are skipped, and Contains(true) stops at the first match, so an
				// empty or unmatched list denies.
				var addresses = adminSettings.IpAddresses ?? new List<string>(0);
				return addresses
					.Where(x => !string.IsNullOrWhiteSpace(x))
					.Select(x =>
						{
							IpRange network;
							if (IpRange.TryParse(x, out network) && network.InRange(ipAddress)) return true;

							IPAddress ipA;
							if (IPAddress.TryParse(x, out ipA) && ipA.Equals(ipAddress)) return true;
							return false;
						})
					.Contains(true);
			}
			else
			{
				// Non-admins follow the same rule, driven only by the user section.
				if (userSettings?.Enabled != true) return true;

				var addresses = userSettings.IpAddresses ?? new List<string>(0);
				return addresses
					.Where(x => !string.IsNullOrWhiteSpace(x))
					.Select(x =>
						{
							IpRange network;
							if (IpRange.TryParse(x, out network) && network.InRange(ipAddress)) return true;

							IPAddress ipA;
							if (IPAddress.TryParse(x, out ipA) && ipA.Equals(ipAddress)) return true;
							return false;
						})
					.Contains(true);
			}
		}

		private IPAddress Parse(string ip)
		{
			if (string.IsNullOrEmpty(ip)) return null;

			try
			{
				// The catch turns any parse exception into a logged warning and a null result.
				return IPAddress.Parse(ip);
			}
			catch
			{
				_logger.LogWarning("Can't parse ip: {Ip}", ip);
			}

			return null;
		}
	}
}
