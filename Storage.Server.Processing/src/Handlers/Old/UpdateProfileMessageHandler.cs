/*
 * Reacts to a profile update by loading the user's contact and publishing an
 * IndexingContactMessage for it, so indexing is handed off as a separate message rather than done
 * here.
 */
using System.Collections.Generic;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Contacts;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.Old
{
    [MessageRealization("UpdateProfile", "Сохраняет профиль пользователя")]
    public sealed class UpdateProfileMessageHandler : IMessageHandler<UpdateProfileMessage>
    {
        private readonly IBusManager _busManager;
        private readonly IContactRepository _contactRepository;

        public UpdateProfileMessageHandler(IBusManager busManager, IContactRepository contactRepository)
        {
            _busManager = busManager;
            _contactRepository = contactRepository;
        }

        public void Handle(UpdateProfileMessage message)
        {
            // A user without ContactId looks up id 0 via GetValueOrDefault. When no contact is
            // found, nothing is published and the message is simply consumed.
            var contact = _contactRepository.Get(message.User.ContactId.GetValueOrDefault());
            if (contact != null)
            {
                _busManager.Publish(new IndexingContactMessage { Contacts = new List<Contact> { contact }});
            }
        }
    }
}
