// Replacement for .NET's System.DirectoryServices.AccountManagement (not part of Mono): only the members
// the project calls, doing the work over Mono's System.DirectoryServices against an LDAP directory that
// keeps Active Directory's user attributes (sAMAccountName, userAccountControl, pwdLastSet, ...).
using System.Globalization;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : IDisposable
    {
        private const int UF_DONT_EXPIRE_PASSWD = 0x10000;

        private readonly PrincipalContext _context;
        private readonly DirectoryEntry _entry;
        private readonly string _dn;

        private UserPrincipal(PrincipalContext context, DirectoryEntry entry, string dn)
        {
            _context = context;
            _entry = entry;
            _dn = dn;
        }

        /// <summary>Finds a user by its sAMAccountName, with or without a "DOMAIN\" prefix; null when there is none.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            // Only sAMAccountName is matched, after dropping any text up to the first backslash.
            // The library's FindByIdentity also accepts other identity forms, such as a user
            // principal name or a distinguished name.
            string sam = identityValue.Substring(identityValue.IndexOf('\\') + 1);
            DirectoryEntry root = context.Entry(context.Container, context.UserName, context.Password);
            SearchResult result = KeptOpenDirectoryEntry.Keep(new DirectorySearcher(root, "(&(objectClass=user)(sAMAccountName=" + Escape(sam) + "))")).FindOne();
            if (result == null)
                return null;
            string path = result.Path;
            string dn = Uri.UnescapeDataString(path.Substring(path.IndexOf('/', path.IndexOf("//") + 2) + 1));
            return new UserPrincipal(context, context.Entry(dn, context.UserName, context.Password), dn);
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        public string Name { get { return Read("cn"); } }
        public string SamAccountName { get { return Read("sAMAccountName"); } }
        public string EmailAddress { get { return Read("mail"); } }
        public int BadLogonCount { get { return (int)ReadLong("badPwdCount"); } }
        public DateTime? LastPasswordSet { get { return ReadTime("pwdLastSet"); } }
        public DateTime? LastBadPasswordAttempt { get { return ReadTime("badPasswordTime"); } }
        /// <summary>
        /// This property is read-only in this stub, whereas the library's PasswordNeverExpires can
        /// also be set.
        /// </summary>
        public bool PasswordNeverExpires { get { return (ReadLong("userAccountControl") & UF_DONT_EXPIRE_PASSWD) != 0; } }

        public object GetUnderlyingObject() { return _entry; }

        /// <summary>Locked out while lockoutTime is set; unlocking clears it.</summary>
        public bool IsAccountLockedOut() { return ReadLong("lockoutTime") != 0; }

        public void UnlockAccount()
        {
            Write("lockoutTime", "0");
        }

        /// <summary>A reset by the bound account: the new password and its time, as the directory records them.</summary>
        public void SetPassword(string newPassword)
        {
            _entry.Properties["userPassword"].Value = newPassword;
            Write("pwdLastSet", DateTime.UtcNow.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The user's own change: the old password must bind as the user.</summary>
        public void ChangePassword(string oldPassword, string newPassword)
        {
            try
            {
                using (DirectoryEntry self = _context.Entry(_dn, _dn, oldPassword))
                    self.RefreshCache(new string[] { "cn" });
            }
            catch (Exception e)
            {
                throw new PasswordException("The specified network password is not correct. (Exception from HRESULT: 0x80070056)", e);
            }
            SetPassword(newPassword);
        }

        public void Save()
        {
            _entry.CommitChanges();
        }

        public void Dispose()
        {
            _entry.Dispose();
        }

        private void Write(string name, string value)
        {
            _entry.Properties[name].Value = value;
            _entry.CommitChanges();
        }

        private string Read(string name)
        {
            object value = _entry.Properties[name].Value;
            return value == null ? null : value.ToString();
        }

        private long ReadLong(string name)
        {
            string value = Read(name);
            return value == null ? 0 : long.Parse(value, CultureInfo.InvariantCulture);
        }

        private DateTime? ReadTime(string name)
        {
            long value = ReadLong(name);
            return value == 0 ? (DateTime?)null : DateTime.FromFileTimeUtc(value);
        }
    }

    public class PasswordException : Exception
    {
        public PasswordException(string message, Exception innerException) : base(message, innerException) { }
    }
}
