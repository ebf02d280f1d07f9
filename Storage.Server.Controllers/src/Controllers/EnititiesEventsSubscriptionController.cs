/*
 * Exposes the current user's entity-event subscriptions over HTTP and delegates all storage to the
 * injected subscription, entity-info and customer-settings services. Every read or change of a
 * specific subscription first loads it by id and compares its owner with the caller through
 * EnsureOwner, so a foreign subscription fails before any change. List endpoints need no such
 * check because they are queried by the caller's own id. Upsert and AddEntities stamp or pass the
 * current user so the service layer records who made the change.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.EnititiesEventsSubscription.Services;
using Storage.Server.Controllers.Common;
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;
using Generic = System.Collections.Generic;
using Storage.Server.Services.Settings;


namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/EntitiesEventsSubscriptions")]
    public sealed class EnititiesEventsSubscriptionController : BaseController
    {
        private readonly IEnititiesEventsSubscriptionService _subscriptionService;
        private readonly ISubscribedEntitiesInfoService _entitiesInfoService;
        private readonly ICustomerSettingsService _customerSettingsService;

        public EnititiesEventsSubscriptionController(
            IEnititiesEventsSubscriptionService subscriptionService,
            ISubscribedEntitiesInfoService entitiesInfoService,
            ICustomerSettingsService customerSettingsService)
        {
            _subscriptionService = subscriptionService;
            _entitiesInfoService = entitiesInfoService;
            _customerSettingsService = customerSettingsService;
        }

        [HttpGet("Settings")]
        public IActionResult GetSettings()
        {
            // Settings are per customer, not per user; either the customer record or its
            // subscription section may be absent, hence the null-conditional chain.
            var settings = _customerSettingsService
                .Get(CurrentUser.CustomerId)
                ?.UsersEntitiesEventsSubscriptionSetting;

            // With no stored settings the feature reports as enabled, and
            // AllowedSubscriptionPeriods falls back to its type's default value.
            return Ok(new EntitiesEventsSubscriptionUserSettingsDto
            {
                IsEnabled = settings?.IsEnabled ?? true,
                AllowedSubscriptionPeriods = settings?.AllowedSubscriptionPeriods ?? default
            });
        }

        [HttpGet("Entities")]
        public IActionResult GetMyEntities()
        {
            // Flattens entities across all of the caller's subscriptions, treating a null entity
            // list as empty; an entity in two subscriptions appears twice and is passed on as is
            // to the info service.
            var subscribedEntitiesWithDuplicates = _subscriptionService
                .GetUserSubscriptions(CurrentUser.Id)
                .SelectMany(subscription => subscription.SubscribedEntities ?? new Generic.List<SubscribedEntityDto>())
                .ToList();

            return Ok(_entitiesInfoService.GetEntitiesInfo(subscribedEntitiesWithDuplicates));
        }

        [HttpGet("{id:long}")]
        public IActionResult Get(long id)
        {
            var subscription = _subscriptionService.GetSubscriptionById(id);

            // The subscription is fetched before the check, so ownership is judged against the
            // stored owner.
            EnsureOwner(subscription.OwnerId);

            return Ok(subscription);
        }

        [HttpGet]
        public IActionResult GetMy()
        {
            return Ok(_subscriptionService.GetUserSubscriptions(CurrentUser.Id));
        }

        [HttpPost]
        public IActionResult Upsert([FromBody] EnititiesEventsSubscriptionDto subscription)
        {
            ArgumentNullException.ThrowIfNull(subscription);

            // Only a positive Id means an existing record; 0 or a negative Id skips the ownership
            // check and is handled as a new subscription by the upsert.
            if (subscription.Id > 0)
            {
                var existingSubscription = _subscriptionService.GetSubscriptionById(subscription.Id);

                EnsureOwner(existingSubscription.OwnerId);
            }

            // Assigned after the ownership check, so a client-sent OwnerId is always discarded and
            // the check still sees the stored owner.
            subscription.OwnerId = CurrentUser.Id;

            var updatedSubscription = _subscriptionService.UpsertSubscription(subscription, CurrentUser);

            return Ok(updatedSubscription);
        }

        [HttpDelete("Entities")]
        public IActionResult DeleteEntity([FromBody] SubscribedEntityDto entity)
        {
            ArgumentNullException.ThrowIfNull(entity);

            // No ownership check is needed because removal is scoped to the caller's own
            // subscriptions by user id.
            _subscriptionService.DeleteEntityFromAllUserSubscriptions(CurrentUser.Id, entity);

            return Ok();
        }

        [HttpPost("Entities")]
        public IActionResult AddEntities([FromBody] AddEntitiesToSubscriptionsRequestDto request)
        {
            ArgumentNullException.ThrowIfNull(request);

            if (request.SubscriptionIds == null || request.SubscriptionIds.Count == 0)
            {
                throw new ApiException(ApiStatusCode.Status400BadRequest, 51012, "SubscriptionIds");
            }

            // Distinct means each subscription is loaded and checked once: ids [5, 5, 7] check 5
            // and 7.
            var subscriptionIds = request.SubscriptionIds.Distinct();

            // Every id is checked before anything is added, so one foreign subscription rejects
            // the whole request with no partial update.
            foreach (var subscriptionId in subscriptionIds)
            {
                var subscription = _subscriptionService.GetSubscriptionById(subscriptionId);

                EnsureOwner(subscription.OwnerId);
            }

            var updatedSubscriptions = _subscriptionService.AddEntitiesToSubscriptions(
                request.SubscriptionIds,
                request.Entities,
                CurrentUser);

            return Ok(updatedSubscriptions);
        }

        private void EnsureOwner(long ownerId)
        {
            // A mismatch is reported as 406 with code 51006 rather than as a not-found result.
            if (CurrentUser.Id != ownerId)
            {
                throw new ApiException(
                    ApiStatusCode.Status406NotAcceptable,
                    51006,
                    "Пользователь не является владельцем группы подписки."
                );
            }
        }
    }
}
