using Storage.Dal.Postgre.Impl;
using Storage.Server.Dal.Chats;

namespace Storage.Dal.Postgre.Impl.Chats;

public sealed partial class ChatLocationRepository : IChatLocationRepository
{
}
