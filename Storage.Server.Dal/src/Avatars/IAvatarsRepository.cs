/*
 * Declares avatar storage where avatar data and its relations are added separately, each returning
 * a long id, and relations and avatars are removed separately; reads go by id, external id, user,
 * contact, or ids paired with an AvatarType.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Users;
using AvatarEntity = Storage.Server.Contracts.V2.Users.AvatarEntity;

namespace Storage.Server.Dal.Avatars;

public interface IAvatarsRepository
{
    long Add(AvatarsData data);
    long AddRelation(AvatarsDataRelation data);
    void DeleteRelation(PersistAvatarEntity data);
    void DeleteAvatars(IEnumerable<long> ids);
    AvatarEntity Get(long id);
    AvatarEntity GetByExternalId(string externalId);
    AvatarEntity GetByUser(long id);
    AvatarEntity GetByContact(long id);
    AvatarEntity GetEntity(long id, AvatarType avatarType);
    IEnumerable<AvatarEntity> GetEntities(long id, AvatarType avatarType);
    IEnumerable<AvatarEntity> GetEntities(IEnumerable<long> ids, AvatarType avatarType);
    IEnumerable<AvatarEntity> GetByContact(IEnumerable<long> ids);
}
