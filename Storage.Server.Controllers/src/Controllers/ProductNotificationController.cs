/*
 * Stores and returns a single product notification record, kept as JSON under one fixed key in the
 * notification repository. Both actions work only when the message settings mark the deployment as
 * SaaS; otherwise they throw ApiException with SaasOnlyFeature. Get has no [Authorize] of its own,
 * while Post needs authorization and the settings.integrations.management permission. Post saves
 * the whole request as JSON. It also copies the enabled flag into the container beside that JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Product notification controller
    /// </summary>
    [ApiController]
    [Route("api/v1/[controller]")]
    public class ProductNotificationController : BaseControllerV2
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProductNotificationRepository _productNotificationRepository;

        /// <summary>
        /// One fixed key means every save replaces or adds the same record that Get reads back.
        /// </summary>
        private static string NotifyKey => "ProductNotification";

        /// <summary>
        /// ProductNotificationController
        /// </summary>
        /// <param name="messageSettingsService"></param>
        /// <param name="productNotificationRepository"></param>
        public ProductNotificationController(
            IMessageSettingsService messageSettingsService,
            IProductNotificationRepository productNotificationRepository
        )
        {
            _messageSettingsService = messageSettingsService;
            _productNotificationRepository = productNotificationRepository;
        }

        /// <summary>
        /// Get product notification status
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("")]
        public IActionResult Get()
        {
            if (!MessageSettingsHelper.IsSaas(_messageSettingsService))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ApiExceptionCode.SaasOnlyFeature
                );
            }

            // When nothing has been saved yet, Get returns a new default ProductNotification
            // instead of an error.
            var notify = _productNotificationRepository.Get(NotifyKey);

            return Ok(
                notify != null
                    ? JsonConvert.DeserializeObject<ProductNotification>(notify.Json)
                    : new ProductNotification()
            );
        }

        /// <summary>
        /// Set product notification status
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="ApiException"></exception>
        [Authorize]
        [HttpPost]
        [Route("")]
        [RequiresPermission("settings.integrations.management")]
        public IActionResult Post([FromBody] ProductNotification request)
        {
            // The body check runs before the SaaS check, so a request without UpdateInfo is
            // rejected with ProductNotificationCheckError even where the feature is unavailable.
            if (request?.UpdateInfo == null)
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ApiExceptionCode.ProductNotificationCheckError
                );
            }

            if (!MessageSettingsHelper.IsSaas(_messageSettingsService))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    (int)ApiExceptionCode.SaasOnlyFeature
                );
            }

            // The enabled flag falls back to false when UpdateInfo's value is null, and the full
            // request is serialized as it arrived.
            _productNotificationRepository.Save(
                new ProductNotificationContainer()
                {
                    Json = JsonConvert.SerializeObject(request),
                    Key = NotifyKey,
                    IsEnabled = request.UpdateInfo?.IsEnabled ?? false
                }
            );

            return Ok();
        }
    }
}
