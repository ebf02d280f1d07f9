using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Controllers.Models.V2.FileGroups;
using Storage.Server.Services.Customers;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;

namespace Storage.Server.Controllers.Controllers.V2 {
    /// <summary>
    /// The controller carries no RequiresPermission; access is checked per customer in
    /// EnsureAdminAccess.
    /// </summary>
    [Authorize, Route("api/v2/[controller]")]
    public sealed class FileGroupsController : BaseControllerV2 {
        private readonly IFileGroupsService _fileGroupsService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;

        /// <param name="fileGroupsService">Сервис групп файлов.</param>
        /// <param name="customerScopeAccessService">Сервис доступа к учреждениям.</param>
        public FileGroupsController(IFileGroupsService fileGroupsService, ICustomerScopeAccessService customerScopeAccessService) {
            _fileGroupsService = fileGroupsService;
            _customerScopeAccessService = customerScopeAccessService;
        }

        /// <summary>Возвращает группы файлов учреждения.</summary>
        /// <param name="customerId"> Для обратной совместимости, если идентификатор учреждения не указан,
        /// возвращаются только группы файлов для учреждений, к которым у пользователя есть доступ. Иначе возвращаются группы файлов по заданному учреждению.
        /// </param>
        /// <response code="200">Список групп файлов.</response>
        /// <response code="406">Отсутствуют права: нет администратора и/или доступа к учреждению пользователя.</response>
        [HttpGet]
        public IActionResult GetList([FromQuery] int? customerId) {
            // With a customer id, access to that one customer is checked first; without it, the
            // list is limited to customers the caller can reach, so nothing is refused.
            if (customerId.HasValue) {
                this.EnsureAdminAccess(customerId);
                var data = this._fileGroupsService.GetList(new List<int> { customerId.Value }).Select(MapToModel).ToList();
                return Ok(data);
            } else {
                // Нужно вернуть только группы файлов, к которым у пользователя есть доступ.
                var customerIds = this._customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);
                // If the caller can reach no customers, this returns an empty list instead of 406.
                var accessibleGroups = this._fileGroupsService.GetList(customerIds).Select(MapToModel).ToList();
                return Ok(accessibleGroups);
            }
        }

        /// <summary>Возвращает группу файлов по идентификатору.</summary>
        /// <param name="id">Идентификатор группы файлов.</param>
        /// <response code="200">Группа файлов.</response>
        /// <response code="404">Группа файлов не найдена.</response>
        /// <response code="406">Отсутствуют права: нет администратора и/или доступа к учреждению пользователя.</response>
        [HttpGet("{id:long}")]
        public IActionResult Get(long id) {
            // The group is loaded before the access check because its customer is known only from
            // the stored record.
            var details = _fileGroupsService.Get(id);
            this.EnsureAdminAccess(details.CustomerId);
            return Ok(MapToModel(details));
        }

        /// <summary>Создает группу файлов.</summary>
        /// <param name="model">Данные группы файлов.</param>
        /// <response code="200">Созданная группа файлов.</response>
        /// <response code="400">Не переданы данные группы файлов.</response>
        /// <response code="406">Отсутствуют права: нет администратора и/или доступа к учреждению пользователя.</response>
        [HttpPost]
        public IActionResult Create([FromBody] FileGroupModel model) {
            if (model == null) {
                throw new ApiException(ApiStatusCode.BadRequest, StatusMessageCode.EmptyParameter, nameof(StatusMessageCode.EmptyParameter));
            }

            this.EnsureAdminAccess(model.CustomerId);
            var details = MapFromModel(model);
            var created = this._fileGroupsService.Create(details, this.CurrentUser.Id);
            return this.Ok(MapToModel(created));
        }

        /// <summary>Обновляет группу файлов.</summary>
        /// <param name="id">Идентификатор группы файлов.</param>
        /// <param name="model">Данные группы файлов.</param>
        /// <response code="200">Обновленная группа файлов.</response>
        /// <response code="400">Не переданы данные группы файлов.</response>
        /// <response code="404">Группа файлов не найдена.</response>
        /// <response code="406">Отсутствуют права: нет администратора и/или доступа к учреждению пользователя.</response>
        [HttpPut("{id:long}")]
        public IActionResult Update(long id, [FromBody] FileGroupModel model) {
            if (model == null) {
                throw new ApiException(ApiStatusCode.BadRequest, StatusMessageCode.EmptyParameter, nameof(StatusMessageCode.EmptyParameter));
            }

            // The stored group is read first so that system groups are refused and the customer is
            // taken from the record, not from the body.
            var current = this._fileGroupsService.Get(id);
            if (current.IsSystem) {
                throw new ApiException(ApiStatusCode.BadRequest, "Системные группы нельзя изменять.");
            }

            // Access is checked against the stored customer, so a body with another CustomerId
            // cannot move the group to a customer the caller reaches.
            this.EnsureAdminAccess(current.CustomerId);
            var details = MapFromModel(model);
            details.Id = id;
            // The customer is always kept from the stored group; a changed CustomerId in the body
            // is ignored.
            details.CustomerId = current.CustomerId;
            var updated = this._fileGroupsService.Update(details, this.CurrentUser.Id);
            return this.Ok(MapToModel(updated));
        }

        /// <summary>Удаляет группу файлов.</summary>
        /// <param name="id">Идентификатор группы файлов.</param>
        /// <response code="200">Группа файлов удалена.</response>
        /// <response code="404">Группа файлов не найдена.</response>
        /// <response code="406">Отсутствуют права: нет администратора и/или доступа к учреждению пользователя.</response>
        [HttpDelete("{id:long}")]
        public IActionResult Delete(long id) {
            // System groups are refused before the access check, so even a super admin cannot
            // delete them here.
            var current = this._fileGroupsService.Get(id);
            if (current.IsSystem) {
                throw new ApiException(ApiStatusCode.BadRequest, "Системные группы нельзя удалять.");
            }

            this.EnsureAdminAccess(current.CustomerId);
            this._fileGroupsService.Delete(id, this.CurrentUser.Id);
            return this.Ok();
        }

        /// <summary>
        /// A null customer id means a group not tied to one customer; it is allowed for a super
        /// admin or for anyone who can reach at least one customer.
        /// </summary>
        private void EnsureAdminAccess(int? customerId) {
            if (customerId.HasValue) {
                if (!this._customerScopeAccessService.HasAccess(this.CurrentUser, customerId.Value)) {
                    throw new ApiException(ApiStatusCode.Forbidden, StatusMessageCode.NoRights);
                }
            } else {
                // The list of reachable customers is only asked for when the caller is not a super
                // admin.
                if (!this.CurrentUser.IsSuperAdmin() && !this._customerScopeAccessService.GetAccessibleCustomerIds(this.CurrentUser).FastAny()) {
                    throw new ApiException(ApiStatusCode.Forbidden, StatusMessageCode.NoRights);
                }
            }
        }

        /// <summary>
        /// Null lists become empty arrays, so clients always get arrays and never null.
        /// </summary>
        private static FileGroupModel MapToModel(FileGroupDetails details) {
            return new FileGroupModel {
                Id = details.Id,
                CustomerId = details.CustomerId,
                Name = details.Name,
                IsSystem = details.IsSystem,
                IncludeFiles = details.IncludeFiles?.ToArray() ?? System.Array.Empty<string>(),
                ExcludeFiles = details.ExcludeFiles?.ToArray() ?? System.Array.Empty<string>(),
                MimeTypeCheck = details.MimeTypeCheck?.ToArray() ?? System.Array.Empty<string>()
            };
        }

        /// <summary>
        /// IsSystem is never copied from the model, so a client cannot mark a group as system;
        /// Update then sets Id and CustomerId from the route and the stored record.
        /// </summary>
        private static FileGroupDetails MapFromModel(FileGroupModel model) {
            return new FileGroupDetails {
                Id = model.Id,
                CustomerId = model.CustomerId,
                Name = model.Name,
                IncludeFiles = model.IncludeFiles?.ToList() ?? new List<string>(0),
                ExcludeFiles = model.ExcludeFiles?.ToList() ?? new List<string>(0),
                MimeTypeCheck = model.MimeTypeCheck?.ToList() ?? new List<string>(0)
            };
        }
    }
}
