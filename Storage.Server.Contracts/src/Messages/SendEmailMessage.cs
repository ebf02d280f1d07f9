/*
 * Email payload holding the recipient address and name, a subject, and text and HTML bodies.
 */
namespace Storage.Server.Contracts.Messages;

public class SendEmailMessage
{
    public string ToEmail { get; set; }

    public string ToName { get; set; }

    public string Subject { get; set; }

    public string TextBody { get; set; }

    public string HtmlBody { get; set; }

    /// <summary>
    /// True only when ToEmail, Subject, TextBody and HtmlBody are all non-blank; ToName may be
    /// empty or null.
    /// </summary>
    public bool IsValid => !(string.IsNullOrWhiteSpace(ToEmail) || string.IsNullOrWhiteSpace(Subject) || string.IsNullOrWhiteSpace(TextBody) || string.IsNullOrWhiteSpace(HtmlBody));
}
