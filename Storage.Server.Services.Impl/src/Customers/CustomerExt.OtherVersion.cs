/*
 * Converts customer entities and contract models in both directions, and reads an email server's
 * integration settings from its stored JSON. The two customer mappings are not symmetric: IsRoot
 * and UsersCount are written only into the model, and only the parent's Id is carried back to the
 * entity.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.Customers
{
    public static class CustomerExt
    {
        public static EmailServerIntegrationSettings? GetEmailServerIntegrationSettings(this EmailServer emailServer)
        {
            // The null-conditional also covers a null receiver, so a missing server and a null,
            // empty or whitespace Json value all give null instead of a deserialization call.
            if (string.IsNullOrWhiteSpace(emailServer?.Json))
            {
                return null;
            }

            // Malformed JSON throws from Json.NET, while the JSON literal null deserializes to
            // null.
            return JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json);
        }

        public static Customer MapCustomer(this CustomerInfoModel model)
        {
            ArgumentNullException.ThrowIfNull(model);

            return new Customer
            {
                Id = model.Id,
                Company = model.Company,
                Title = model.Title,
                ParentId = model.Parent?.Id is { } parentId
                    ? (int?)parentId
                    : null,
                IsParentSettings = model.IsParentSettings,
                OwnerId = model.OwnerId,
                Domain = model.Domain,
                Alias = model.Alias,
                CreatedAt = model.DateOfCreate
            };
        }

        public static CustomerInfoModel MapCustomerInfoModel(this Customer customer, int usersCount)
        {
            ArgumentNullException.ThrowIfNull(customer);

            var model = new CustomerInfoModel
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

            // Parent stays unset for customers without a ParentId, and Name may be null if
            // ParentName was not loaded alongside it.
            if (customer.ParentId.HasValue)
            {
                model.Parent = new CatalogValue
                {
                    Id = customer.ParentId.Value,
                    Name = customer.ParentName
                };
            }

            return model;
        }
    }
}
