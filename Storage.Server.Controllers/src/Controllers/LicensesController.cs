/*
 * Manages software licenses for the signed-in customer. It lists and filters stored licenses,
 * checks a key against a machine, validates and applies activation codes, and activates and
 * deactivates licenses. Code lookups, activation and deactivation are sent over HTTP, with a 2000
 * timeout, to a license portal whose base address is read once in the constructor. Portal answers
 * are parsed with Newtonsoft.Json, and license payloads arrive as Base64 JSON that is decoded into
 * LicenseInternalObject. GetLicenseDatas is the common source for listings: it loads the
 * customer's licenses and narrows them to the caller's own unless the caller is an admin. Activate
 * weighs the tenant quota and tariff together with the user's paid license code before it calls
 * the portal.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Licenses;
using Storage.Server.Services.Impl.Helpers.EVBERA.FederatedLogin.Helpers;
using Newtonsoft.Json;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments.Repositories;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class LicensesController : BaseController
    {
        private readonly ILicenseRepository _licenseRepository;
        private readonly ITenantQuotaRepository _tenantQuotaRepository;
        private readonly IPaymentTariffRepository _paymentTariffRepository;
        /// <summary>
        /// Base address of the license portal; every remote call appends its path to it.
        /// </summary>
        private readonly string _url;

        public LicensesController(ILicenseRepository licenseRepository, ITenantQuotaRepository tenantQuotaRepository, IPaymentTariffRepository paymentTariffRepository, IMessageSettingsService messageSettingsService)
        {
            _licenseRepository = licenseRepository;
            _tenantQuotaRepository = tenantQuotaRepository;
            _paymentTariffRepository = paymentTariffRepository;
            // Read from the message settings key, falling back to the built-in default address.
            _url = messageSettingsService.GetDefault("space.license.url", "https://lic.license-portal.example", null);
        }

        [HttpGet]
        public IActionResult Get(int offset = 0, int count = 20, LicenseStatus? status = null, string query = null)
        {
            var currentUser = CurrentUser;
            // Filtering runs in memory on the full list, and the total is taken before paging. For
            // example, 45 matches with offset 40 and count 20 give 5 items and a count of 45.
            var allLicenses = GetLicenseDatas(currentUser);
            if (status != null)
            {
                allLicenses = allLicenses.Where(x => x.Status == status.Value).ToList();
            }
            if (!string.IsNullOrWhiteSpace(query))
            {
                allLicenses = allLicenses.Where(x => IsLike(query, x)).ToList();
            }

            var all = allLicenses.Count;
            var res = allLicenses.Skip(offset).Take(count);

            return Ok(new { items = res, count = all });
        }

        [HttpGet]
        [Route("Current")]
        public IActionResult Current()
        {
            var currentUser = CurrentUser;
            // For admins this narrows the list to the caller's own licenses; for non-admins
            // GetLicenseDatas has already done so.
            var all = GetLicenseDatas(currentUser).Where(x => x.OwnerId == currentUser.Id).ToList();
            return Ok(new { items = all, count = all.Count() });
        }

        [HttpGet]
        [Route("Codes")]
        public IActionResult GetCodes()
        {
            var currentUser = CurrentUser;
            var all = _licenseRepository.GetCodes(currentUser.Id);
            return Ok(new { items = all, count = all.Count() });
        }

        List<LicenseData> GetLicenseDatas(User currentUser)
        {
            var licenses = _licenseRepository.Get(currentUser.CustomerId);
            // Non-admins see only licenses they own within their customer; admins see every
            // license of the customer.
            if (!currentUser.IsAdmin())
            {
                licenses = licenses.Where(x => x.OwnerId == currentUser.Id).ToList();
            }
            return licenses;
        }

        [AllowAnonymous]
        [Route("Check")]
        [HttpGet]
        public IActionResult Get(string key, string machineId)
        {
            // Several licenses may share a key; the first one belonging to the caller's customer
            // is taken.
            var answer = _licenseRepository.Get(key).FirstOrDefault(x => x.CustomerId == CurrentUser.CustomerId);
            if (answer == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"License not found {key}; {machineId}");
            }
            // A key already bound to a different machine is rejected, not rebound.
            if (answer.MachineId != machineId)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"License with other machine Id already exists {key}; {machineId}");
            }
            // The license is reported active only if its status is Active and its decoded end date
            // is later than the current UTC time. An Active license past its end date therefore
            // returns isActive false.
            var decodeResp = JsonConvert.DeserializeObject<LicenseInternalObject>(answer.Data.FromBase64());

            return Ok(new { endDate = decodeResp.end_date, isActive = answer.Status == LicenseStatus.Active && decodeResp.end_date > DateTime.UtcNow });
        }

        [Route("ApplyCode")]
        [HttpGet]
        public IActionResult ApplyCode(string code)
        {
            // A code already stored locally gives Conflict before any remote call is made.
            var license = _licenseRepository.GetByCode(code);
            if (license != null)
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Code already activated {code}");
            }

            // The code's details are fetched before applying it. If the portal reports failure,
            // its answer is returned as-is with status 200, and nothing is saved.
            var licenseCode = CheckCodeLocal(code);
            string response = WebRequestHelper.PerformRequest($"{_url}/app/licenses/activationCode/apply", "application/json; charset=utf-8",
                "POST", JsonConvert.SerializeObject(new { originalCode = code }), null, 2000);
            var answer = JsonConvert.DeserializeObject<LicenseCodeApplyResponse>(response);
            if (!answer.Success)
            {
                return Ok(answer);
            }
            if (string.IsNullOrWhiteSpace(licenseCode.Code))
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Return empty code {code}; {response}");
            }
            var currentUser = CurrentUser;
            licenseCode.CustomerId = currentUser.CustomerId;
            licenseCode.OwnerId = currentUser.Id;
            // Zero available activations is stored as one, so a saved code always allows at least
            // one activation.
            if (licenseCode.AvailableActivations == 0)
            {
                licenseCode.AvailableActivations = 1;
            }
            _licenseRepository.Save(licenseCode);
            return Ok(licenseCode);
        }

        [AllowAnonymous]
        [Route("CheckCode")]
        [HttpGet]
        public IActionResult CheckCode(string code)
        {
            var licenseCode = CheckCodeLocal(code);
            return Ok(licenseCode);
        }

        private LicenseCode CheckCodeLocal(string code)
        {
            // A null code is sent as an empty string, and the code is escaped so it forms a single
            // path segment.
            string response1 = WebRequestHelper.PerformRequest($"{_url}/app/licenses/activationCode/{Uri.EscapeDataString(code ?? string.Empty)}", "application/json; charset=utf-8",
                "GET", null, null, 2000);
            var licenseCode = JsonConvert.DeserializeObject<LicenseCode>(response1);
            return licenseCode;
        }

        static bool IsLike(string query, LicenseData x)
        {
            // Case-insensitive substring search over eleven fields, with the query lowered once
            // and each field lowered per comparison; for example "WIN" matches an OperatingSystem
            // of "Windows 10".
            var ilike = query.ToLowerInvariant();
            return CompareString(x.Data, ilike) || CompareString(x.ProductType, ilike)
                || CompareString(x.ProductVersion, ilike) || CompareString(x.FileName, ilike) || CompareString(x.MachineHostname, ilike)
                || CompareString(x.GroupId, ilike) || CompareString(x.OperatingSystem, ilike) || CompareString(x.InstallationGuid, ilike)
                || CompareString(x.MachineIp, ilike) || CompareString(x.SubscriptionId, ilike) || CompareString(x.MachineId, ilike);
        }

        static bool CompareString(string x, string ilike)
        {
            // Null fields never match, so they do not cause an exception.
            if (x == null)
            {
                return false;
            }
            return x.ToLowerInvariant().Contains(ilike);
        }

        [Route("Deactivate")]
        [HttpPut]
        public IActionResult Deactivate(long id)
        {
            var currentUser = CurrentUser;
            // Only admins pass, and the license is looked up within the caller's customer, so an
            // id from another customer gives NotFound.
            CheckIsAdmin(currentUser);
            var licenses = _licenseRepository.Get(currentUser.CustomerId);
            var license = licenses.FirstOrDefault(x => x.Id == id);
            if (license == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"license not found {id}");
            }
            // The status is set in memory, the portal is told by file name with ".lic" removed (so
            // "abc.lic" becomes "abc"), and then the status is stored. The response is the
            // customer's whole list, including the updated entry.
            license.Status = LicenseStatus.Disable;
            WebRequestHelper.PerformRequest($"{_url}/app/licenses/disable", "application/json; charset=utf-8",
               "POST", JsonConvert.SerializeObject(new { licenseFile = license.FileName.Replace(".lic", "") }), null, 2000);
            _licenseRepository.UpdateStatus(license);
            return Ok(licenses);
        }

        [HttpPost]
        [Route("Activate")]
        public IActionResult Activate([FromBody] LicenseActivateRequest request)
        {
            var currentUser = CurrentUser;
            request.groupId = request.groupId ?? string.Empty;
            var tenantQuota = _tenantQuotaRepository.GetByTenantId(currentUser.CustomerId);
            var tariff = _paymentTariffRepository.GetById(tenantQuota.TariffId);
            var paidLicense = _licenseRepository.GetByUserId(currentUser.Id, request.productType);
            // On a tariff of type None, activation is allowed only when the user holds a paid
            // license for this product type.
            if (tariff.Type == Contracts.Payments.Entities.PaymentTariffType.None && paidLicense == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 59003, $"Your tariff is not support this method TariffId:{tenantQuota.TariffId};TenantId:{tenantQuota.TenantId}");
            }

            var licenses = GetLicenseDatas(currentUser);
            var actived = licenses.Where(x => x.ProductType == request.productType && x.Status == LicenseStatus.Active).ToList();
            var checkCurrent = licenses.FirstOrDefault(x => x.MachineId == request.machineID);
            // Activation passes while this product's active count is below the tenant's
            // ActiveUsers. At or above that limit, it needs a paid license whose UsageCount is
            // below AvailableActivations. For example, with ActiveUsers 5, 5 active and a paid
            // license used 1 of 3 times, activation proceeds.
            if (actived.Count >= tenantQuota.ActiveUsers &&
                (paidLicense == null || paidLicense.UsageCount >= paidLicense.AvailableActivations))
            {
                throw new ApiException(ApiStatusCode.Conflict, 59001, $"To many license already  active:{actived.Count};Quantity:{tenantQuota.Quantity};,productType:{request.productType}");
            }
            string response = WebRequestHelper.PerformRequest($"{_url}/app/licenses/activate", "application/json; charset=utf-8",
                "POST", JsonConvert.SerializeObject(request), null, 2000);
            LicenseInternalObject licenseInternal = null;
            var activate = JsonConvert.DeserializeObject<LicenseActivateAnswer>(response);
            // When the portal returns no data, the fields taken from the decoded object fall back
            // to 0 or null.
            if (activate.data != null)
            {
                licenseInternal = JsonConvert.DeserializeObject<LicenseInternalObject>(activate.data.FromBase64());
            }
            // This is the same limit test as above. Reaching here with it true means the earlier
            // check passed through the paid license, so paidLicense is non-null and its code is
            // consumed.
            if (actived.Count >= tenantQuota.ActiveUsers)
            {
                _licenseRepository.Activate(paidLicense.Code);
            }

            var license = new LicenseData
            {
                CustomerId = currentUser.CustomerId,
                OwnerId = currentUser.Id,
                InstallationGuid = request.installationGuid,
                MachineHostname = request.machineHostname,
                MachineId = request.machineID,
                MachineIp = request.machineIP,
                OperatingSystem = request.operatingSystem,
                ProductType = request.productType,
                ProductVersion = request.productVersion,
                SubscriptionId = request.subscriptionId,
                Data = activate.data,
                FileName = activate.fileName,
                GroupId = request.groupId ?? string.Empty,
                Status = LicenseStatus.Active,
                Connections = licenseInternal?.connections ?? 0,
                EndDate = licenseInternal?.end_date,
                Key = licenseInternal?.key_guid,
                StartDate = licenseInternal?.start_date,
                Code = paidLicense?.Code
            };
            // An existing license for the same machine id lends its Id, so Save updates that
            // record instead of adding a new one.
            if (checkCurrent != null)
            {
                license.Id = checkCurrent.Id;
            }
            try
            {
                _licenseRepository.Save(license);
            }
            catch (Exception e)
            {
                // A violation of the unique index on product type and machine id becomes a
                // Conflict; any other error is rethrown unchanged.
                if (e.Message.Contains("IDX_Licenses-ProductType-MachineId"))
                {
                    throw new ApiException(ApiStatusCode.Conflict, "License already active for another user machineID:" + request.machineID + ",productType:" + request.productType, e);
                }
                throw;
            }


            return Ok(activate);
        }

        /// <summary>
        /// Used by Deactivate to limit it to admins; the check throws AccessDenied with the
        /// caller's id instead of returning a flag.
        /// </summary>
        private static void CheckIsAdmin(Contracts.Models.User currentUser)
        {
            if (!currentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.AccessDenied, $"Activate license can only admin {currentUser.Id}");
            }
        }
    }
}
