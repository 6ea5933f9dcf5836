/*
 * Shows a directory account on each post-back and lets the user act on it. OnLoad attaches the
 * button handlers, which ASP.NET raises after Load on a post-back. OnPreRender then runs
 * Act(Show), so the table reflects any password change or unlock just made. Act opens a fresh
 * directory connection and user lookup on every call, reads their settings from appSettings, and
 * disposes both afterwards. The group check skips Act and asks Utility.User directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.DirectoryServices.AccountManagement;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Jaldevex.Common;
using Jaldevex.Common.AD;
using Microsoft.SharePoint;

namespace Jaldevex.Example
{
    /// <summary>
    /// The library caller's part for directory accounts: looks a login up through UserWrapper in the
    /// directory of the Directory* settings, shows what it reads, sets the password or unlocks, and
    /// asks Utility.User whether the login is in a directory group.
    /// </summary>
    public class DirectoryPage : Page
    {
        protected TextBox Login, Attribute, NewPassword, Group;
        protected Button Find, SetPassword, Unlock, CheckGroup;
        protected Literal Account, Included;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Handlers are attached on every request, including post-backs, so that a click is
            // dispatched; each action goes through Act.
            SetPassword.Click += delegate { Act(user => user.SetPassword(NewPassword.Text)); };
            Unlock.Click += delegate { Act(user => user.Unlock()); };
            CheckGroup.Click += delegate
            {
                Included.Text = HttpUtility.HtmlEncode(Utility.User.GetUserIncludedType(Login.Text, new List<string> { Group.Text }, SPContext.Current.Web).ToString());
            };
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (IsPostBack)
                Act(Show);
        }

        /// <summary>
        /// The action runs only for a login the directory knows; otherwise Account shows not found
        /// and the action is skipped.
        /// </summary>
        private void Act(Action<UserWrapper> action)
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, Setting("DirectoryServer"), Setting("DirectoryContainer"), Setting("DirectoryUser"), Setting("DirectoryPassword")))
            using (UserWrapper user = new UserWrapper(context, Login.Text))
            {
                if (user.Exist)
                    action(user);
                else
                    Account.Text = "<p>not found</p>";
            }
        }

        private void Show(UserWrapper user)
        {
            // The collection is copied into an array for string.Join; an empty collection gives an
            // empty cell.
            string[] emails = new string[user.AdditionalEmails.Count];
            user.AdditionalEmails.CopyTo(emails, 0);
            // The last row is named by whatever attribute the user typed and is read through
            // GetProperty.
            Account.Text = "<table class=\"account\">" + Row("Name", user.Name) + Row("Login", user.LoginName) + Row("E-mail", user.Email)
                + Row("Additional e-mails", string.Join(", ", emails)) + Row("Disabled", user.Disabled) + Row("Locked out", user.Lockout)
                + Row("Locked out on a bad password attempt", user.LockoutOnBadPasswordAttempt) + Row("Bad logon count", user.BadLogonCount)
                + Row("Last password set", user.LastPasswordSet) + Row("Password expired", user.PasswordExpired)
                + Row("Password never expires", user.PasswordNeverExpires) + Row(Attribute.Text, user.GetProperty(Attribute.Text)) + "</table>";
        }

        private static string Row(string name, object value)
        {
            // The invariant culture makes dates and counts read the same under any request
            // culture. A null value gives an empty cell, and both name and value are HTML-encoded.
            return "<tr><th>" + HttpUtility.HtmlEncode(name) + "</th><td>" + HttpUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture)) + "</td></tr>";
        }

        private static string Setting(string key)
        {
            // A key that is absent from appSettings yields null.
            return ConfigurationManager.AppSettings[key];
        }
    }
}
