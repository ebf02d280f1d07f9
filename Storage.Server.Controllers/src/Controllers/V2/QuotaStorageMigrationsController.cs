/*
 * Serves HTTP endpoints that list, inspect, cancel and restart quota storage migration processes,
 * which are kept as tasks in the task repository. Every endpoint that takes a process id first
 * calls RequireProcess: it loads the task, confirms its type, reads the customer from the task
 * JSON and checks the caller's access to that customer. Process tasks are parents of per-user
 * tasks, and user tasks are parents of per-file tasks, and these children are read page by page
 * through GetMigrationChildren. Byte counters on the tasks are turned into a progress percentage
 * by CalculatePercent.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.UserQuotas;
using Storage.Server.Services.Customers;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Common.Consts;

namespace Storage.Server.Controllers.Controllers.V2
{
	/// <summary>Квоты: прогресс и управление массовой миграцией файлов пользователей.</summary>
	[Authorize]
	[Route("api/v2/quota-storage-migrations")]
	public sealed class QuotaStorageMigrationsController : BaseControllerV2
	{
		private readonly ITaskRepository _tasks;
		private readonly ICustomerScopeAccessService _scope;
		private readonly IUserQuotaService _quotas;

		public QuotaStorageMigrationsController(
			ITaskRepository tasks,
			ICustomerScopeAccessService scope,
			IUserQuotaService quotas
		)
		{
			_tasks = tasks;
			_scope = scope;
			_quotas = quotas;
		}

		/// <summary>Список процессов миграции. Для глобального администратора можно не указывать customerId.</summary>
		[HttpGet]
		[RequiresPermission("users.quota.read")]
		public IActionResult List(
			[FromQuery] int customerId,
			[FromQuery] long beforeId = 0,
			[FromQuery] int limit = 20
		)
		{
			// A customerId of 0 (the default when the query omits it) requires global access
			// rather than access to one customer.
			RequireCustomer(customerId);
			// With hasSummary true, MapProcess uses the counters stored on each process task, so
			// listing costs no summary queries per row.
			var groups = _tasks.GetQuotaMigrationProcesses( customerId, beforeId, limit )
				.Select( x => MapProcess( x, true ) ).ToArray();
			return Ok( groups );
		}

		/// <summary>Совокупный прогресс процесса массового переноса.</summary>
		[HttpGet( "{id:long}" )]
		[RequiresPermission("users.quota.read")]
		public IActionResult Get( long id )
		{
			// Uses the default hasSummary of false, so the single-process view computes user and
			// file totals from live summary queries.
			return Ok( MapProcess( RequireProcess( id ) ) );
		}

		/// <summary>Список пользователей выбранного процесса с агрегированной статистикой.</summary>
		[HttpGet( "{id:long}/users" )]
		[RequiresPermission("users.quota.read")]
		public IActionResult Users(
			long id,
			[FromQuery] long afterId = 0,
			[FromQuery] int limit = 50,
			[FromQuery] bool errorsOnly = false
		)
		{
			RequireProcess( id );
			// The type filter runs after the repository applies limit, so a page may hold fewer
			// than limit rows if other child types come back.
			var users = _tasks.GetMigrationChildren( id, afterId, limit, errorsOnly )
				.Where( x => x.Type == UserTaskType.MigrateQuotaUser )
				.Select( x => new QuotaStorageMigrationUserModel
				{
					TaskId = x.Id,
					UserId = x.UserId,
					Status = x.Status,
					Percent = CalculatePercent( x.Status, x.MigrationTotalBytes, x.MigrationDoneBytes ),
					FileCount = x.MigrationFiles,
					ErrorCount = x.MigrationErrors,
					TotalBytes = x.MigrationTotalBytes,
					DoneBytes = x.MigrationDoneBytes
				} ).ToArray();
			return Ok( users );
		}

		/// <summary>Файлы выбранного пользователя внутри процесса массовой миграции.</summary>
		[HttpGet( "{id:long}/users/{userTaskId:long}/files" )]
		[RequiresPermission("users.quota.read")]
		public IActionResult Files(
			long id,
			long userTaskId,
			[FromQuery] long afterId = 0,
			[FromQuery] int limit = 50,
			[FromQuery] bool errorsOnly = false
		)
		{
			RequireProcess( id );
			// Access was checked only for process id, so the parent check ties the user task to
			// that checked process, and any mismatch is reported as not found.
			var userTask = _tasks.Get( userTaskId );
			if( userTask == null || userTask.ParentId != id || userTask.Type != UserTaskType.MigrateQuotaUser )
				throw NotFound();
			var files = _tasks.GetMigrationChildren( userTaskId, afterId, limit, errorsOnly )
				.Where( x => x.Type == UserTaskType.MigrateFile )
				.Select( x =>
				{
					// Name, size and storage ids are read from each file task's JSON payload
					// rather than from task columns.
					var d = JsonConvert.DeserializeObject<MigrateFileMessage>( x.Json );
					// The task message is exposed as Error only for Error or DoneWithWarnings;
					// other statuses return null.
					return new QuotaStorageMigrationFileModel
					{
						TaskId = x.Id,
						FileId = d.FileId,
						Name = d.FileName,
						Size = d.Size,
						SourceStorageId = d.SourceStorageId,
						TargetStorageId = d.TargetStorageId,
						Status = x.Status,
						Error = x.Status == UserTaskStatus.Error || x.Status == UserTaskStatus.DoneWithWarnings ? x.Message : null
					};
				} ).ToArray();
			return Ok( files );
		}

		/// <summary>Отменить необработанные задачи пользователей и файлов в процессе.</summary>
		[HttpPost( "{id:long}/cancel" )]
		[RequiresPermission("users.quota.management")]
		public IActionResult Cancel( long id )
		{
			RequireProcess( id );
			_tasks.CancelMigrationProcess( id );
			return Ok();
		}

		/// <summary>Перезапустить миграцию хранилища для квоты процесса.</summary>
		[HttpPost( "{id:long}/resume" )]
		[RequiresPermission("users.quota.management")]
		public IActionResult Resume( long id )
		{
			// The restart reuses the quota id and optional single user id saved in the process
			// data and returns the id produced by RestartStorageMigration.
			var data = JsonConvert.DeserializeObject<QuotaStorageMigrationData>( RequireProcess( id ).Json );
			return Ok( new IdResult<long>( _quotas.RestartStorageMigration(
				data.QuotaId,
				data.SingleUserId
			) ) );
		}

		#region private methods

		private QuotaStorageMigrationProcessModel MapProcess( UserTask task, bool hasSummary = false )
		{
			var data = JsonConvert.DeserializeObject<QuotaStorageMigrationData>( task.Json );
			// The summaries stay null when hasSummary is true, and every later use of users or
			// files sits behind the same hasSummary check.
			var users = hasSummary ? null : _tasks.GetMigrationChildSummary( task.Id );
			var files = hasSummary ? null : _tasks.GetMigrationProcessFileSummary( task.Id );
			// In live mode the error count adds user-level and file-level errors.
			var userCount = hasSummary ? task.MigrationUsers : users.Total;
			var totalBytes = hasSummary ? task.MigrationTotalBytes : files.TotalBytes;
			var doneBytes = hasSummary ? task.MigrationDoneBytes : files.DoneBytes;
			return new QuotaStorageMigrationProcessModel
			{
				Id = task.Id,
				QuotaId = data.QuotaId,
				SourceStorageId = data.SourceStorageId,
				TargetStorageId = data.TargetStorageId,
				Status = task.Status,
				Percent = CalculatePercent( task.Status, totalBytes, doneBytes ),
				UserCount = userCount,
				FileCount = hasSummary ? task.MigrationFiles : files.Total,
				ErrorCount = hasSummary ? task.MigrationErrors : files.Errors + users.Errors,
				TotalBytes = totalBytes,
				DoneBytes = doneBytes
			};
		}

		/// <summary>
		/// Done always gives 100, and any other status is capped at 99. For example, 999 of 1000
		/// bytes gives 99.9, which is capped to 99. Likewise 1 of 3 gives 33.33, and a total of 0
		/// gives 0 instead of dividing by zero.
		/// </summary>
		private static double CalculatePercent( UserTaskStatus status, long totalBytes, long doneBytes )
		{
			if( status == UserTaskStatus.Done ) return 100;
			if( totalBytes <= 0 ) return 0;
			return Math.Min( 99, Math.Round( doneBytes * 100.0 / totalBytes, 2 ) );
		}

		private UserTask RequireProcess( long id )
		{
			var task = _tasks.Get( id );
			// A task of any other type is treated the same as a missing one.
			if( task == null || task.Type != UserTaskType.MigrateQuotaStorage )
				throw NotFound();
			var data = JsonConvert.DeserializeObject<QuotaStorageMigrationData>( task.Json );
			// Access is checked against the customer stored with the process, not one supplied by
			// the request.
			RequireCustomer( data.CustomerId );
			return task;
		}

		private void RequireCustomer( int customerId )
		{
			var allowed = customerId == 0
				? _scope.HasGlobalAccess( CurrentUser )
				: _scope.HasAccess( CurrentUser, customerId );
			if( !allowed )
				throw new ApiException( ApiStatusCode.NotAcceptable, 51006, "NoRights" );
		}

		/// <summary>
		/// Returns the exception instead of throwing it, so callers write throw NotFound().
		/// </summary>
		private static ApiException NotFound()
		{
			return new ApiException( ApiStatusCode.NotFound, 51001, "ObjectNotFound" );
		}

		#endregion
	}
}
