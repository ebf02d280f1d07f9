/*
 * Turns a link-creation message into one user-action record and saves it through the action
 * service. The action type is picked from the link's lifetime. The description comes from the
 * message settings service, using a key read once in the constructor. The link and its message
 * context go into the record's JSON payload.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Storage.Server.Common;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.UserActions.Entities;
using System;
using System.Collections.Generic;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Processing.Handlers;

public sealed class CreateLinkMessageHandler : IMessageHandler<CreateLinkMessage>
{
    private readonly ISettings _settings;
    private readonly IUserActionService _actionService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly string _key;

    public CreateLinkMessageHandler(ISettings settings, IUserActionService actionService, IMessageSettingsService messageSettingsService)
    {
        _settings = settings;
        _actionService = actionService;
        _messageSettingsService = messageSettingsService;

        // The key is resolved once here, so later settings changes do not reach an existing
        // handler instance.
        _key = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "key", "Notify.Create.Link");
    }

    public void Handle(CreateLinkMessage message)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        var user = message.User;
        var link = message.Link;

        // Type.
        var type = UserActionType.AddLink;

        // Lifetimes not listed below keep AddLink. TimeLimit maps to LinkCreateSoonEnds, and both
        // Hour and Unlimited map to LinkCreateNeverEnds.
        switch (link.LifeTime)
        {
            case Contracts.Entities.LinkLifeTimeType.TimeLimit:
                type = UserActionType.LinkCreateSoonEnds;
                break;
            
            case Contracts.Entities.LinkLifeTimeType.Hour:
            case Contracts.Entities.LinkLifeTimeType.Unlimited:
                type = UserActionType.LinkCreateNeverEnds;
                break;
        }

        // The interpolated text is passed as the default, together with the user's culture, which
        // is null when the message has no user.
        var description = _messageSettingsService.GetDefault(_key, $"Создана ссылка на объект типа: {link.EntityType}", user?.Culture);

        // With no user, UserId becomes -1 and CustomerId stays null, and the record is still
        // saved.
        var actionData = new UserActionData()
        {
            UserId = user?.Id ?? -1,
            Type = type,
            Date = DateTime.UtcNow,
            EntityId = link.EntityId,
            EntityType = link.EntityType,
            CustomerId = user?.CustomerId,
            Obj = new AddLinkUserActionJson() { Link = link, Context = message.Context, ContextLink = message.ContextLink, LinkDataModel = message.LinkDataModel, Name = message.Name },
            Description = description
        };

        var items = new List<UserActionData>();
        items.Add(actionData);

        _actionService.Save(items);
    }
}
