/*
 * Lists a user's widgets and adds or removes one by int widget id.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Widgets.Entities;

namespace Storage.Server.Dal.Widgets;

public interface IWidgetRepository
{
    List<Widget> Get(User user);

    void Add(User user, int widgetId);

    void Remove(User user, int widgetId);
}
