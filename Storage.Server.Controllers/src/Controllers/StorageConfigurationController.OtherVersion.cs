/*
 * Admin REST endpoints for storage configurations, open only to authorized users holding the
 * "settings.storage.management" permission. Each action hands its work to
 * IStorageConfigurationService. Adding, validating and updating first check the body; problems are
 * raised as ApiException with BadRequest and a StorageConfiguration error code instead of being
 * returned as results. Only the FileSystem and Nfs types pass the type checks. The migration
 * actions start, poll and cancel moving files from one configuration to another, and each
 * migration is addressed by an id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Files.Dto;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;
using System;
using System.Linq;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Controller for storage settings.
    /// </summary>
    [Authorize]
    [RequiresPermission(new[] { "settings.storage.management" })]
    [Route("api/v1/[controller]")]
    public sealed class StorageConfigurationController : BaseController
    {
        // Performs every operation on configurations, including validation and migrations.
        private readonly IStorageConfigurationService _storageConfigurationService;
        private readonly IExternalStorageFactory _externalStorageFactory;

        /// <summary>
        /// Controller constructor.
        /// </summary>
        /// <param name="storageConfigurationService">Storage service.</param>
        /// <param name="externalStorageFactory">Factory external storage.</param>
        public StorageConfigurationController(
            IStorageConfigurationService storageConfigurationService,
            IExternalStorageFactory externalStorageFactory)
        {
            _storageConfigurationService = storageConfigurationService;
            _externalStorageFactory = externalStorageFactory;
        }

        /// <summary>
        /// Adds new storage configuration.
        /// </summary>
        /// <param name="newStorageConfiguration">Object with storage configuration.</param>
        /// <returns>Storage configuration.</returns>
        [HttpPost]
        [Route("")]
        public IActionResult AddConfiguration([FromBody] AddStorageConfigurationDto newStorageConfiguration)
        {
            // A missing or unreadable body binds as null and is rejected here before any service
            // call.
            if (newStorageConfiguration == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.UnknownStorageConfiguration, "New storage configuration settings is null.");
            }

            // Only FileSystem and Nfs are accepted. Every other type fails with
            // UnknownStorageConfiguration before validation is attempted.
            switch (newStorageConfiguration.Type)
            {
                case StorageConfigurationType.FileSystem:
                case StorageConfigurationType.Nfs:
                    break;
                default:
                    throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.UnknownStorageConfiguration, "Unknown storage type");
            }


            // A failed validation result travels inside the exception, so the client receives the
            // details with the 400.
            var validationResult = _storageConfigurationService.ValidateConfiguration(newStorageConfiguration);
            if (!validationResult.Success)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.ValidationError, "Validation error.", validationResult);
            }

            // The current user's id is passed along with the new configuration.
            var result = _storageConfigurationService.AddConfiguration(newStorageConfiguration, CurrentUser.Id);
            return Ok(result);
        }

        /// <summary>
        /// Validates storage configuration.
        /// </summary>
        /// <param name="storageConfiguration">Storage configuration.</param>
        /// <returns>Validation result.</returns>
        [HttpPost]
        [Route("Validate")]
        public IActionResult ValidateConfiguration([FromBody] AddStorageConfigurationDto storageConfiguration)
        {
            // Uses the same null and type checks as AddConfiguration, but a failed validation is
            // returned with 200 instead of being thrown.
            if (storageConfiguration == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.UnknownStorageConfiguration, "Storage configuration settings is null.");
            }

            switch (storageConfiguration.Type)
            {
                case StorageConfigurationType.FileSystem:
                case StorageConfigurationType.Nfs:
                    break;
                default:
                    throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.UnknownStorageConfiguration, "Unknown storage type");
            }
            var result = _storageConfigurationService.ValidateConfiguration(storageConfiguration);
            return Ok(result);
        }

        /// <summary>
        /// Gets list of all storage configurations.
        /// </summary>
        /// <returns>All storage configurations.</returns>
        [HttpGet]
        [Route("")]
        public IActionResult GetAllConfigurations([FromQuery] string name, [FromQuery] int sort)
        {
            // A missing sort query binds as 0, so SortMode always holds a value here and is never
            // null.
            var storageConfigurationRequest = new StorageConfigurationRequest { LikeName = name, SortMode = (SortMode?)sort };

            var configurations = _storageConfigurationService.GetAllConfigurations(storageConfigurationRequest);

            return Ok(configurations);
        }

        /// <summary>
        /// Gets storage by id.
        /// </summary>
        /// <param name="id">Storage identifier.</param>
        /// <returns>Storage.</returns>
        [HttpGet]
        [Route("{id:int}")]
        public IActionResult GetConfiguration(int id)
        {
            var result = _storageConfigurationService.GetStorageConfigurationById(id);
            return Ok(result);
        }

        /// <summary>
        /// Updates the configuration.
        /// </summary>
        /// <param name="id">Storage identifier.</param>
        /// <param name="updatedStorageConfiguration">Old object for update.</param>
        /// <returns>Storage.</returns>
        [HttpPut]
        [Route("{id:int}")]
        public IActionResult UpdateConfiguration(int id, [FromBody] UpdateStorageConfigurationDto updatedStorageConfiguration)
        {
            if (updatedStorageConfiguration == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.UnknownStorageConfiguration, "New storage configuration settings is null.");
            }

            // An unknown id ends in 400 with StorageNotFound instead of 404.
            var oldStorageConfiguration = _storageConfigurationService.GetStorageConfigurationById(id) ??
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.StorageNotFound, "Storage was not found.");

            // OwnerId always comes from the stored configuration. Any owner sent in the body is
            // overwritten before the comparison and the update.
            updatedStorageConfiguration.OwnerId = oldStorageConfiguration.OwnerId;

            var changedFields = oldStorageConfiguration.GetChangedFields(updatedStorageConfiguration);

            // Changing the type or the FS or S3 settings is refused while the storage has files.
            // Other fields, such as the name, may change at any time.
            if (changedFields.Contains(nameof(UpdateStorageConfigurationDto.Type)) ||
                changedFields.Contains(nameof(UpdateStorageConfigurationDto.FsConfigurationSettings)) ||
                changedFields.Contains(nameof(UpdateStorageConfigurationDto.S3ConfigurationSettings)))
            {
                if (oldStorageConfiguration.HaveFiles)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.NotEmptyStorage, "Storage contains files.");
                }
            }

            // Validation runs only after the file check, so a storage with files reports
            // NotEmptyStorage even when the new settings are also invalid.
            var validationResult = _storageConfigurationService.ValidateConfiguration(updatedStorageConfiguration);
            if (!validationResult.Success)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.StorageConfiguration.ValidationError, "Validation error.", validationResult);
            }

            var result = _storageConfigurationService.UpdateConfiguration(id, updatedStorageConfiguration);

            return Ok(result);
        }

        /// <summary>
        /// Change enabled state for configuration with id.
        /// </summary>
        /// <param name="id">configuration id.</param>
        /// <param name="value">Enabled value.</param>
        /// <returns>Configuration.</returns>
        [HttpPut]
        [Route("{id:int}/Enabled")]
        public IActionResult DisableStorageConfiguration(int id, [FromQuery] bool value)
        {
            // Despite the action name, value true enables and false disables. The service returns
            // the configuration.
            var storageConfiguration = _storageConfigurationService.SetStorageConfigurationEnabledState(id, value);
            return Ok(storageConfiguration);
        }

        /// <summary>
        /// Clear migrated files associated with config storage.
        /// </summary>
        /// <param name="id">Config storage identifier</param>
        /// <returns>No content.</returns>
        [HttpDelete]
        [Route("{id:int}/Clear")]
        public IActionResult ClearStorageConfiguration(int id)
        {
            // Removes migrated files linked to this configuration and returns 204 with no body.
            _storageConfigurationService.ClearMigratedFilesByStorageId(id);

            return NoContent();
        }

        /// <summary>
        /// Deletes storage by id.
        /// </summary>
        /// <param name="id">Storage identifier.</param>
        /// <returns>True if storage was deleted otherwise false.</returns>
        [HttpDelete]
        [Route("")]
        public IActionResult DeleteStorageConfiguration([FromQuery] int id)
        {
            // Here the id comes from the query string, not the route, unlike the other single-item
            // actions.
            var result = _storageConfigurationService.DeleteStorageConfigurationById(id);
            return Ok(result);
        }

        /// <summary>
        /// Migrates storage from <paramref name="from"/> to <paramref name="to"/> storage id.
        /// </summary>
        /// <param name="from">Source storage id.</param>
        /// <param name="to">Destination storage id.</param>
        /// <returns>Migration info.</returns>
        [HttpPost]
        [Route("Migration")]
        public IActionResult MigrateStorage([FromQuery] int from, int to)
        {
            // Starts moving files from the source configuration to the destination and returns the
            // migration info the service reports.
            var result = _storageConfigurationService.MigrateStorageFiles(from, to);
            return Ok(result);
        }

        /// <summary>
        /// Gets storage migration status with id.
        /// </summary>
        /// <param name="id">Storage identifier.</param>
        /// <returns>Storage migration.</returns>
        [HttpGet]
        [Route("Migration/Status")]
        public IActionResult MigrateStorageStatus([FromQuery]int id)
        {
            // Polls the state of a migration by its id.
            var result = _storageConfigurationService.GetMigrationStorageFilesInfo(id);
            return Ok(result);
        }

        /// <summary>
        /// Cancels storage migration.
        /// </summary>
        /// <returns>No content.</returns>
        [HttpPost]
        [Route("Migration/Cancel")]
        public IActionResult CancelMigrateStorage([FromQuery]int id)
        {
            // Asks the service to stop the migration with this id and returns 204.
            _storageConfigurationService.CancelMigrationStorage(id);

            return NoContent();
        }
    }
}
