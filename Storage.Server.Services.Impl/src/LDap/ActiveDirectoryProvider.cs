/*
 * Authenticates users against an Active Directory domain and reads their directory attributes into
 * Contact objects. Auth first checks the password through PrincipalContext, then binds with the
 * configured service account to find the user by user principal name. GetAllUsers lists every user
 * object through the same kind of bind. Both paths share MapToContact, and user input reaches the
 * LDAP filter only through EscapeFilterValue.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.LDap;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Text;

namespace Storage.Server.Services.Impl.LDap
{
    public class ActiveDirectoryProvider : LdapBaseProvider
    {
        public ActiveDirectoryProvider(LdapSettings settings) : base(settings)
        {
        }

        public override Contact Auth(string user, string password)
        {
            using (var pc = new PrincipalContext(ContextType.Domain, Settings.EndPoint))
            {
                // An empty password gives false before ValidateCredentials is called, so the
                // domain is never asked to check it.
                var res = !string.IsNullOrEmpty(password) && pc.ValidateCredentials(user, password);
                if (res)
                {
                    // The lookup binds with Settings.User and Settings.Password, not with the
                    // user's own credentials.
                    using (var de = new DirectoryEntry($"LDAP://{Settings.EndPoint}", Settings.User, Settings.Password))
                    {
                        using (var searcher = new DirectorySearcher(de)
                        {
                            Filter =
                                "(&(objectClass=user)(userprincipalname=" +
                                EscapeFilterValue(user) + "))"
                        })
                        {
                            // A valid password whose principal name matches no directory entry
                            // still ends in null, the same result as a wrong password.
                            var result = searcher.FindOne();

                            if (result != null)
                            {
                                return MapToContact(result.GetDirectoryEntry());
                            }
                        }
                    }
                }
            }

            return null;
        }

        public override List<Contact> GetAllUsers()
        {
            var result = new List<Contact>();
            
            using (var de = new DirectoryEntry($"LDAP://{Settings.EndPoint}", Settings.User, Settings.Password))
            {
                var directorySearcher = new DirectorySearcher(de) { Filter = "(objectClass=user)" };

                using (var searcher = directorySearcher)
                {
                        // With PageSize set, FindAll asks the server for pages of two entries and
                        // keeps fetching until all users have been enumerated.
                        searcher.PageSize = 2;

                        searcher.FindOne();

                        // incase there are more than we expect its best to use a FindAll
                        using (var collection = searcher.FindAll())
                        {
                            if (collection.Count > 0)
                            {
                                foreach (SearchResult s in collection)
                                {
                                    result.Add(MapToContact(s.GetDirectoryEntry()));
                                }
                                return result;
                            }
                        }
                }
            }

            return result;
        }

        /// <summary>
        /// Each field is the attribute's value as a string, or null when the entry lacks that
        /// attribute. The principal name fills both Login and ExternalId.
        /// </summary>
        private Contact MapToContact(DirectoryEntry directoryEntry)
        {
            return new Contact()
            {
                FirstName = directoryEntry.Properties["givenname"]?.Value?.ToString(),
                Surname = directoryEntry.Properties["sn"]?.Value?.ToString(),
                FullName = directoryEntry.Properties["displayname"]?.Value?.ToString(),
                Email = directoryEntry.Properties["mail"]?.Value?.ToString(),
                PhoneNumber = directoryEntry.Properties["telephonenumber"]?.Value?.ToString(),
                Login = directoryEntry.Properties["userprincipalname"]?.Value?.ToString(),
                ExternalId = directoryEntry.Properties["userprincipalname"]?.Value?.ToString()
            };
        }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP search filter as a backslash plus
        /// two hex digits, following RFC 4515. For example, a*b(c) becomes a\2ab\28c\29. Null or
        /// empty input is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }

            return builder.ToString();
        }
    }
}
