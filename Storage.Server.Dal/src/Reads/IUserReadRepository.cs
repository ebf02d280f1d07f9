/*
 * Declares read marks that link users to entities of a type: add, remove with or without a user
 * id, and reads by user.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Reads;

public interface IUserReadRepository
{
    void Add(long id,  long userId, EntityTypes type);

    void Remove(long id,  long userId, EntityTypes type);

    void Remove(long id,  EntityTypes type);

    List<UserRead> Get(long userId,  EntityTypes type);

    List<UserRead> Get(long userId);
}
