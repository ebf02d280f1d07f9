/*
 * Stores one prohibition rule of a policy: the module, an optional entity type, an action code and
 * parameters kept as a JSON string. The icon path is computed from the module. RuleParams gives a
 * typed view over RuleParamsJson, and its getter and setter read and write that same string.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

public sealed class ProhibitingPolicyRule
{
    public long PolicyId { get; set; }

    public Modules Module { get; set; }

    /// <summary>
    /// Maps each listed module to a fixed icon path. Any other module value throws
    /// SwitchExpressionException, so a new module needs its own arm here.
    /// </summary>
    public string ModuleIconUrl =>
        Module switch
        {
            Modules.Mail => "/source/modules/icon-mail.svg",
            Modules.Calendar => "/source/modules/icon-calendar.svg",
            Modules.Drive => "/source/modules/icon-disk.svg",
            Modules.Administrator => "/source/modules/icon-admin.svg",
            Modules.Doc => "/source/modules/icon-draw.svg",
            Modules.Payment => "/source/modules/icon-payments.svg",
            Modules.Contacts => "/source/modules/icon-contacts.svg",
            Modules.Team => "/source/modules/icon-team.svg",
            Modules.Projects => "/source/modules/icon-projects.svg",
            Modules.Pages => "/source/modules/icon-pages.svg",
            Modules.Forms => "/source/modules/icon-forms.svg",
            _ => throw new SwitchExpressionException(Module)
        };

    public EntityTypes? EntityType { get; set; }

    public int ActionType { get; set; }

    public string RuleParamsJson { get; set; }

    /// <summary>
    /// The getter never returns null: blank text, a JSON null literal or malformed JSON each give
    /// an empty list. Every read parses the string again, so editing the returned list leaves
    /// RuleParamsJson unchanged; assign the property to store changes.
    /// </summary>
    public List<ModuleActionEntityParam> RuleParams
    {
        get
        {
            if (string.IsNullOrWhiteSpace(RuleParamsJson)) 
                return [];
            
            try
            {
                return JsonConvert.DeserializeObject<List<ModuleActionEntityParam>>(RuleParamsJson) ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }
        // Serializing a null list stores the text null, which the getter reads back as an empty
        // list.
        set => RuleParamsJson = JsonConvert.SerializeObject(value);
    }
}
