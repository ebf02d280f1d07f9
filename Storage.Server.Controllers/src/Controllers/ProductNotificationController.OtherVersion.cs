/*
 * Keeps one product notification as a JSON document under the fixed key ProductNotification and
 * serves it only when the message settings service reports SaaS. Get returns the stored document,
 * or an empty ProductNotification when none exists. Post requires a signed-in user with the
 * settings.integrations.management permission and rewrites the document. It also copies
 * UpdateInfo.IsEnabled into a separate flag on the stored container.
 */
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using Storage.Server.Services.Impl.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Controllers.Filters;

namespace Storage.Server.Controllers.Controllers
{
    [ApiController]
    [Route("api/v1/[controller]")]
    public class ProductNotificationController : BaseControllerV2
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProductNotificationRepository _productNotificationRepository;
        /// <summary>
        /// Get and Post both use this key, so they always read and write the same record.
        /// </summary>
        private static string NotifyKey => "ProductNotification";

        public ProductNotificationController(IMessageSettingsService messageSettingsService,
            IProductNotificationRepository productNotificationRepository)
        {
            _messageSettingsService = messageSettingsService;
            _productNotificationRepository = productNotificationRepository;
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get()
        {
            // Outside SaaS the endpoint answers BadRequest with the product-notification error
            // text instead of data.
            if (!_messageSettingsService.IsSaas())
                throw new ApiException(ApiStatusCode.BadRequest, ApiErrorText.ErrorProductNotification);

            var result = _productNotificationRepository.Get(NotifyKey);
            // A missing record yields a default ProductNotification rather than 404; a stored
            // record is deserialized from its Json text.
            return Ok(result != null
                ? JsonConvert.DeserializeObject<ProductNotification>(result.Json)
                : new ProductNotification());
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        [RequiresPermission("settings.integrations.management")]
        public IActionResult Post([FromBody] ProductNotification request)
        {
            // The UpdateInfo check runs before the SaaS check, so a body without UpdateInfo gets
            // that error even outside SaaS.
            if (request?.UpdateInfo == null)
                throw new ApiException(ApiStatusCode.BadRequest, ApiErrorText.ErrorProductNotificationUpdateInfo);
            if (!_messageSettingsService.IsSaas())
                throw new ApiException(ApiStatusCode.BadRequest, ApiErrorText.ErrorProductNotification);

            // The whole request is serialized as is, and IsEnabled is stored beside it so the flag
            // can be read without parsing the JSON.
            _productNotificationRepository.Save(new ProductNotificationContainer()
            {
                Json = JsonConvert.SerializeObject(request),
                Key = NotifyKey,
                IsEnabled = request.UpdateInfo?.IsEnabled ?? false
            });

            return Ok();
        }
    }
}
