/*
 * Carries, per entity type and iCalendar method, the resource keys and default texts used to build
 * a request email's subject, plain body and HTML body.
 */
using DevGroup.iCalendar.Enums;
using Storage.Server.Contracts;

namespace Storage.Server.Services.Impl.Events;

internal class SendRequestEmailKeys
{
    public EntityTypes Type { get; init; }
    public Method Method { get; init; }
    public string SubjectKey { get; init; }
    public string SubjectDef { get; init; }
    public string PlainKey { get; init; }
    public string PlainDef { get; init; }
    public string HtmlKey { get; init; }
    public string HtmlFilesKey { get; init; }
}
