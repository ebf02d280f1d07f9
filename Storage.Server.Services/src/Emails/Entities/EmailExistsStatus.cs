/*
 * Result of checking whether an address exists; None is the zero default.
 */
namespace Storage.Server.Services.Emails.Entities;

public enum EmailExistsStatus
{
    None,
    Exists,
    NotExists,
    Invalid
}
