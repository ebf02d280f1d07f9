/*
 * Builds HTML bodies for calendar event emails. Every public method ends by putting a logo URL and
 * a content fragment into baseTemplate, a nested-table layout with {{logo}} and {{content}}
 * placeholders. Event notices build the fragment in a StringBuilder from small styled blocks, each
 * followed by a spacer table. Only the blocks the event's data calls for are added, and their
 * placeholders then receive HTML-encoded names and addresses, formatted date ranges and guest
 * lists. Change notices use block variants that strike through the original value above the new
 * one, and invite replies put a single sentence into the layout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using EventNotificationParameters = Storage.Server.Services.Emails.Entities.EventNotificationParameters;
using System;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// Static with no instance state; every method returns a new string, and no method here writes
    /// the template fields, so calls do not affect one another.
    /// </summary>
    public static class EmailTemplateConstructor
    {
        /// <summary>
        /// Outer layout: a grey full-width table centres a column 90% wide, held between 320 and
        /// 900 pixels, with a logo row above a white rounded content card. {{logo}} becomes the
        /// image src, and {{content}} sits between two 30-pixel spacer tables. A placeholder that
        /// is never replaced stays in the output as literal text.
        /// </summary>
        private static string baseTemplate =
        "<html>" +
            "<head></head>" +
            "<body style=\"padding:0;Margin:0\">" +
                "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" +
                    "<tbody>" +
                        "<tr>" +
                            "<td align=\"center\" bgcolor=\"#F8F8F8\" width=\"100%\">" +
                                "<table cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" border=\"0\">" +
                                    "<tbody>" +
                                        "<tr>" +
                                            "<td align=\"center\">" +
                                                "<table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"max-width:900px; min-width:320px; width:90%\">" +
                                                    "<tbody>" +
                                                        "<tr>" +
                                                            "<td align=\"left\">" +
                                                                "<table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"90%\">" +
                                                                    "<tbody>" +
                                                                        "<tr>" +
                                                                            "<td align=\"left\">" +
                                                                                "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" +
                                                                                    "<tbody>" +
                                                                                        "<tr>" +
                                                                                            "<td height=\"20\">" +
                                                                                            "</td>" +
                                                                                        "</tr>" +
                                                                                    "</tbody>" +
                                                                                "</table>" +
                                                                                "<img src=\"{{logo}}\" border=\"0\" style=\"display:block; max-width:250px; max-height: 35px; \">" +
                                                                                "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" +
                                                                                    "<tbody>" +
                                                                                        "<tr>" +
                                                                                            "<td height=\"20\">" +
                                                                                            "</td>" +
                                                                                        "</tr>" +
                                                                                    "</tbody>" +
                                                                                "</table>" +
                                                                            "</td>" +
                                                                        "</tr>" +
                                                                    "</tbody>" +
                                                                "</table>" +
                                                            "</td>" +
                                                        "</tr>" +
                                                        "<tr>" +
                                                            "<td align=\"left\" bgcolor=\"#FFFFFF\" style=\"border-radius:24px\">" +
                                                                "<table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"90%\">" +
                                                                    "<tbody id=\"container\">" +
                                                                        "<tr>" +
                                                                            "<td align=\"left\">" +
                                                                                "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" +
                                                                                    "<tbody>" +
                                                                                        "<tr>" +
                                                                                            "<td height=\"30\">" +
                                                                                            "</td>" +
                                                                                        "</tr>" +
                                                                                    "</tbody>" +
                                                                                "</table>" +
                                                                                "{{content}}" +
                                                                                "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" +
                                                                                    "<tbody>" +
                                                                                        "<tr>" +
                                                                                            "<td height=\"30\">" +
                                                                                            "</td>" +
                                                                                        "</tr>" +
                                                                                    "</tbody>" +
                                                                                "</table>" +
                                                                            "</td>" +
                                                                        "</tr>" +
                                                                    "</tbody>" +
                                                                "</table>" +
                                                            "</td>" +
                                                        "</tr>" +
                                                    "</tbody>" +
                                                "</table>" +
                                                "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" +
                                                    "<tbody>" +
                                                        "<tr>" +
                                                            "<td height=\"40\">" +
                                                            "</td>" +
                                                        "</tr>" +
                                                    "</tbody>" +
                                                "</table>" +
                                            "</td>" +
                                        "</tr>" +
                                    "</tbody>" +
                                "</table>" +
                            "</td>" +
                        "</tr>" +
                    "</tbody>" +
                "</table>" +
            "</body>" +
        "</html>";

        /// <summary>
        /// Event title block; {{eventname}} receives the HTML-encoded event name.
        /// </summary>
        private static string eventHeaderTemplate =
                                                    "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:22px; line-height:30px; color:#333333\">" +
                                                        "<strong>{{eventname}}</strong>" +
                                                    "</div>";
        /// <summary>
        /// Time block under a bold label; {{eventtime}} is filled through ReplaceDateRange from the
        /// event's start, end, time zone offsets and all-day flag.
        /// </summary>
        private static string eventTimeTemplate =   "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                        "<strong>Время</strong>" +
                                                        "<br/>" +
                                                        "{{eventtime}}" +
                                                    "</div>";
       /// <summary>
       /// Location block under a bold label; {{place}} receives the HTML-encoded address. It is
       /// added only when an address exists.
       /// </summary>
       private static string eventPlaceTemplate =   "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                        "<strong>Местоположение</strong>" +
                                                        "<br/>" +
                                                        "{{place}}" +
                                                    "</div>";
       /// <summary>
       /// Unlabelled description block; {{description}} receives the event description as given.
       /// </summary>
       private static string eventDescriptionTemplate = "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                            "{{description}}" +
                                                        "</div>";
       /// <summary>
       /// Guest block under a bold label; {{members}} receives the guest strings joined with
       /// &lt;br&gt;, so each guest sits on its own line.
       /// </summary>
       private static string eventMembersTemplate =     "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                            "<strong>Гости</strong>" +
                                                            "<br/>" +
                                                            "{{members}}" +
                                                        "</div>";
       /// <summary>
       /// 30-pixel spacer table appended after every block to separate the blocks vertically.
       /// </summary>
       private static string eventBreakTemplate =       "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" +
                                                            "<tbody>" +
                                                                "<tr>" +
                                                                    "<td height=\"30\">" +
                                                                    "</td>" +
                                                                "</tr>" +
                                                            "</tbody>" +
                                                        "</table>";


        /// <summary>
        /// Builds the notice for a new event. The title and time blocks are always present, while
        /// location, guests and description are added only when there is data for them. All
        /// placeholders are replaced once the fragment is complete, so a replacement for a block
        /// that was never added finds nothing and changes nothing. StartDate and EndDate must have
        /// values, because .Value throws otherwise.
        /// </summary>
        public static string EventNotifyTemplate(IMessageSettingsService service, EventDataModel model, string ownerEmail, IEnumerable<string> participants)
        {
            var resultContent = new StringBuilder();
            resultContent.AppendLine(eventHeaderTemplate)
                            .AppendLine(eventBreakTemplate)
                            .AppendLine(eventTimeTemplate)
                            .AppendLine(eventBreakTemplate);
            // No address means no location block; an empty string counts the same as null.
            if (!string.IsNullOrEmpty(model.Address))
            {
                resultContent.AppendLine(eventPlaceTemplate)
                            .AppendLine(eventBreakTemplate);
            }

            var guests = new List<string>();
            // Guests are listed only when there is at least one participant, so an owner without
            // participants is not shown. Example: owner o with participants p1 and p2 gives three
            // lines, o first with the organiser suffix, then p1 and p2.
            if (participants.FastAny())
            {
                // The owner line is skipped when ownerEmail is null or empty; participants are
                // added as they are.
                if(!string.IsNullOrEmpty(ownerEmail))
                    guests.Add(ownerEmail + " - организатор");
                guests.AddRange(participants);
                resultContent.Append(eventMembersTemplate)
                                .AppendLine(eventBreakTemplate);
            }
            // The description block is added only when the event has a description.
            if (!string.IsNullOrEmpty(model.Description))
            {
                resultContent.AppendLine(eventDescriptionTemplate)
                                .AppendLine(eventBreakTemplate);
            }

            // Replacement runs over the whole builder after all blocks are in, so each placeholder
            // is replaced wherever it occurs. The name and address are HTML-encoded, and the dates
            // go through ReplaceDateRange with IsAllDay defaulting to false when unset.
            var body = resultContent.Replace("{{eventname}}", System.Net.WebUtility.HtmlEncode(model.Name))
                                    .ReplaceDateRange("{{eventtime}}", model.StartDate.Value, model.EndDate.Value, 
                                        model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault())
                                    .Replace("{{description}}", model.Description)
                                    .Replace("{{place}}", System.Net.WebUtility.HtmlEncode(model.Address))
                                    .Replace("{{members}}", string.Join("<br>", guests))
                                    .ToString();

            // The finished fragment goes into the layout last, and the logo comes from the message
            // settings service.
            return baseTemplate.Replace("{{logo}}", service.EmailLogo())
                                .Replace("{{content}}", body);
        }

        /// <summary>
        /// Header variant for a renamed event: the original name is struck through above the
        /// current name, and both are HTML-encoded.
        /// </summary>
        private static string eventOldNewHeaderTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:22px; line-height:30px; color:#333333\">" +
                "<s><strong>{{oldeventname}}</strong></s>" +
                "<br/>" +
                "<strong>{{eventname}}</strong>" +
            "</div>";
        /// <summary>
        /// Time variant that shows the original range struck through above the current range.
        /// </summary>
        private static string eventOldNewTimeTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<strong>Время</strong>" +
                "<br/>" +
                "<s>{{oldeventtime}}</s>" +
                "<br/>" +
                "{{eventtime}}" +
            "</div>";
        /// <summary>
        /// Location variant that shows both the struck-through original address and the current
        /// address.
        /// </summary>
        private static string eventOldNewPlaceTemplate =
                                                    "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                        "<strong>Местоположение</strong>" +
                                                        "<br/>" +
                                                        "<s>{{oldplace}}</s>" +
                                                        "<br/>" +
                                                        "{{place}}" +
                                                    "</div>";
        /// <summary>
        /// Location variant that shows only the struck-through original, used when the event has no
        /// current address.
        /// </summary>
        private static string eventOldPlaceTemplate =
                                                    "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                        "<strong>Местоположение</strong>" +
                                                        "<br/>" +
                                                        "<s>{{oldplace}}</s>" +
                                                    "</div>";

        /// <summary>
        /// Description variant that shows the original struck through above the current
        /// description.
        /// </summary>
        private static string eventOldNewDescriptionTemplate =
                                                        "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                            "<s>{{olddescription}}</s>" +
                                                            "<br/>" +
                                                            "{{description}}" +
                                                        "</div>";
        /// <summary>
        /// Struck-through description whose placeholder is {{description}} rather than
        /// {{olddescription}}, so it is filled by the same replacement as the plain description
        /// block.
        /// </summary>
        private static string eventOldDescriptionTemplate =
                                                        "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                                                            "<s>{{description}}</s>" +
                                                        "</div>";

        /// <summary>
        /// Builds the notice for a changed event. Original values arrive as key-value pairs keyed
        /// by EventNotificationParameters constants, and each section picks a block variant by
        /// whether an original value was supplied. Unlike EventNotifyTemplate, each section's
        /// placeholders are replaced right after its block is appended. Any key may be absent:
        /// FirstOrDefault on KeyValuePair then yields a default pair whose Value is null, and the
        /// IsNullOrEmpty checks treat that as missing.
        /// </summary>
        public static string ChangeEventNotifyTemplate(IMessageSettingsService service, EventDataModel model, string ownerEmail, IEnumerable<string> participants, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var resultContent = new StringBuilder();
            // Without an original name, only the current name is shown.
            if (string.IsNullOrEmpty(parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventName).Value))
            {
                resultContent.AppendLine(eventHeaderTemplate)
                .AppendLine(eventBreakTemplate)
                .Replace("{{eventname}}", System.Net.WebUtility.HtmlEncode(model.Name));
            }
            else
            {
                // With an original name, the header strikes it through above the current name.
                resultContent.AppendLine(eventOldNewHeaderTemplate)
                .AppendLine(eventBreakTemplate)
                .Replace("{{oldeventname}}", System.Net.WebUtility.HtmlEncode(parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventName).Value))
                .Replace("{{eventname}}", System.Net.WebUtility.HtmlEncode(model.Name));
            }

            // The original start and end arrive as strings and are parsed below.
            var oldStartTimeStr = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventStartDate);
            var oldEndTimeStr = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventEndDate);
            var dateStart = model.StartDate.Value;
            var dateEnd = model.EndDate.Value;
            // The old and new time block needs both originals present and parsable by
            // DateTime.TryParse under the current culture. If either is missing or fails to parse,
            // for example a start given without an end, only the current range is shown. The
            // original range is formatted with the current event's offsets and all-day flag.
            if (!string.IsNullOrEmpty(oldStartTimeStr.Value) && !string.IsNullOrEmpty(oldEndTimeStr.Value)
                && DateTime.TryParse(oldStartTimeStr.Value, out var oldStartTime) && DateTime.TryParse(oldEndTimeStr.Value, out var oldEndTime))
            {
                resultContent.AppendLine(eventOldNewTimeTemplate)
                .AppendLine(eventBreakTemplate)
                .ReplaceDateRange("{{eventtime}}", dateStart, dateEnd, 
                                        model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault())
                .ReplaceDateRange("{{oldeventtime}}", oldStartTime, oldEndTime, 
                                        model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault());
            }
            else
            {
                resultContent
                .AppendLine(eventTimeTemplate)
                .AppendLine(eventBreakTemplate)
                .ReplaceDateRange("{{eventtime}}", dateStart, dateEnd,
                                        model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault());
            }

            // The address has three cases. When both the original and current addresses are set,
            // both are shown. When only the current one is set, the plain block is used. When
            // there is no current address, the struck-through original block is used.
            var oldAddress = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventAddress);
            if (!string.IsNullOrEmpty(oldAddress.Value) && !string.IsNullOrEmpty(model.Address))
            {
                resultContent.AppendLine(eventOldNewPlaceTemplate)
                                .AppendLine(eventBreakTemplate)
                                .Replace("{{oldplace}}", System.Net.WebUtility.HtmlEncode(oldAddress.Value))
                                .Replace("{{place}}", System.Net.WebUtility.HtmlEncode(model.Address));
            }
            else if (!string.IsNullOrEmpty(model.Address))
            {
                resultContent.AppendLine(eventPlaceTemplate)
                            .AppendLine(eventBreakTemplate)
                            .Replace("{{place}}", System.Net.WebUtility.HtmlEncode(model.Address));
            }
            else
            {
                // Reached whenever the event has no address, including when no original address
                // was given. In that case HtmlEncode returns null and StringBuilder.Replace
                // removes the placeholder, which leaves an empty struck-through block.
                resultContent.AppendLine(eventOldPlaceTemplate)
                            .AppendLine(eventBreakTemplate)
                            .Replace("{{oldplace}}", System.Net.WebUtility.HtmlEncode(oldAddress.Value));
            }

            var guests = new List<string>();
            // Same guest rules as EventNotifyTemplate, but {{members}} is replaced right away.
            if (participants.FastAny())
            {
                if (!string.IsNullOrEmpty(ownerEmail))
                    guests.Add(ownerEmail + " - организатор");
                guests.AddRange(participants);
                resultContent.Append(eventMembersTemplate)
                                .AppendLine(eventBreakTemplate)
                                .Replace("{{members}}", string.Join("<br>", guests));
            }
            // The description follows the same three cases as the address.
            var oldDescription = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventDescription);
            if (!string.IsNullOrEmpty(oldDescription.Value) && !string.IsNullOrEmpty(model.Description))
            {
                resultContent.AppendLine(eventOldNewDescriptionTemplate)
                                .AppendLine(eventBreakTemplate)
                                .Replace("{{olddescription}}", oldDescription.Value)
                                .Replace("{{description}}", model.Description);
            }
            else if (!string.IsNullOrEmpty(model.Description))
            {
                resultContent.AppendLine(eventDescriptionTemplate)
                                .AppendLine(eventBreakTemplate)
                                .Replace("{{description}}", model.Description);
            }
            else
            {
                // Reached when the event has no description now; the struck-through template takes
                // the original description, or nothing if none was given.
                resultContent.AppendLine(eventOldDescriptionTemplate)
                                .AppendLine(eventBreakTemplate)
                                .Replace("{{description}}", oldDescription.Value);
                resultContent.AppendLine(eventOldDescriptionTemplate)
                                .AppendLine(eventBreakTemplate)
                                .Replace("{{description}}", string.Empty);
            }

            // The logo and the assembled fragment go into the layout exactly as in
            // EventNotifyTemplate.
            return baseTemplate.Replace("{{logo}}", service.EmailLogo())
                                .Replace("{{content}}", resultContent.ToString());
        }

        /// <summary>
        /// Acceptance reply: the content is one sentence naming the participant and the event's
        /// Description, placed straight into the layout without block templates.
        /// </summary>
        public static string InviteAcceptTemplate(IMessageSettingsService service, EventDetail eventData, string participant)
        {
            return baseTemplate.Replace("{{logo}}", service.EmailLogo())
                                .Replace("{{content}}", $"{participant} принял приглашение на событие {eventData.Description}");
        }

        /// <summary>
        /// Same as InviteAcceptTemplate, with decline wording.
        /// </summary>
        public static string InviteDeclineTemplate(IMessageSettingsService service, EventDetail eventData, string participant)
        {
            return baseTemplate.Replace("{{logo}}", service.EmailLogo())
                                .Replace("{{content}}", $"{participant} отклонил приглашение на событие {eventData.Description}");
        }

        /// <summary>
        /// Same as InviteAcceptTemplate, with tentative-acceptance wording.
        /// </summary>
        public static string InviteTentativeTemplate(IMessageSettingsService service, EventDetail eventData, string participant)
        {
            return baseTemplate.Replace("{{logo}}", service.EmailLogo())
                                .Replace("{{content}}", $"{participant} предварительно принял приглашение на событие {eventData.Description}");
        }
    }
}
