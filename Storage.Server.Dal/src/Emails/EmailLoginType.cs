/*
 * Lists the login methods of an email account, with fixed values from 0 to 4.
 */
namespace Storage.Server.Dal.Emails
{
    public enum EmailLoginType
    {
        Plain = 0,

        Login = 1,

        ANONYMOUS = 2,

        NTLM = 3,

        XOAUTH2 = 4
    }
}
