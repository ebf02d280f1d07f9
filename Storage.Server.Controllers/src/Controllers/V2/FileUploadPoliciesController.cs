/*
 * Exposes HTTP endpoints for file upload policies and passes each request to
 * IFileUploadPolicyService together with the current user, which the service receives as its first
 * argument. Read actions require file_groups.read and changing actions require
 * file_groups.management, on top of the class-level Authorize. Request bodies are null-checked
 * here and turned into policies with ToPolicy. The type catalog is read from the static
 * FileUploadPolicyCatalog and does not go through the service.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2;
using Storage.Server.Dal.FileUploadPolicies;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.Impl.FileGroups;

namespace Storage.Server.Controllers.Controllers.V2 {
    [Authorize, Route("api/v2/[controller]")]
    public sealed class FileUploadPoliciesController : BaseControllerV2 {
        private readonly IFileUploadPolicyService _service;
        public FileUploadPoliciesController(IFileUploadPolicyService service) => _service = service;

        [HttpGet, RequiresPermission("file_groups.read")]
        public async Task<IActionResult> List([FromQuery] int? customerId, CancellationToken cancellationToken)
            => Ok(await _service.GetListAsync(CurrentUser, customerId, cancellationToken).ConfigureAwait(false));

        [HttpGet("{id:long}"), RequiresPermission("file_groups.read")]
        public async Task<IActionResult> Get(long id, CancellationToken cancellationToken)
            => Ok(await _service.GetAsync(CurrentUser, id, cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// Projects each catalog type to an anonymous object holding only Extension, Category and
        /// ExpectedMimeType. The culture is read through a null-conditional, so when there is no
        /// current user the catalog gets a null culture.
        /// </summary>
        [HttpGet("catalog")]
        [RequiresPermission("file_groups.read")]
        public IActionResult Catalog() => Ok(FileUploadPolicyCatalog.GetTypes(this.CurrentUser?.Culture)
            .Select(x => new { x.Extension, x.Category, ExpectedMimeType = x.ExpectedMimeType }));

        [HttpPost, RequiresPermission("file_groups.management")]
        public async Task<IActionResult> Create(
            [FromBody] FileUploadPolicyRequest model,
            CancellationToken cancellationToken
        ) {
            // A missing or unparsable body binds to null. It is rejected with BadRequest and the
            // PolicyNotSpecified code before ToPolicy is called on it.
            if (model == null) {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    StatusMessageCode.PolicyNotSpecified,
                    nameof(StatusMessageCode.PolicyNotSpecified)
                );
            }

            return Ok(await _service.CreateAsync(CurrentUser, model.ToPolicy(), cancellationToken));
        }

        [HttpPut("{id:long}"), RequiresPermission("file_groups.management")]
        public async Task<IActionResult> Update(
            long id,
            [FromBody] FileUploadPolicyRequest model,
            CancellationToken cancellationToken
        ) {
            if (model == null) {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    Storage.Server.Common.Consts.StatusMessageCode.PolicyNotSpecified,
                    nameof(StatusMessageCode.PolicyNotSpecified)
                );
            }
            // The route id is passed into ToPolicy along with the body, while Create calls
            // ToPolicy with no id.
            return Ok(await _service.UpdateAsync(CurrentUser, model.ToPolicy(id), cancellationToken));
        }

        [HttpPost("{id:long}/duplicate"), RequiresPermission("file_groups.management")]
        public async Task<IActionResult> Duplicate(
            long id,
            [FromBody] DuplicatePolicyRequest model,
            CancellationToken cancellationToken
        ) {
            // A null body is rejected with DuplicatePolicyRequestInvalid. The source policy comes
            // from the route id, and the copy's name and customer come from the body.
            if (model == null) {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    Storage.Server.Common.Consts.StatusMessageCode.DuplicatePolicyRequestInvalid,
                    nameof(StatusMessageCode.DuplicatePolicyRequestInvalid)
                );
            }

            return Ok(
                await _service.DuplicateAsync(
                    this.CurrentUser,
                    id,
                    model.Name,
                    model.CustomerId,
                    cancellationToken
                )
            );
        }

        [HttpDelete("{id:long}"), RequiresPermission("file_groups.management")]
        public async Task<IActionResult> Delete(long id, CancellationToken cancellationToken) {
            await _service.DeleteAsync(CurrentUser, id, cancellationToken);
            return Ok();
        }

        /// <summary>
        /// Paging comes from the query, with offset defaulting to 0 and count to 50. The optional
        /// customerId is passed last to GetUsageAsync, after the cancellation token, to match that
        /// method's parameter order.
        /// </summary>
        [HttpGet("{id:long}/usage"), RequiresPermission("file_groups.read")]
        public async Task<IActionResult> Usage(long id, [FromQuery] string query,
        [FromQuery] int offset = 0, [FromQuery] int count = 50,
        [FromQuery] int? customerId = default, CancellationToken cancellationToken = default)
            => Ok(await _service.GetUsageAsync(CurrentUser, id, query, offset, count, cancellationToken, customerId));
    }

    /// <summary>
    /// Body of the duplicate request. CustomerId is a non-nullable int, so a body that leaves it
    /// out binds to 0 rather than null.
    /// </summary>
    public sealed class DuplicatePolicyRequest {
        public string Name { get; set; }
        public int CustomerId { get; set; }
    }
}
