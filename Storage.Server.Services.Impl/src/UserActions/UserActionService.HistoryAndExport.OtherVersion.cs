/*
 * Serves user action history: paged history for one document or directory, a CSV export, action
 * type lookup, bulk saving of externally reported actions, and a customer's export schedule
 * status. History and export both build a UserActionRequest, read through the repository and the
 * shared List method, then map each record into a view or export row in the user's culture. An
 * empty or "ru" culture selects Russian texts. SaveExternal writes action types, then actions,
 * then descriptions, since descriptions take the Id of their action read back after the action
 * save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using UserActionData = Storage.Server.Dal.UserActions.Entities.UserActionData;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class UserActionService : IUserActionService, IDisposable
{
    public GetUserActionsPagesResponse HistoryViewList(long id, Contracts.Models.User user, EntityTypes type,
        int count, int offset)
    {
        ArgumentNullException.ThrowIfNull(user);

        var request = new UserActionRequest
        {
            EntityIds = new List<long>
            {
                id
            },
            Culture = user.Culture,
            // A zero count or offset means none was given, so a request without them still gets
            // the whole history.
            Size = count > 0 ? count : null,
            Offset = offset > 0 ? offset : null
        };

        // Document history also covers Link entities and uses the document action set; any type
        // other than Document or Directory leaves entity and action type filters unset.
        if (type == EntityTypes.Document)
        {
            request.EntityTypes = new List<int>
            {
                (int)EntityTypes.Document,
                (int)EntityTypes.Link
            };

            request.ActionTypes = _documentHistoryTypeActions;
        }
        else if (type == EntityTypes.Directory)
        {
            request.EntityTypes = new List<int>
            {
                (int)EntityTypes.Directory
            };

            // A new list is built here so that AddRange does not grow the shared document action
            // list, giving directories the union of document and directory actions.
            request.ActionTypes = new List<int>();
            request.ActionTypes.AddRange(_documentHistoryTypeActions);
            request.ActionTypes.AddRange(_directoryHistoryTypeActions);
        }

        var response = new GetUserActionsPagesResponse
        {
            TotalCount = _userActionRepository.Count(request)
        };

        // The count is taken first so an empty history skips the list query and returns no Items.
        if (response.TotalCount <= 0)
        {
            return response;
        }

        var actions = List(request);
        response.Items = actions.Select(data => MapActionToView(data, user.Culture)).ToList();

        return response;
    }

    public UserActionExportFile Export(BasePagedRequest request, Contracts.Models.User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        // The header's column order must match the row format below; a null, blank or "ru" culture
        // selects the Russian header.
        var builder = new StringBuilder(string.IsNullOrWhiteSpace(user.Culture) || user.Culture == "ru"
            ? "IP-адрес;Браузер;Платформа;Дата;Пользователь;Почта;Логин;Страница;Действие;Старое значение;Новое значение;Тип действия;Тип объекта;Продукт;Модуль;ID действия;ID объекта"
            : "IP-address;Browser;Platform;Date;User;Email;Login;Page;Action;Old value;New value;Action type;Object type;Product;Module;actionID;Object ID");
        builder.AppendLine();

        // The export is limited to the customers the user's roles allow, and Size caps it at 1000
        // rows.
        var availableSystems = _customersService.SuccessCustomers(user.Roles).ToList();
        var userActionRequest = GetUserActionRequest(request, availableSystems);
        userActionRequest.Culture = user.Culture;
        userActionRequest.Size = 1000;
        request.Offset = 0;

        var data = List(userActionRequest)
            .Select((data) => MapExport(data, user.Culture)).ToList();

        for (var i = 0; i < data.Count; i++)
        {
            var item = data[i];
            // Each row writes the date as dd.MM.yyyy HH:mm:ss, localizes the entity type name, and
            // puts the service-wide product value in every row.
            builder.AppendLine(
                $"{item.Ip};{item.Browser};{item.Os};{item.Date:dd.MM.yyyy HH:mm:ss};{item.User};{item.Email};{item.Login};{item.Page};{item.Description};{item.OldValue};{item.NewValue};{item.TypeName};{UserActionsHelper.EntityTypeName(item.EntityType, user.Culture)};{_product};{item.System};{item.Id};{item.ObjectId}");
        }

        return GetExportFile(builder, user.Culture);
    }

    /// <summary>
    /// Names the file with a localized title, the current local time and a .csv suffix, and wraps
    /// the UTF-8 bytes in a MemoryStream whose position starts at zero.
    /// </summary>
    private UserActionExportFile GetExportFile(StringBuilder builder, string culture)
    {
        var name = string.IsNullOrWhiteSpace(culture) || culture == "ru"
            ? "Активность пользователей"
            : "User activity";

        return new UserActionExportFile
        {
            Name = name + " " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ".csv",
            Stream = new MemoryStream(Encoding.UTF8.GetBytes(builder.ToString()))
        };
    }

    public int Count(UserActionRequest request)
    {
        return _userActionRepository.Count(request);
    }

    public List<UserActionTypeInfo> ListOfUserActionTypes(int count, int offset, string? query, string? culture)
    {
        // An absent culture falls back to "ru", matching the default used by the export texts.
        if (string.IsNullOrWhiteSpace(culture))
        {
            culture = "ru";
        }

        return _userActionRepository.GetActionTypes(count, offset, query, culture);
    }

    public void SaveExternal(List<ExternalUserAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        var types = new Dictionary<string, List<UserActionTypeInfo>>(actions.Count);
        var dataItems = new List<Tuple<UserActionData, List<UserActionDescription>>>();

        foreach (var action in actions)
        {
            // Only the first action carrying a given event code with non-empty details defines
            // that code's types, one per detail with its culture, title and system; later actions
            // with the same code add no types.
            if (!types.ContainsKey(action.EventCode) && action.Details.FastAny())
                types.Add(action.EventCode, action.Details.Select((x) => new UserActionTypeInfo
                {
                    TypeCode = action.EventCode,
                    Culture = x.Culture,
                    Name = x.Title,
                    System = x.System
                }).ToList());

            // External actions have no entity, so they are stored with EntityType None and type
            // HashValue, identified by their event code; a missing UserId becomes 0.
            var dataItem = new UserActionData()
            {
                Date = action.Timestamp,
                EntityType = EntityTypes.None,
                Type = UserActionType.HashValue,
                TypeCode = action.EventCode,
                UserName = action.User,
                UserId = action.UserId.GetValueOrDefault(),
                CustomerId = action.CustomerId,
                Obj = new UserActionJsonBase
                {
                    Context = new ApiContext
                    {
                        Ip = action.Ip,
                        UserAgent = action.UserAgent
                    }
                }
            };

            // The stored Json holds only the request context, that is IP and user agent.
            dataItem.Json = JsonConvert.SerializeObject(dataItem.Obj);
            dataItems.Add(new Tuple<UserActionData, List<UserActionDescription>>(dataItem, action.Details.Select((x => new UserActionDescription { Culture = x.Culture, Description = x.Description })).ToList()));
        }

        // Сохраняем типы действий
        var userActionTypes = types.Values.SelectMany((x) => x).ToList();
        // Type saving is skipped when no action had details.
        if (userActionTypes.FastAny())
            _userActionRepository.SaveActionTypes(userActionTypes);

        // Сохраняем действия
        var actionsToSave = dataItems.Select((x) => x.Item1).ToList();
        _userActionRepository.Save(actionsToSave);

        // Проставляем id историям действий для описаний
        foreach (var tuple in dataItems)
        {
            foreach (var userActionDescription in tuple.Item2)
            {
                // Each description takes the Id of its action as read after Save, which is why
                // descriptions are saved last.
                userActionDescription.ActionId = tuple.Item1.Id;
            }
        }
        // Сохраняем описания
        _userActionRepository.SaveDescriptions(dataItems.SelectMany((x) => x.Item2).ToList());
    }

    public void ChangeExportScheduleStatus(int customerId, ActionExportStatus status)
    {
        // Creates a schedule with the given status when the customer has none; otherwise updates
        // the existing one.
        var schedule = _userActionRepository.GetSchedule(customerId);

        if (schedule == null)
        {
            _userActionRepository.SaveSchedule(customerId, status);
            return;
        }

        schedule.Status = status;
        _userActionRepository.UpdateSchedule(schedule);
    }
}
