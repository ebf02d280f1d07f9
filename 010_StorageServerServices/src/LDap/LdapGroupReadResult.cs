namespace Storage.Server.Services.LDap;

/// <summary>
/// What <see cref="ILdapGroupReader"/> returns for one group (Read) or member (ReadMember) entry.
/// No code reads its fields yet (the reader itself, LdapGroupReader, is in no file), so it holds none.
/// </summary>
public sealed class LdapGroupReadResult
{
}
