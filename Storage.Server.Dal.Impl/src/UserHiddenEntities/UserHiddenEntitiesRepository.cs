using Storage.Server.Contracts;
using Storage.Server.Contracts.UserHiddenEntity;
using Storage.Server.Dal.UserHiddenEntities;

namespace Storage.Server.Dal.Impl.UserHiddenEntities;

public sealed partial class UserHiddenEntitiesRepository : IUserHiddenEntitiesRepository
{
}
