using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;
/// <summary>
/// Запрет в политике запрета
/// </summary>
public sealed class ProhibitingPolicyRule
{
    /// <summary>
    /// Id политики запрета
    /// </summary>
    public long PolicyId { get; set; }

    /// <summary>
    /// Id модуля, к которому запрещают доступ
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Иконка модуля, к которому запрещают доступ
    /// </summary>
    public string ModuleIconUrl =>
        Module switch
        {
            Modules.Mail => "/source/modules/icon-mail.svg",
            Modules.Calendar => "/source/modules/icon-calendar.svg",
            Modules.Disk => "/source/modules/icon-disk.svg",
            Modules.Admin => "/source/modules/icon-admin.svg",
            Modules.Draw => "/source/modules/icon-draw.svg",
            Modules.Payments => "/source/modules/icon-payments.svg",
            Modules.Contacts => "/source/modules/icon-contacts.svg",
            Modules.Team => "/source/modules/icon-team.svg",
            Modules.Projects => "/source/modules/icon-projects.svg",
            Modules.Pages => "/source/modules/icon-pages.svg",
            Modules.Forms => "/source/modules/icon-forms.svg"
        };

    /// <summary>
    /// Тип сущности, к которой запрещают доступ
    /// </summary>
    public EntityTypes? EntityType { get; set; }

    /// <summary>
    /// Запрещенное действие над сущностью в модуле
    /// </summary>
    public int ActionType { get; set; }

    /// <summary>
    /// JSON-параметры конкретного запрета.
    /// </summary>
    public string RuleParamsJson { get; set; }

    /// <summary>
    /// Типизированные параметры конкретного запрета.
    /// </summary>
    public List<ModuleActionEntityParam> RuleParams
    {
        // The stored JSON is the only backing state. Every read deserializes a new list, so
        // changes to the returned list are lost unless it is assigned back through the setter.
        get
        {
            if (string.IsNullOrWhiteSpace(this.RuleParamsJson))
            {
                return new List<ModuleActionEntityParam>();
            }

            // Malformed JSON and a JSON null both yield an empty list instead of an exception, so
            // a bad stored value reads the same as a rule with no parameters.
            try
            {
                return JsonConvert.DeserializeObject<List<ModuleActionEntityParam>>(this.RuleParamsJson) ?? new List<ModuleActionEntityParam>();
            }
            catch (JsonException)
            {
                return new List<ModuleActionEntityParam>();
            }
        }
        // Assigning null stores the JSON text "null", which the getter later reads back as an
        // empty list.
        set
        {
            this.RuleParamsJson = JsonConvert.SerializeObject(value);
        }
    }
}
