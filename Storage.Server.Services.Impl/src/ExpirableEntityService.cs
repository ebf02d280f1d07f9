/*
 * Dispatches an expired entity's lifetime record to the strategy registered for its entity type,
 * which then handles the entity by its id. The record's numeric EntityType is cast to EntityTypes,
 * and that enum value is the key into the strategy map.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl;

public sealed class ExpirableEntityService : IExpirableEntityService
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ExpirableEntityService"/> class.
	/// </summary>
	public ExpirableEntityService(ILoggerFactory loggerFactory)
	{
		_logger = loggerFactory.CreateLogger<ExpirableEntityService>();
	}

	/// <summary>
	/// See <see cref="IExpirableEntityService.ProcessExpired(EntityLifetime)"/>
	/// </summary>
	public void ProcessExpired(EntityLifetime lifetime)
	{
		// A null record is ignored without logging or throwing.
		if (lifetime == null)
		{
			return;
		}

		EntityTypes entityType = (EntityTypes)lifetime.EntityType;
		// An unmapped type, including a number with no named EntityTypes member, is logged as a
		// warning and the record is dropped without throwing.
		if (!_expiredEntityProcessStrategies.TryGetValue(entityType, out IEntityLifetimeStrategy strategy))
		{
			_logger.LogWarning("No lifetime strategy registered for EntityType={EntityType}, EntityId={EntityId}", entityType, lifetime.EntityId);
			return;
		}

		strategy.ProcessExpired(lifetime.EntityId);
	}

	private readonly ILogger _logger;
	private readonly Dictionary<EntityTypes, IEntityLifetimeStrategy> _expiredEntityProcessStrategies = new Dictionary<EntityTypes, IEntityLifetimeStrategy>();
}
