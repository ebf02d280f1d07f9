/*
 * Lets the caller list widgets and add or remove one by id through GET actions. Get maps the
 * repository's widgets for the caller to view models and marks a widget visible when its UserId
 * has a value. Add and Remove log the action with the id before changing the repository, and
 * return true once that call returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.Widgets;
using Storage.Server.Services.UserActions;
using System;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

[Obsolete("Delete", error: true)]
[Authorize]
[Route("api/v1/[controller]/[action]")]
public class WidgetsController : BaseController
{
    private readonly IWidgetRepository _widgetRepository;
    private readonly IUserActionService _actionService;

    public WidgetsController(IWidgetRepository widgetRepository, IUserActionService actionService)
    {
        _widgetRepository = widgetRepository;
        _actionService = actionService;
    }

    [HttpGet]
    public WidgetDataModel[] Get()
    {
        // Visibility follows UserId: a value such as 12 gives IsVisible true, and null gives
        // false.
        return _widgetRepository.Get(CurrentIdentity.User).Select(x => new WidgetDataModel()
        {
            Id = x.Id,
            Name = x.Name,
            Type = x.Type,
            IsVisible = x.UserId.HasValue
        }).ToArray();
    }

    [HttpGet]
    public bool Add(int id)
    {
        // The anonymous object gives the log a payload with a single id property.
        _actionService.LogUserActions(
            CurrentIdentity.UserId,
            UserActionType.WidgetAdd,
            new {id},
            "Добавил новый виджет");

        _widgetRepository.Add(CurrentIdentity.User, id);
        return true;
    }

    [HttpGet]
    public bool Remove(int id)
    {
        _actionService.LogUserActions(
            CurrentIdentity.UserId,
            UserActionType.DeleteWidget,
            new {id},
            "Удалил виджет");

        
        _widgetRepository.Remove(CurrentIdentity.User, id);
        return true;
    }
}
