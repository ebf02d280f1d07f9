/*
 * Wraps a single Dn string, which is null until assigned despite default!.
 */
namespace Storage.Server.Services.Messages;

public sealed class UserManagerContainer
{
    public string Dn { get; set; } = default!;
}
