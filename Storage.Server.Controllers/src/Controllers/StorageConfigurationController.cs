/*
 * Admin endpoints that manage storage configurations for authorized users with the
 * "settings.storage.management" permission. Every action delegates to
 * IStorageConfigurationService. Add, validate and update check their body first and throw
 * ApiException with BadRequest and a StorageApiStatusCode value. Only the Fs and S3 types pass.
 * The migration region starts, polls and cancels moving files between two configurations.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Files;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Files.Dto;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [RequiresPermission("settings.storage.management")]
    [Route("api/v1/[controller]")]
    public sealed class StorageConfigurationController : BaseController
    {
        #region .ctor

        /// <summary>
        /// Keeps the configuration service for every action, together with the external storage
        /// factory.
        /// </summary>
        public StorageConfigurationController(IStorageConfigurationService storageConfigurationService, IExternalStorageFactory externalStorageFactory)
        {
            _storageConfigurationService = storageConfigurationService;
            _externalStorageFactory = externalStorageFactory;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Добавление конфигурации
        /// </summary>
        [HttpPost]
        [Route("")]
        public IActionResult AddConfiguration([FromBody] AddStorageConfigurationDto newStorageConfiguration)
        {
            // A missing or unreadable body binds as null and is rejected here.
            if (newStorageConfiguration == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.NewStorageConfigurationSettingsNull, "New storage configuration settings is null.");
            }
            // Accepts only Fs and S3. An unknown type reuses the
            // NewStorageConfigurationSettingsNull code, so only the message tells it apart from a
            // null body.
            if (!(newStorageConfiguration.Type == StorageConfigurationType.Fs || newStorageConfiguration.Type == StorageConfigurationType.S3))
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.NewStorageConfigurationSettingsNull, "Unknown storage type");
            }
            
            
            // When validation fails, its result is attached to the exception, so the client sees
            // what failed.
            var validateConfigurationResult = _storageConfigurationService.ValidateConfiguration(newStorageConfiguration);
            if (!validateConfigurationResult.Success)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.ValidateError, "Validation error.", validateConfigurationResult);
            }
            
            var result = _storageConfigurationService.AddConfiguration(newStorageConfiguration, CurrentUser.Id);
            return Ok(result);
        }
        
        /// <summary>
        /// Валидация конфигурации
        /// </summary>
        [HttpPost]
        [Route("Validate")]
        public IActionResult ValidateConfiguration([FromBody] AddStorageConfigurationDto storageConfiguration)
        {
            // Has the same null and type gate as AddConfiguration, but the validation result is
            // returned with 200 even when it fails.
            if (storageConfiguration == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.NewStorageConfigurationSettingsNull, "Storage configuration settings is null.");
            }
            if (!(storageConfiguration.Type == StorageConfigurationType.Fs || storageConfiguration.Type == StorageConfigurationType.S3))
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.NewStorageConfigurationSettingsNull, "Unknown storage type");
            }
            
            
            var validateConfigurationResult = _storageConfigurationService.ValidateConfiguration(storageConfiguration);
            return Ok(validateConfigurationResult);
        }

        /// <summary>
        /// Получение всех конфигураций.
        /// </summary>
        [HttpGet]
        [Route("")]
        public IActionResult GetAllConfigurations([FromQuery] string name, [FromQuery] int sort)
        {
            // sort is cast to the enum without a range check, and a missing sort query becomes 0.
            var request = new StorageConfigurationRequest()
            {
                LikeName = name,
                SortMode = (Contracts.SortMode)sort,
            };

            var result = _storageConfigurationService.GetAllConfigurations(request);
            return Ok(result);
        }
        
        /// <summary>
        /// Получение конфигурации по id
        /// </summary>
        [HttpGet]
        [Route("{id:int}")]
        public IActionResult GetConfiguration(int id)
        {
            // Whatever the service returns for the id, null included, is passed straight to Ok.
            var result = _storageConfigurationService.GetStorageConfigurationById(id);
            return Ok(result);
        }

        /// <summary>
        /// Обновление конфигурации
        /// </summary>
        [HttpPut]
        [Route("{id:int}")]
        public IActionResult UpdateConfiguration(int id, [FromBody] UpdateStorageConfigurationDto updatedStorageConfiguration)
        {
            if (updatedStorageConfiguration == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.NewStorageConfigurationSettingsNull, "New storage configuration settings is null.");
            }

            // An unknown id ends in 400 with StorageNotFound. OwnerId is then copied from the
            // stored configuration, so the body cannot change it.
            var currentStorage = _storageConfigurationService.GetStorageConfigurationById(id)
                ?? throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.StorageNotFound,"Storage was not found.");
            updatedStorageConfiguration.OwnerId = currentStorage.OwnerId;
            var changedFields = currentStorage.GetChangedFields(updatedStorageConfiguration);
            // Changing the type or either settings block is refused while the storage has files.
            // Validation is reached only after this check.
            if(changedFields.Contains(nameof(currentStorage.Type))||changedFields.Contains(nameof(currentStorage.FsConfigurationSettings))||changedFields.Contains(nameof(currentStorage.S3ConfigurationSettings)))
            {
                if (currentStorage.HaveFiles)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.StorageContainsFiles, "Storage contains files.");
                }
            }
            var validateConfigurationResult = _storageConfigurationService.ValidateConfiguration(updatedStorageConfiguration);
            if (!validateConfigurationResult.Success)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)StorageApiStatusCode.ValidateError, "Validation error.", validateConfigurationResult);
            }
            var result = _storageConfigurationService.UpdateConfiguration(id, updatedStorageConfiguration);
            return Ok(result);
        }

        /// <summary>
        /// Включение или отключение конфигурации
        /// </summary>
        [HttpPut]
        [Route("{id:int}/Enabled")]
        public IActionResult DisableStorageConfiguration(int id, [FromQuery] bool value)
        {
            // value true enables the configuration and false disables it, despite the action name.
            var result = _storageConfigurationService.SetStorageConfigurationEnabledState(id, value);
            return Ok(result);
        }

        /// <summary>
        /// Очистить мигрированные файлы с данной конфигурацией
        /// </summary>
        [HttpDelete]
        [Route("{id:int}/Clear")]
        public IActionResult ClearStorageConfiguration(int id)
        {
            // Removes migrated files tied to this configuration and returns 204.
            _storageConfigurationService.ClearMigratedFilesByStorageId(id);
            return NoContent();
        }

        /// <summary>
        /// Удаление конфигурации
        /// </summary>
        [HttpDelete]
        [Route("")]
        public IActionResult DeleteStorageConfiguration([FromQuery] int id)
        {
            // The id comes from the query string here, not the route.
            var result = _storageConfigurationService.DeleteStorageConfigurationById(id);
            return Ok(result);
        }
        #endregion

        #region Migration from one storage to another
        /// <summary>
        /// Миграция файлов с одного хранилища на другое.
        /// </summary>
        [HttpPost]
        [Route("Migration")]
        public IActionResult MigrateStorage([FromQuery] int from, int to)
        {
            // Starts the file migration from one configuration to the other and returns the
            // initial migration info.
            StorageMigrationInfoDto result = _storageConfigurationService.MigrateStorageFiles(from, to);
            return Ok(result);
        }

        /// <summary>
        /// Получение статуса миграции файлов между двумя хранилищами.
        /// </summary>
        [HttpGet]
        [Route("Migration/Status")]
        public IActionResult MigrateStorageStatus([FromQuery] int id)
        {
            // Reports progress for the migration with this id.
            StorageMigrationInfoDto result = _storageConfigurationService.GetMigrationStorageFilesInfo(id);
            return Ok(result);
        }

        /// <summary>
        /// Остановка миграции между хранилищами.
        /// </summary>
        [HttpPost]
        [Route("Migration/Cancel")]
        public IActionResult CancelMigrateStorage([FromQuery] int id)
        {
            // Stops the migration with this id and returns 204.
            _storageConfigurationService.CancelMigrationStorage(id);
            return NoContent();
        }
        #endregion

        #region private fields

        private readonly IStorageConfigurationService _storageConfigurationService;
        private readonly IExternalStorageFactory _externalStorageFactory;


        #endregion
    }
}
