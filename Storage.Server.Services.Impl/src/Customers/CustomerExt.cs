/*
 * Converts customer data between the service's Customer model and CustomerInfoModel in both
 * directions, and reads a mail server's integration settings from its stored JSON. The two mappers
 * carry the parent differently: CustomerInfoModel holds it as a CatalogValue with an id and a
 * name, while Customer holds a separate ParentId and ParentName. Users count and IsRoot are filled
 * only when mapping to CustomerInfoModel.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.Customers;

public static class CustomerExt
{
    /// <summary>
    /// Получает JSON с настройками почтового сервера.
    /// </summary>
    /// <param name="emailServer">Сущность почтового сервера.</param>
    /// <returns>Настройки почтового сервера.</returns>
    public static EmailServerIntegrationSettings? GetEmailServerIntegrationSettings(this EmailServer emailServer)
    {
        // A null emailServer is allowed here because the conditional access turns it into a null
        // Json, so both a missing entity and blank JSON give null instead of an exception.
        if (string.IsNullOrWhiteSpace(emailServer?.Json))
            return null;
        // Malformed JSON is not caught here, so a JSON parse error from the deserializer reaches
        // the caller.
        return JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json);
    }

    /// <summary>
    /// Маппинг в модель данных сервиса
    /// </summary>
    public static Storage.Server.Contracts.Models.Customer MapCustomer(this CustomerInfoModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var customer = new Storage.Server.Contracts.Models.Customer
        {
            Id = model.Id,
            Company = model.Company,
            Title = model.Title,

            ParentId = (int?)model.Parent?.Id,
            IsParentSettings = model.IsParentSettings,
            OwnerId = model.OwnerId,
            Domain = model.Domain,
            Alias = model.Alias,
            CreatedAt = model.DateOfCreate
        };

        return customer;
    }

    /// <summary>
    /// Маппинг в модель с информацией о клиенте.
    /// </summary>
    public static CustomerInfoModel MapCustomerInfoModel(this Storage.Server.Contracts.Models.Customer customer, int usersCount)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var result = new CustomerInfoModel
        {
            Id = customer.Id,
            Company = customer.Company,
            Title = customer.Title,
            DateOfCreate = customer.CreatedAt,
            IsParentSettings = customer.IsParentSettings,
            UsersCount = usersCount,
            OwnerId = customer.OwnerId,
            Domain = customer.Domain,
            Alias = customer.Alias,
            IsRoot = customer.IsRoot
        };

        // A customer without a parent, such as a root, gets a null Parent; ParentName is copied as
        // is and may be null.
        if (customer.ParentId.HasValue)
        {
            result.Parent = new CatalogValue
            {
                Id = customer.ParentId.Value,
                Name = customer.ParentName
            };
        }

        return result;
    }
}
