/*
 * Handles tariff payments for tenants. CalcPayment prices a requested tariff and credits the
 * unused part of the tenant's current paid quota. The CreatePayment overloads validate the
 * request, then either publish a cashless request on the bus or save the order and send it through
 * the payment proxy. Process applies a paid order: it creates or updates the tenant's quota, saves
 * a tariff history row and publishes a licence notification email message. The lookups by id,
 * external id or order id return the stored order after publishing a refresh message for it.
 */
using System.Data;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Payments.Messages;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TenantQuotaState = Storage.Server.Contracts.Payments.Repositories.TenantQuotaState;

namespace Payments.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

public sealed partial class PaymentService : IPaymentService
{
    private readonly IPaymentServiceProxy _paymentProxy;
    private readonly ITenantRepository _tenantRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IUserRepository _userRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly ILogger _logger;
    private readonly IPaymentTariffRepository _paymentTariffRepository;
    private readonly ITenantQuotaRepository _tenantQuotaRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IPaymentOrderRepository _paymentOrderRepository;

    public PaymentService(IPaymentServiceProxy paymentProxy, ITenantRepository tenantRepository, IMessageSettingsService messageSettingsService, IUserRepository userRepository, ILoggerFactory logger, ICustomerRepository customerRepository, IPaymentTariffRepository paymentTariffRepository, ITenantQuotaRepository tenantQuotaRepository, ISingleRmqBus singleRmqBus, IPaymentOrderRepository paymentOrderRepository)
    {
        _paymentProxy = paymentProxy;
        _tenantRepository = tenantRepository;
        _messageSettingsService = messageSettingsService;
        _userRepository = userRepository;
        _customerRepository = customerRepository;
        _logger = logger.CreateLogger<PaymentService>();
        _paymentTariffRepository = paymentTariffRepository;
        _tenantQuotaRepository = tenantQuotaRepository;
        _singleRmqBus = singleRmqBus;
        _paymentOrderRepository = paymentOrderRepository;
    }

    /// <summary>
    /// Compared against each quota's TariffId in CalcPayment; quotas on these tariff ids are never
    /// taken as the current paid tariff.
    /// </summary>
    private int[] _excludeTenants = { -11, -10, -9, -8, -7, -6, -5, -4, -3, -2, -1 };

    public void Process(PaymentOrder paymentOrder)
    {
        ArgumentNullException.ThrowIfNull(paymentOrder);

        // As CalcPayment fills the order, Type holds the tariff id and UserId holds the tenant id.
        var typeTariff = paymentOrder.Type;
        var tenantId = paymentOrder.UserId;

        var newTariff = _paymentTariffRepository.GetById(typeTariff);


        _logger.LogInformation("Cloud Generate license fo userId {TenantId}; {TariffPeriodType};", tenantId, newTariff.PeriodType);
        _logger.LogInformation("Request for userId {TenantId}; {TariffPeriodType}; Json:{PaymentOrderJson}", tenantId, newTariff.PeriodType, paymentOrder.Json);


        // Pricing is recalculated from the request stored in the order's Json, so the quota
        // reflects the data present at processing time. A Json that deserializes to null ends
        // processing with only a warning.
        var request = JsonConvert.DeserializeObject<PaymentRequest>(paymentOrder.Json);
        if (request == null)
        {
            _logger.LogWarning("request is null or empty:{PaymentOrderId}", paymentOrder.Id);
            return;
        }

        // Zero means no owner user is recorded for the tenant. The fallback takes the lowest-id
        // user of that customer; if there is none, tenant stays 0.
        var tenant = _tenantRepository.GetByTenantId(tenantId);
        if (tenant == 0)
        {
            _logger.LogWarning($"For Customer does not set ownerID {tenantId}");
            var users = _userRepository.GetUsersByCustomers(new List<int> { tenantId });
            var orderbyUser = users.OrderBy(x => x.Id).FirstOrDefault();
            if (orderbyUser != null)
            {
                tenant = orderbyUser.Id;
            }
        }

        var adminUserInTenant = _userRepository.Get(tenant);
        var createOn = DateTime.UtcNow;
        var tenantCustomer = _customerRepository.GetById(adminUserInTenant.CustomerId);
        // CalcPayment also rewrites request.Quantity and request.DiskSpaceGb, and the quota fields
        // below read those values.
        var calcPayment = CalcPayment(request);

        //Новая дата окончаия лицензии
        var endDate = newTariff.GetEndDate();
        _logger.LogInformation(
            "payment calc Id:{PaymentId};AdditionalDays:{PaymentAdditionalDays};endDate:{DateTime};Amount:{PaymentAmount};{PaymentRemaining};{PaymentDays};{PaymentDescription}",
            calcPayment.Id, calcPayment.AdditionalDays, endDate, calcPayment.Amount, calcPayment.Remaining, calcPayment.Days, calcPayment.Description);

        // Days credited from the current quota push the end date out, e.g. AdditionalDays 10 moves
        // it 10 days later; AddDays keeps any fractional part.
        if (calcPayment.AdditionalDays > 0)
        {
            endDate = endDate.AddDays(calcPayment.AdditionalDays);
        }

        var activationLicenseMessage = GetCloudLicenseMessage(adminUserInTenant);

        // CurrentTariff is the active paid quota that CalcPayment found. Null means the tenant
        // gets a new quota; otherwise the stored quota is updated.
        var tenantQuota = calcPayment.CurrentTariff;
        var totalDiskPrice = newTariff.CalcDiskPrice(request.DiskSpaceGb);

        TenantQuota newTenantQuota = null;
        if (tenantQuota == null)
        {
            // MaxTotalSize is in megabytes, so 10 GB becomes 10240; MaxFileSize is a fixed 100.
            newTenantQuota = new TenantQuota
            {
                TenantId = tenantId,
                TariffId = newTariff.Id,
                Stamp = endDate,

                Quantity = newTariff.Period,
                Comment = "Generated",
                CreateOn = createOn,
                Name = tenantCustomer.Alias,
                ActiveUsers = request.Quantity,
                MaxFileSize = 100,
                MaxTotalSize = request.DiskSpaceGb * 1024,
                Visible = TenantQuotaState.Visible,
                Price = (double)newTariff.Price,
                TotalPrice = totalDiskPrice
            };
        }
        else
        {
            tenantQuota.Stamp = endDate;
            // CreateOn is set one tariff length before the stamp, e.g. Days 30 gives a 30-day
            // span. CalcPayment later reads Stamp minus CreateOn as the period length when
            // crediting unused days.
            tenantQuota.CreateOn = endDate.AddDays(-calcPayment.Days);

            // The quota is reloaded by tenant id, and the reloaded copy is the one saved; a
            // missing row throws before anything is written.
            var tenantQuotaToUpdate = _tenantQuotaRepository.GetByTenantId(tenantQuota.TenantId);
            if (tenantQuotaToUpdate == null)
                throw new InvalidDataException($"Tariff quota not found tenant={tenantQuota.Id}");


            tenantQuotaToUpdate.Price = (double)newTariff.Price;
            tenantQuotaToUpdate.TariffId = newTariff.Id;
            tenantQuotaToUpdate.TotalPrice = totalDiskPrice;
            tenantQuotaToUpdate.MaxTotalSize = request.DiskSpaceGb * 1024;
            tenantQuotaToUpdate.ActiveUsers = request.Quantity;
            tenantQuotaToUpdate.Stamp = endDate;
            tenantQuotaToUpdate.CreateOn = endDate.AddDays(-calcPayment.Days);

            newTenantQuota = tenantQuotaToUpdate;
        }

        _logger.LogInformation(
            "Tariff changed Id:{Id};stamp:{DateTime};ActiveUsers:{TenantQuotaActiveUsers};Price:{TenantQuotaPrice};MaxTotalSize:{TenantQuotaMaxTotalSize};{TenantQuotaTenantId}",
            tenantQuota?.Id, tenantQuota?.Stamp,
            newTenantQuota.ActiveUsers, newTenantQuota.Price, newTenantQuota.MaxTotalSize,
            newTenantQuota.TenantId);

        // Quota, history and notification follow in this order, so the email message is published
        // only after both saves return without throwing.
        _tenantQuotaRepository.Save(newTenantQuota);
        _paymentTariffRepository.SaveHistory(new TariffHistory
        {
            Amount = calcPayment.Amount,
            StartDate = newTenantQuota.Stamp,
            FinishDate = newTenantQuota.Stamp,
            IsActive = TariffHistoryState.Active,
            TenantId = newTenantQuota.TenantId,
            TariffId = newTenantQuota.TariffId,
            QuotaId = newTenantQuota.TenantId
        });

        _singleRmqBus.Publish(activationLicenseMessage);
    }

    private SendEmailNotificationMessage GetCloudLicenseMessage(User user)
    {
        // Subject and HTML body come from message settings with fallbacks; an unset body falls
        // back to an empty template.
        var defaultActivationLicenseSubject = _messageSettingsService.GetDefault("Notification.Subject.ActivationLicense", "TORTELIO cloud License", null);
        var activationLicenseHtmlBody = _messageSettingsService.GetDefault("Notification.Html.ActivationLicense", "", null);

        // A missing customer throws before any message is built, which also stops Process before
        // it saves anything.
        var customerToSave = _customerRepository.GetById(user.CustomerId);
        if (customerToSave == null)
            throw new InvalidDataException($"Not found tenant {user.CustomerId}");

        // The {{logo}} placeholder is replaced with the configured site URL plus the logo path.
        activationLicenseHtmlBody = activationLicenseHtmlBody.Replace("{{logo}}", _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault) + "/source/shared/logo-r7space.png");
        return new SendEmailNotificationMessage()
        {
            Subject = defaultActivationLicenseSubject,
            HtmlBody = activationLicenseHtmlBody,
            ToEmail = user.Email,
            ToName = user.Contact.FirstName
        };
    }

    public PaymentOrder CalcPayment(PaymentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each call stamps a new idempotence code into the request, and this request is what gets
        // serialized into the order's Json.
        request.IdempontenceCode = Guid.NewGuid().ToString();
        var newTariff = _paymentTariffRepository.GetById(request.TariffId);
        if (newTariff == null)
        {
            throw new InvalidDataException($"Tariff not found {request.TariffId}; for tenant: {request.UserId}");
        }

        if (request.UserId == null)
        {
            throw new InvalidDataException("UserId can not be null");
        }

        var tenantId = request.UserId.Value;
        if (_tenantRepository.GetByTenantId(tenantId) == 0)
        {
            throw new InvalidDataException($"User not found {tenantId}; for tenant: {request.UserId}");
        }

        // A quantity of zero is treated as one unit, so the multiplications below never price zero
        // units.
        if (request.Quantity == 0)
        {
            request.Quantity = 1;
        }

        /*параметры для расчетов*/
        request.DiskSpaceGb = newTariff.DiskSpace / 1024;
        // E.g. 20 GB with Quantity 3 gives 60 GB.
        if (newTariff.Type == PaymentTariffType.Custom)
        {
            // клиент должен запрашивать за 1 штуку и мы умножаем на кол-во
            request.DiskSpaceGb *= request.Quantity;
        }


        var amount = newTariff.CalcTotalPrice(request.DiskSpaceGb);
        // Total is the unit price times the quantity, except where the switch overrides it: Free
        // tariffs cost 0 and Custome tariffs charge the amount once. E.g. amount 100 with Quantity
        // 3 gives 300, or 100 for Custome.
        var total = amount * request.Quantity;

        switch (newTariff.Type)
        {
            case PaymentTariffType.Free:
                total = 0;
                break;
            case PaymentTariffType.Custome:
                total = amount;
                break;
        }

        // Picks the tenant's current paid quota. A quota is skipped if it has expired, is on an
        // excluded tariff id, is zero-priced while a stored quota exists, is on a Free tariff, or
        // has no stored quota. The loop does not stop at a match, so the last passing quota wins,
        // and any match sets createNewQuota to false.
        var tenantsQuotes = _tenantQuotaRepository.GetTariffByTenantId(tenantId);
        TenantQuota currentActiveTariff = null;
        TenantQuota currentActiveQuota = null;
        bool createNewQuota = true;

        if (tenantsQuotes != null)
        {
            //tenantsQuotes - премиальные тарифы
            foreach (var tenantQuota in tenantsQuotes)
            {
                // в списке только актуальный тариф
                // тестовые не учитываем
                if (tenantQuota.Stamp < DateTime.UtcNow)
                {
                    continue;
                }

                if (_excludeTenants.Any(x => x == tenantQuota.TariffId))
                {
                    continue;
                }

                // т.е. don't calc Free tariff
                var paymentStatus = _tenantQuotaRepository.GetByTenantId(tenantQuota.TenantId);
                if (paymentStatus != null && tenantQuota.Price == 0)
                {
                    continue;
                }

                // not calc Free tariff
                var tariff = _paymentTariffRepository.GetById(tenantQuota.TariffId);
                if (tariff != null && (tariff.Type == PaymentTariffType.Free))
                {
                    _logger.LogInformation("Free tariff:{TenantQuotaId};{TenantQuotaTenantId};{TenantQuotaStamp}",
                        tenantQuota.Id, tenantQuota.TenantId, tenantQuota.Stamp);

                    continue;
                }


                if (paymentStatus == null)
                {
                    _logger.LogWarning("Quota not found tariff:{TenantQuotaId};{TenantQuotaTenantId};{TenantQuotaStamp}",
                        tenantQuota.Id, tenantQuota.TenantId, tenantQuota.Stamp);
                    continue;
                }

                _logger.LogInformation("Found tariff:{TenantQuotaId};{TenantQuotaTenantId};{TenantQuotaStamp}",
                    tenantQuota.Id, tenantQuota.TenantId, tenantQuota.Stamp);

                currentActiveQuota = paymentStatus;
                currentActiveTariff = tenantQuota; // по ключам связан с TenantQuota id

                createNewQuota = false;
            }
        }

        var tariffName = $"{newTariff.Name} Цена:{total}";

        // An upgrade may not lower the user count or the per-user disk. E.g. MaxTotalSize 30720 MB
        // over 3 users is 10 GB each, so a request for 5 GB throws Conflict.
        if (currentActiveQuota != null)
        {
            var existUsers = currentActiveQuota.ActiveUsers;
            if (existUsers > request.Quantity)
            {
                var msg = $"Can not decrease active users count {existUsers} > {request.Quantity}";
                throw new ApiException(ApiStatusCode.Conflict, msg);
            }

            var existSpaceGb = currentActiveQuota.MaxTotalSize / existUsers / 1024;
            if (existSpaceGb > request.DiskSpaceGb)
            {
                var msg = $"Can not decrease disk space {existSpaceGb} > {request.DiskSpaceGb} Gb";
                throw new ApiException(ApiStatusCode.Conflict, msg);
            }
        }


        var order = new PaymentOrder
        {
            Amount = total,
            Description = tariffName,
            OrderId = Guid.NewGuid().ToString(),
            UserId = tenantId,
            Type = request.TariffId,
            Timestamp = DateTime.UtcNow,
            ExternalId = string.Empty,
            ConfirmationToken = string.Empty,
            Json = JsonConvert.SerializeObject(request),
            Days = newTariff.GetDays(),
            CreateNewQuota = createNewQuota,
            CurrentTariff = currentActiveTariff
        };
        if (currentActiveQuota != null)
        {
            // The credit is the unused share of the current period: whole days left, plus one when
            // more than one extra hour remains, divided by the period length in days.
            var remaining = currentActiveTariff.Stamp - DateTime.UtcNow;
            var remainingDays = remaining.Days;
            if (remaining.Hours > 1)
            {
                remainingDays++;
            }

            var currentTariffLength = currentActiveTariff.Stamp - currentActiveTariff.CreateOn;
            var currentDayLength = currentTariffLength.TotalDays;

            // E.g. a stamp in month 3 and a CreateOn in month 12 of the previous year give 3 - 12
            // + 12 = 3 months.
            var currentTariffMonths = MonthDifference(currentActiveTariff.Stamp, currentActiveTariff.CreateOn);

            var currentTariffDaysPercentage = remainingDays / currentDayLength;

            // E.g. 10 of 30 days left, Price 100, TotalPrice 50, 2 users and 1 month give 10/30 ×
            // 150 × 2 × 1 = 100.
            order.Remaining = currentTariffDaysPercentage * (currentActiveQuota.Price + currentActiveQuota.TotalPrice) * currentActiveQuota.ActiveUsers * currentTariffMonths;
            order.Remaining = Math.Round(order.Remaining, 2);

            if (order.Remaining > 0)
            {
                order.Description = $"{order.Description}. Остаток {order.Remaining}";
                var chargePercentage = order.Remaining / total;

                // The credit turns into extra days in proportion to the new total: with Days 30
                // and total 300, a credit of 100 gives 10 additional days, which Process adds to
                // the end date.
                order.AdditionalDays = order.Days * chargePercentage;
            }
        }


        return order;
    }

    private static int MonthDifference(DateTime first, DateTime second)
    {
        // Counts calendar months only and ignores the day of the month, so a period from the 31st
        // to the 1st of the next month counts as 1.
        return first.Month - second.Month + 12 * (first.Year - second.Year);
    }

    public PaymentOrder CreatePayment(CashlessPaymentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Email and phone are checked before pricing. The order is only published for cashless
        // processing; it is not saved here.
        if (string.IsNullOrEmpty(request.Email))
        {
            throw new InvalidDataException("Create payment email can not be empty");
        }

        if (string.IsNullOrEmpty(request.Phone))
        {
            throw new InvalidDataException("Create payment phone can not be empty");
        }

        var calc = CalcPayment(request);
        var message = new CashlessRequestMessage() { PaymentOrder = calc, Request = request };
        _singleRmqBus.Publish(message);

        return calc;
    }

    public async Task<PaymentOrder> CreatePayment(PaymentRequest request)
    {
        var calcOrder = CalcPayment(request);
        // The calculated order is saved before the external call and the order returned by the
        // proxy is saved after it, so a failed call still leaves the calculated order stored.
        SavePayment(calcOrder);

        // CalcPayment has already rejected a null UserId. A tenant without an admin user throws
        // before the proxy is called.
        var tenantId = _tenantRepository.GetByTenantId(request.UserId ?? -1);
        var adminUserInTenant = _userRepository.Get(tenantId);
        if (adminUserInTenant == null)
        {
            throw new InvalidDataException($"User not found {request.UserId}");
        }

        var newOrder = await _paymentProxy.PaymentOrderAsync(request, calcOrder, adminUserInTenant);
        SavePayment(newOrder);

        return newOrder;
    }

    /// <summary>
    /// Сохраняем к нам в базу
    /// Перед об-новлением - бд сделать к нам
    /// </summary>
    private PaymentOrder SavePayment(PaymentOrder payment)
    {
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Save payment: {PaymentId};OrderId:{PaymentOrderId};{PaymentStatus}", payment.Id, payment.OrderId, payment.Status);
        }

        return _paymentOrderRepository.Save(payment);
    }

        public List<PaymentOrder> GetPaymentHistory(int userId, PaymentStatus? status = null)
    {
        return _paymentOrderRepository.GetByUserId(userId, status);
    }

    public PaymentOrder GetPaymentById(long id)
    {
        var order = _paymentOrderRepository.GetId(id);
        if (order != null)
        {
            // The order is returned as read; publishing the refresh does not change the returned
            // object.
            return RefreshPayment(order);
        }

        throw new EntryPointNotFoundException($"External id not found {id}");
    }

    public bool SetPaymentDetails(PaymentDetails payment)
    {
        ArgumentNullException.ThrowIfNull(payment);
        // Values are stored as JSON in Json, and GetPaymentDetails deserializes them back.
        payment.Json = JsonConvert.SerializeObject(payment.Values);
        _paymentOrderRepository.Save(payment);

        return true;
    }

    public List<PaymentOrder> GetPaymentsByStatus(PaymentStatus status)
    {
        return _paymentOrderRepository.GetByStatus(status);

    }

    public void RefreshPaymentsByStatus()
    {
        var checkStatus = PaymentStatus.Pending;
        // Publishes one refresh message per Pending order and changes no order itself.
        var orders = _paymentOrderRepository.GetByStatus(checkStatus);
        foreach (var order in orders)
        {
            Refresh(order);
        }
    }

    public PaymentStatus GetPaymentStatus(string externalId)
    {
        return _paymentProxy.GetPaymentStatus(externalId);
    }

    public PaymentStatus CancelPayment(string externalId)
    {
        return _paymentProxy.CancelPayment(externalId);
    }

    /// <summary>
    /// Передает на обновление в другую очередь..
    /// </summary>
    private void Refresh(PaymentOrder payment)
    {
        var message = new RefreshPaymentMessage { PaymentOrder = payment };
        _singleRmqBus.Publish(message);
    }

    public PaymentOrder GetPaymentById(string id)
    {
        var order = _paymentOrderRepository.GetByExternalId(id);
        if (order != null)
        {
            return RefreshPayment(order);
        }

        throw new EntryPointNotFoundException("Extenal id not found " + id);
    }

    public PaymentOrder GetPaymentByOrderId(string id)
    {
        var order = _paymentOrderRepository.GetByOrderId(id);
        if (order != null)
        {
            return RefreshPayment(order);
        }

        throw new EntryPointNotFoundException("External id not found " + id);
    }


    public PaymentOrder RefreshPayment(PaymentOrder payment)
    {
        Refresh(payment);
        return payment;
    }

    public PaymentDetails GetPaymentDetails(int userId)
    {
        var paymentDetails = _paymentOrderRepository.GetPaymentDetailsId(userId);
        paymentDetails.Values = JsonConvert.DeserializeObject<List<PaymentDetailsParameter>>(paymentDetails.Json);
        return paymentDetails;
    }

    private static PaymentStatus MapStatus(PaymentStatus paymentStatus)
    {
        // Each of the four listed statuses maps to itself; any other value yields Pending.
        var status = PaymentStatus.Pending;
        switch (paymentStatus)
        {
            case PaymentStatus.Canceled:
                status = PaymentStatus.Canceled;
                break;
            case PaymentStatus.Pending:
                status = PaymentStatus.Pending;
                break;
            case PaymentStatus.Failed:
                status = PaymentStatus.Failed;
                break;
            case PaymentStatus.Succeeded:
                status = PaymentStatus.Succeeded;
                break;
        }

        return status;
    }
}
