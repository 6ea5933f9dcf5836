/*
 * Tests UserWrapper and the Directory.aspx page against an LDAP server whose address, container
 * and bind account come from the appSettings in the example site's Web.config. Write changes user
 * attributes directly through DirectoryEntry to set up states such as a lockout. Binds checks a
 * password through ChangePassword, and Post submits the page's form through the shared host. Every
 * DirectoryEntry and searcher made here goes into the static Kept list, so that none is closed
 * while the run goes on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Jaldevex.Common.AD;
using Xunit;

namespace Jaldevex.Tests
{
    /// <summary>
    /// L7 directory accounts and directory groups, against the local slapd that
    /// example/directory/start-directory.sh starts (users alice, bob, carol, dave and the group Sales).
    /// </summary>
    public class DirectoryAccountTests : IClassFixture<ExampleHost>
    {
        private readonly ExampleHost _host;

        public DirectoryAccountTests(ExampleHost host)
        {
            _host = host;
        }

        private static string Setting(string key)
        {
            // Takes the first add element with that key. A missing key makes First throw.
            return XDocument.Load(Repository.PathOf("example/site/Web.config")).Descendants("add")
                .First(add => (string)add.Attribute("key") == key).Attribute("value").Value;
        }

        private static PrincipalContext Context()
        {
            return new PrincipalContext(ContextType.Domain, Setting("DirectoryServer"), Setting("DirectoryContainer"), Setting("DirectoryUser"), Setting("DirectoryPassword"));
        }

        /// <summary>Kept until the run ends: a connection of Mono's LDAP client that is closed or finalized while the process runs can end it.</summary>
        private static readonly List<object> Kept = new List<object>();

        /// <summary>Writes attributes of a user as the directory itself would (a lockout, a bad password attempt).</summary>
        private static void Write(string login, params object[] namesAndValues)
        {
            // Binds with the configured account and searches under the container by
            // sAMAccountName. The login is expected to exist, because FindOne's result is used
            // without a check.
            DirectoryEntry root = new DirectoryEntry("LDAP://" + Setting("DirectoryServer") + "/" + Setting("DirectoryContainer"), Setting("DirectoryUser"), Setting("DirectoryPassword"));
            DirectorySearcher searcher = new DirectorySearcher(root, "(sAMAccountName=" + login + ")");
            DirectoryEntry user = searcher.FindOne().GetDirectoryEntry();
            // Root, searcher and user entry are all kept so that none of them is disposed or
            // finalized.
            Kept.AddRange(new object[] { root, searcher, user });
            // The arguments come as name, value pairs. Values are converted with the invariant
            // culture, so file times are written as plain digits.
            for (int i = 0; i < namesAndValues.Length; i += 2)
                user.Properties[(string)namesAndValues[i]].Value = Convert.ToString(namesAndValues[i + 1], CultureInfo.InvariantCulture);
            user.CommitChanges();
        }

        private static bool Binds(string login, string password)
        {
            using (UserWrapper user = new UserWrapper(Context(), login))
            {
                try
                {
                    // Changing the password to itself needs the right current password. A
                    // PasswordException is taken as the password not binding.
                    user.ChangePassword(password, password);
                    return true;
                }
                catch (PasswordException)
                {
                    return false;
                }
            }
        }

        private string Post(string fields)
        {
            NameValueCollection form = new NameValueCollection();
            // Splits on & and = with no URL decoding, so values such as "Look up" reach the page
            // with their spaces, and values must not contain either sign.
            foreach (string pair in fields.Split('&'))
                form.Add(pair.Split('=')[0], pair.Split('=')[1]);
            return _host.PostBack(_host.Get("/Directory.aspx"), form);
        }

        [Fact]
        public void ThePageShowsAUserSetsItsPasswordAndUnlocksIt()
        {
            // Both times are set to now as file times, so alice shows as locked out on a bad
            // password attempt.
            Write("alice", "lockoutTime", DateTime.UtcNow.ToFileTimeUtc(), "badPasswordTime", DateTime.UtcNow.ToFileTimeUtc());
            // A fresh random password of eight hex digits, so each run sets a new one.
            string password = "Pw-" + Guid.NewGuid().ToString("N").Substring(0, 8);

            string page = Post("Login=alice&Find=Look up");
            Assert.Contains("<tr><th>Name</th><td>Alice Archer</td></tr><tr><th>Login</th><td>alice</td></tr><tr><th>E-mail</th><td>alice@jaldevex.local</td></tr>"
                + "<tr><th>Additional e-mails</th><td>alice@jaldevex.local, a.archer@jaldevex.local</td></tr><tr><th>Disabled</th><td>False</td></tr>"
                + "<tr><th>Locked out</th><td>True</td></tr><tr><th>Locked out on a bad password attempt</th><td>True</td></tr>", page);

            Post("Login=alice&NewPassword=" + password + "&SetPassword=Set password");
            // After the page sets the password, it must bind, and the other password must not.
            Assert.True(Binds("alice", password));
            Assert.False(Binds("alice", "Alice-1"));

            page = Post("Login=alice&Unlock=Unlock");
            Assert.Contains("<tr><th>Locked out</th><td>False</td></tr>", page);
        }

        [Fact]
        public void FlagsComeFromTheAccountControlAttributes()
        {
            using (PrincipalContext context = Context())
            using (UserWrapper bob = new UserWrapper(context, "bob"))
            using (UserWrapper carol = new UserWrapper(context, "carol"))
            using (UserWrapper dave = new UserWrapper(context, "JALDEVEX\\dave"))
            {
                // Each user has exactly one of the three flags set: bob disabled, carol with an
                // expired password, dave with a password that never expires.
                Assert.Equal(new[] { true, false, false }, new[] { bob.Disabled, bob.PasswordExpired, bob.PasswordNeverExpires });
                Assert.Equal(new[] { false, true, false }, new[] { carol.Disabled, carol.PasswordExpired, carol.PasswordNeverExpires });
                Assert.Equal(new[] { false, false, true }, new[] { dave.Disabled, dave.PasswordExpired, dave.PasswordNeverExpires });
            }
        }

        [Fact]
        public void LockoutOnABadPasswordAttemptOnlyWithinAMinute()
        {
            long now = DateTime.UtcNow.ToFileTimeUtc();
            long twoMinutesAgo = DateTime.UtcNow.AddMinutes(-2).ToFileTimeUtc();
            // Builds a new wrapper on each call, so every check reads the attributes just written.
            Func<bool> lockedOnAttempt = () => { using (UserWrapper user = new UserWrapper(Context(), "dave")) return user.LockoutOnBadPasswordAttempt; };

            // A lockout and a bad password attempt at the same moment count as a lockout on that
            // attempt.
            Write("dave", "lockoutTime", now, "badPasswordTime", now);
            Assert.True(lockedOnAttempt());

            // A bad password attempt two minutes before the lockout falls outside the minute, so
            // it no longer counts.
            Write("dave", "badPasswordTime", twoMinutesAgo);
            Assert.False(lockedOnAttempt());

            // A lockoutTime of 0 means no lockout, so a recent bad attempt alone gives false.
            Write("dave", "lockoutTime", 0, "badPasswordTime", now);
            Assert.False(lockedOnAttempt());
        }

        [Fact]
        public void AnUnknownLoginIsNotFound()
        {
            // An unknown login yields "not found" on the page, both for Find and for Unlock.
            Assert.Contains("<p>not found</p>", Post("Login=nobody&Find=Look up"));
            Assert.Contains("<p>not found</p>", Post("Login=nobody&Unlock=Unlock"));
            using (PrincipalContext context = Context())
            using (UserWrapper nobody = new UserWrapper(context, "nobody"))
            {
                // For an unknown login the wrapper gives an empty property and false flags instead
                // of throwing.
                Assert.Equal("", nobody.GetProperty("mail"));
                Assert.False(nobody.Lockout);
                Assert.False(nobody.LockoutOnBadPasswordAttempt);
            }
        }

        [Fact]
        public void ADirectoryGroupCountsInTheUserCheck()
        {
            // alice, given with the domain, is in Sales and bob is not.
            Assert.Matches("id=\"CheckGroup\" />\\s*InGroup</p>", Post("Login=JALDEVEX\\alice&Group=Sales&CheckGroup=Check"));
            Assert.Matches("id=\"CheckGroup\" />\\s*None</p>", Post("Login=JALDEVEX\\bob&Group=Sales&CheckGroup=Check"));
            // A login without a domain, as forms-based sign-in gives, is in no directory group.
            Assert.Matches("id=\"CheckGroup\" />\\s*None</p>", Post("Login=bob&Group=Sales&CheckGroup=Check"));
        }
    }
}
