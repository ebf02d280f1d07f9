/*
 * Base data contract for notifications; subclasses such as CommandErrorNotification override the
 * virtual NotificationType to fix their kind.
 */
using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Chat
{
	[DataContract]
	public class Notification
	{
		[DataMember]
		public virtual NotificationType NotificationType { get; set; }
	}
}
