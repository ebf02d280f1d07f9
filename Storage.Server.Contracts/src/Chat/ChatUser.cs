/*
 * Chat member for a single user, adding an image file info id and a session status; MemberType is
 * fixed to User, as ChatGroup fixes it to Group.
 */
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
   public class ChatUser : Chat.Entities.ChatMember, IIdentifyed 
   {
      [DataMember]
      public long ImageFileInfoId { get; set; }
      [DataMember]
      public ChatMemberType MemberType
      {
         get { return ChatMemberType.User; }
      }
      public ChatSerializationType SerializationType { get; set; }

      [DataMember]
      public ChatSessionStatus Status { get; set; }
   }
}
