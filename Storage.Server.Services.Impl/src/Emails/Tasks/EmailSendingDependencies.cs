/*
 * Holds the session provider, item loader, visitor, result writer and clock used to send email,
 * together with a logger. The logger is created from the factory under the EmailSendTask category.
 */
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal;

namespace Storage.Server.Services.Impl.Emails.Tasks
{
	/// <summary>
	/// Зависимости визитора задачи отправки.
	/// </summary>
	public sealed class EmailSendingDependencies
	{
		public ISessionProvider SessionProvider { get; }
		public EmailSendItemsLoader Loader { get; }
		public EmailSendingVisitor Visitor { get; }
		public EmailSendResultWriter ResultWriter { get; }
		public ISystemClock Clock { get; }
		public ILogger Logger { get; }

		public EmailSendingDependencies(ISessionProvider sessionProvider, EmailSendItemsLoader loader, EmailSendingVisitor visitor, EmailSendResultWriter resultWriter, ISystemClock clock, ILoggerFactory loggerFactory)
		{
			SessionProvider = sessionProvider;
			Loader = loader;
			Visitor = visitor;
			ResultWriter = resultWriter;
			Clock = clock;
			// The category is EmailSendTask, not this class, so entries written through Logger are
			// grouped under the send task.
			Logger = loggerFactory.CreateLogger<EmailSendTask>();
		}
	}
}
