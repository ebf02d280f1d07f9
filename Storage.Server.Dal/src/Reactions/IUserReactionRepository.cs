/*
 * Declares user reactions on entities: adding and removing by entity ids, user and entity type,
 * clearing by user, reads by user, and reaction counters for a set of entities.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Reactions;

public interface IUserReactionRepository
{
	void Add(long[] ids, long userId, EntityTypes entityType, int type);
	void Remove(long[] ids, long userId, EntityTypes entityType);
	void Remove(List<long> ids, EntityTypes entityType);
	void RemoveAll(long userId);
	void RemoveAll(long userId, EntityTypes entityType);
	List<UserReaction> Get(long userId, EntityTypes entityType, long? entityId);
	List<UserReaction> Get(long userId);
	List<UserReactionCounter> GetMetrics(List<long> entityIds, EntityTypes entityType);
}
