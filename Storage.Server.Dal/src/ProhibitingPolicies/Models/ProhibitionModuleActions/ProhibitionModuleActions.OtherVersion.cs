using Storage.Server.Contracts;
using Storage.Server.Contracts.ProhibitingPolicies;
using System.Collections.Generic;

namespace Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

/// <summary>
/// Модуль действий по запрещению
/// </summary>
public sealed class ModuleAction
{
    /// <summary>
    /// Код действия
    /// </summary>
    public int ActionCode { get; init; }

    /// <inheritdoc cref="ModuleActionEntity"/>
    public List<ModuleActionEntity> Entities { get; init; }
}

/// <summary>
/// Коллекция доступных сущностей для запрещения
/// </summary>
public sealed class ModuleActionEntity
{
    /// <summary>
    /// Тип сущности, на которую можно назначить запрет
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Список параметров, которые добавляются к действию для сущности.
    /// </summary>
    public List<ModuleActionEntityParam> Params { get; set; }
}

/// <summary>
/// Параметр запрета, добавляемый к действию для сущности.
/// </summary>
public sealed class ModuleActionEntityParam
{
    /// <summary>
    /// Тип параметра запрета.
    /// </summary>
    public ProhibitionParamTypes ParamType { get; set; }

    /// <summary>
    /// Тип элемента ввода значения запрета.
    /// </summary>
    public ProhibitingParamInputTypes InputType { get; set; }

    /// <summary>
    /// Значение параметра, если его варианты уже определены.
    /// </summary>
    public object Value { get; set; }
}
