/*
 * Stores a message record as flat strings and flags, and converts it to the EmailMessage contract.
 * Labels is one string of numeric codes separated by commas or semicolons. LabelCodes reads and
 * writes that string as a long array. To, Cc and Bcc are strings separated by semicolons. MapTo
 * splits them, works out the sender address and name from four separate fields, turns Method and
 * InviteStatus into an EventInviteStatus, and keeps SendTime only when Type is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Common;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailMessageData
{
    public long Id { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public string HtmlBody { get; set; }
    public long OwnerId { get; set; }

    public long? ParentId { get; set; }

    public long FolderId { get; set; }
    public string To { get; set; }
    public string Cc { get; set; }
    public string Bcc { get; set; }
    public string Labels { get; set; }
    public string From { get; set; }
    public string FromName { get; set; }
    public string FromAddress { get; set; }
    public string FromDisplayName { get; set; }
    public long? FromAccount { get; set; }
    public bool HasAttachments { get; set; }
    public bool HasThreadAttachments { get; set; }
    public bool HasChildren { get; set; }
    public bool WasRead { get; set; }
    public bool Important { get; set; }
    public bool WasSent { get; set; }
    public bool WasReplied { get; set; }
    public bool IsDeleted { get; set; }
    public string ExternalId { get; set; }
    public long Uid { get; set; }
    public long Size { get; set; }
    public string MessageId { get; set; }
    public string ThreadId { get; set; }
    public DateTime? Timestamp { get; set; }
    public DateTime? Date { get; set; }
    public long? ReplyToId { get; set; }
    public bool IsRevoked { get; set; }
    public long Tag { get; set; }
    public InviteItemStatus InviteStatus { get; set; }
    public AttendingType AttendingType { get; set; }
    public int Method { get; set; }
    public DateTime? SendTime { get; set; }
    public PlanSendEmailType Type { get; set; }

    /// <summary>
    /// Each get parses Labels again and returns a new array. For example, "5;x,7" gives [5,7]. An
    /// input of "x", empty or null gives null. Set joins the codes with commas only, so a semicolon
    /// form comes back with commas. A null or empty array sets Labels to null.
    /// </summary>
    public long[] LabelCodes
    {
        get
        {
            if (!string.IsNullOrEmpty(Labels))
            {
                var strCodes = Labels.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries);
                // The token count is an upper bound on the number of codes. The array is resized
                // only when some token failed to parse.
                var codes = new long[strCodes.Length];
                var size = 0;
                foreach (var strCode in strCodes)
                {
                    // Tokens that are not numeric are skipped silently. The default integer style
                    // also accepts surrounding whitespace, so " 5" parses as 5.
                    if (long.TryParse(strCode, out var numCode))
                    {
                        codes[size++] = numCode;
                    }
                }

                if (size > 0)
                {
                    if (size < codes.Length)
                    {
                        Array.Resize(ref codes, size);
                    }

                    return codes;
                }
            }

            return null;
        }
        set
        {
            if (value == null||value.Length==0)
            {
                Labels = null;
            }
            else
            {
                Labels = string.Join(',', value);
            }
        }
    }

    /// <summary>
    /// isApi picks EmailMessageAddress.Parse or the constructor for From. It also decides whether
    /// FromName may supply the sender name.
    /// </summary>
    public EmailMessage MapTo(bool isApi = false)
    {
        // This label parsing differs from LabelCodes. A Labels value of "" or "x" gives an empty
        // list here, not null. The list is null only when Labels is null.
        var labels = default(List<long>);
        if (Labels != null)
        {
            var splitLabels = Labels.Split([';', ','], StringSplitOptions.RemoveEmptyEntries);
            labels = [];
            foreach (var splitLabel in splitLabels)
            {
                if (long.TryParse(splitLabel, out var label))
                {
                    labels.Add(label);
                }
            }
        }

        // A blank or whitespace From gives an empty address. The fields below can then still fill
        // it in.
        var from = string.IsNullOrWhiteSpace(From)
            ? new EmailMessageAddress()
            : isApi
                ? EmailMessageAddress.Parse(From)
                : new EmailMessageAddress(From);

        // A non-empty FromAddress always replaces the address taken from From, and it is trimmed.
        if (!string.IsNullOrEmpty(FromAddress))
        {
            from.Address = FromAddress.Trim();
        }
        else if (!string.IsNullOrEmpty(from.Address))
        {
            from.Address = from.Address.Trim();
        }

        // The name is chosen in this order: FromDisplayName, then FromName (only when isApi is
        // true), otherwise whatever the From parsing produced.
        if (!string.IsNullOrEmpty(FromDisplayName))
        {
            from.Name = FromDisplayName;
        }
        else if (isApi && !string.IsNullOrEmpty(FromName))
        {
            from.Name = FromName;
        }

        if (!string.IsNullOrEmpty(from.Address))
        {
            from.Address = from.Address.Trim();
        }

        // Method 2 maps to New and Method 4 to Canceled. Method 6 maps to Accepted, Declined or
        // Tentative according to InviteStatus. Any other InviteStatus with Method 6 stays None,
        // and so does any other Method value.
        var inviteStatus = EventInviteStatus.None;
        switch (Method)
        {
            case 2:
                inviteStatus = EventInviteStatus.New;
                break;
            case 4:
                inviteStatus = EventInviteStatus.Canceled;
                break;
            case 6:
                switch (InviteStatus)
                {
                    case InviteItemStatus.ReplyAccepted:
                        inviteStatus = EventInviteStatus.Accepted;
                        break;
                    case InviteItemStatus.ReplyDeclined:
                        inviteStatus = EventInviteStatus.Declined;
                        break;
                    case InviteItemStatus.ReplyTentative:
                        inviteStatus = EventInviteStatus.Tentative;
                        break;
                }

                break;
        }

        // Recipients are split only on semicolons, so a comma-separated To value stays a single
        // entry. Subject goes through StringHelper.GetSubstringMax with a limit of 3000. The
        // output FromAddress is the raw FromAddress when it is set, while From.Address holds the
        // trimmed copy. The output FromDisplayName falls back to FromName even when isApi is
        // false, and only then to From.Name. SendTime becomes null when Type has its default
        // value.
        return new EmailMessage
               {
                   MessageId = MessageId,
                   Bcc = Bcc?.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                   Cc = Cc?.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                   To = To?.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList(),
                   Labels = labels,
                   Body = Body,
                   Subject = StringHelper.GetSubstringMax(Subject, 3000),
                   Uid = Uid,
                   FolderId = FolderId,
                   HtmlBody = HtmlBody,
                   OwnerId = OwnerId,
                   HasAttachments = HasAttachments,
                   Id = Id,
                   WasSent = WasSent,
                   ParentId = ParentId,
                   IsDeleted = IsDeleted,
                   WasRead = WasRead,
                   Timestamp = Timestamp,
                   Date = Date,
                   Important = Important,
                   HasChildren = HasChildren,
                   From = from,
                   FromAccount = FromAccount,
                   ThreadId = ThreadId,
                   Size = Size,
                   WasReplied = WasReplied,
                   HasThreadAttachments = HasThreadAttachments,
                   EventInviteStatus = inviteStatus,
                   ReplyToId = ReplyToId,
                   FromAddress = string.IsNullOrEmpty(FromAddress) ? from.Address : FromAddress,
                   FromDisplayName =
                       !string.IsNullOrEmpty(FromDisplayName)
                           ? FromDisplayName
                           : string.IsNullOrEmpty(FromName)
                               ? from.Name
                               : FromName,
                   SendTime = Type != default(PlanSendEmailType) ? SendTime : null
               };
    }
}
