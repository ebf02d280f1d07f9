using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using System.Collections.Generic;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

/// <summary>
/// Описывает список доступных действий в модулях системы
/// для элемента установки запрета политики 
/// </summary>

public sealed class ProhibitingPolicyModule
{
    /// <summary>
    /// Модуль системы
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Actions - действия модуля, к которым можно применить запрет
    /// </summary>
    public List<ModuleAction> Actions { get; set; }
}
