/*
 * Tests the library example both over HTTP on Library.aspx and in-process on a StandInSite. Post
 * always fetches a fresh page and posts it back. Mail tests give each message a subject made
 * unique with a Guid. ReceivedMail then finds that message among the files the local mail server
 * writes under App_Data/mail/new, splits the headers from the body at the first blank line and
 * decodes a base64 body. In-process tests call Utility.Email, Utility.User and ExampleSettings
 * directly. The test that changes the farm's sender address restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Jaldevex.Common;
using Jaldevex.Example;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Jaldevex.Tests
{
    /// <summary>The library example (Library.aspx): e-mail, user checks, web settings, GetListAndView.</summary>
    public class LibraryTests : IClassFixture<ExampleHost>
    {
        private readonly ExampleHost _host;

        public LibraryTests(ExampleHost host)
        {
            _host = host;
        }

        private string Post(NameValueCollection fields)
        {
            return _host.PostBack(_host.Get("/Library.aspx"), fields);
        }

        /// <summary>The host and port of the example's mail server (site/Web.config), where mailserver.sh listens.</summary>
        private static XElement MailServer
        {
            // Web.config must contain exactly one network element, which carries the host and port
            // attributes.
            get { return XElement.Load(Repository.PathOf("example/site/Web.config")).Descendants("network").Single(); }
        }

        /// <summary>The headers and decoded body of the message with that subject that the local mail server kept.</summary>
        private static string ReceivedMail(string subject)
        {
            // Single throws when no file, or more than one, has the subject, which is why every
            // test uses a fresh subject. The match needs the Subject line to be a whole line
            // ending in "\n".
            string message = Directory.GetFiles(Repository.PathOf("example/site/App_Data/mail/new")).Select(File.ReadAllText)
                .Single(text => text.Contains("\nSubject: " + subject + "\n"));
            // The first blank line ends the headers, and everything after it is the body.
            int split = message.IndexOf("\n\n", StringComparison.Ordinal);
            string body = message.Substring(split + 2);
            // The body is decoded as UTF-8 from base64 when the base64 transfer encoding appears
            // anywhere in the message.
            return message.Substring(0, split) + "\n\n" + (message.Contains("Content-Transfer-Encoding: base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(body)) : body);
        }

        [Fact]
        public void SendBuildsTheContentSendsItAndStoresIt()
        {
            // "N" writes the Guid as 32 hex digits without hyphens.
            string subject = "Order " + Guid.NewGuid().ToString("N");

            string page = Post(new NameValueCollection { { "MailTo", "bob@example.test" }, { "MailSubject", subject },
                { "MailBody", "<div class=\"ms-vb\">See <a href=\"/Lists/Orders/AllItems.aspx\">the orders</a></div>" }, { "Send", "Send" } });

            Assert.Contains("Sent.", page);
            string mail = ReceivedMail(subject);
            Assert.Contains("To: bob@example.test", mail);
            // The mail carries a style block with the rules of the classes used, and the relative
            // link has been made absolute under the host's url.
            Assert.Contains("<style>.ms-WPBody{", mail);
            Assert.Contains("}.ms-vb{", mail);
            Assert.Contains("<a href=\"" + _host.Url + "/Lists/Orders/AllItems.aspx\">", mail);
            // %20 stands for the space in the list's url.
            string stored = _host.Get("/Lists/Sent%20e-mails/AllItems.aspx");
            Assert.Contains("<td>" + subject + "</td><td>bob@example.test</td>", stored);
        }

        [Fact]
        public void OnlyTheClassesTheBodyUsesAreInlinedAndAMalformedAddressIsRefused()
        {
            string subject = "Classes " + Guid.NewGuid().ToString("N");

            // ViaSPUtility is ticked. The body quotes one class attribute with single quotes and
            // holds two classes there, and leaves the other attribute unquoted.
            Assert.Contains("Sent.", Post(new NameValueCollection { { "MailTo", "bob@example.test" }, { "MailSubject", subject }, { "ViaSPUtility", "on" },
                { "MailBody", "<p class='ms-vh ms-formlabel'>a</p><p class=ms-vb>b</p>" }, { "Send", "Send" } }));
            string mail = ReceivedMail(subject);

            // Each class the body uses gets its rule, and ms-listviewtable, which the body does
            // not use, gets none.
            Assert.Contains(".ms-vh{", mail);
            Assert.Contains(".ms-formlabel{", mail);
            Assert.Contains(".ms-vb{", mail);
            Assert.DoesNotContain(".ms-listviewtable{", mail);
            // "bob@example" is refused with a message that names it.
            Assert.Contains("Not an e-mail address: bob@example", Post(new NameValueCollection { { "MailTo", "bob@example" }, { "Send", "Send" } }));
        }

        [Fact]
        public void AnEmptySenderFallsBackToTheUsersAddressThenTheFarmsAndIsRefusedWithoutEither()
        {
            SPWeb web = new StandInSite().Web;
            SPWebApplication farm = SPAdministrationWebApplication.Local;
            // Kept so the finally block can restore the farm's sender, since that setting is
            // shared beyond this test.
            string farmSender = farm.OutboundMailSenderAddress;
            // Each send uses a fresh subject, leaves the sender empty and goes to the host and
            // port in Web.config, so the same mail server keeps the message.
            Func<string> send = () =>
            {
                string subject = "Sender " + Guid.NewGuid().ToString("N");
                Utility.Email.SendEmail(new List<string> { "bob@example.test" }, null, null, subject, "<p>x</p>", "", "", web, null, null, null, null,
                    CredentialCache.DefaultNetworkCredentials, false, (string)MailServer.Attribute("host"), (int)MailServer.Attribute("port"), null);
                return ReceivedMail(subject);
            };
            try
            {
                farm.OutboundMailSenderAddress = "farm@example.test";
                web.CurrentUser.Email = "user@example.test";
                // The user's own address comes before the farm's.
                Assert.Contains("From: user@example.test", send());

                web.CurrentUser.Email = null;
                Assert.Contains("From: farm@example.test", send());

                farm.OutboundMailSenderAddress = null;
                // Without either address, SendEmail throws an Exception with this message, and
                // Assert.Throws needs exactly that type.
                Assert.Equal("E-mail From cannot be an empty string.", Assert.Throws<Exception>(() => send()).Message);
            }
            finally
            {
                farm.OutboundMailSenderAddress = farmSender;
            }
        }

        [Fact]
        public void CheckShowsWhetherTheLoginIsInTheAccountsOrGroups()
        {
            // alice is not among the listed accounts, so the result comes from her membership of
            // Approvers.
            Assert.Contains("InGroup;", Post(new NameValueCollection { { "Login", "EXAMPLE\\alice" }, { "Accounts", "EXAMPLE\\bob, Approvers" }, { "Check", "Check" } }));
        }

        [Fact]
        public void AnAccountMatchOutranksAGroupAndOnlyMembersAreInTheGroup()
        {
            SPWeb web = new StandInSite().Web;
            // The current user is passed as the group's default user, so it becomes a member.
            web.SiteGroups.Add("Approvers", web.CurrentUser, web.CurrentUser, "");
            web.SiteGroups["Approvers"].AddUser(web.EnsureUser("EXAMPLE\\alice"));
            // bob is a user of the web but not a member of Approvers.
            web.EnsureUser("EXAMPLE\\bob");
            List<string> accounts = new List<string> { "Approvers", "EXAMPLE\\Bob" };

            // alice is found through the group.
            Assert.Equal(UserIncludedType.InGroup, Utility.User.GetUserIncludedType("EXAMPLE\\alice", accounts, web, false));
            // "example\\bob" matches "EXAMPLE\\Bob" despite the different case, and it counts as
            // AsUser even though Approvers is listed first.
            Assert.Equal(UserIncludedType.AsUser, Utility.User.GetUserIncludedType("example\\bob", accounts, web, false));
            // With only the group listed, bob, who is not a member, is None.
            Assert.Equal(UserIncludedType.None, Utility.User.GetUserIncludedType("EXAMPLE\\bob", new List<string> { "Approvers" }, web, false));
            Assert.Equal(UserIncludedType.InGroup, Utility.User.GetUserIncludedType(web.CurrentUser.LoginName, new List<string> { "Approvers" }, web, false));
            Assert.True(Utility.User.IsUserIncluded(web.CurrentUser, "Approvers", web));
            // bob is not included through Readers.
            Assert.False(Utility.User.IsUserIncluded(web.AllUsers["EXAMPLE\\bob"], "Readers", web));
        }

        [Fact]
        public void SettingsShowTheDefaultsThenTheSavedValuesAndRefuseAnInvalidOne()
        {
            string page = _host.Get("/Library.aspx");
            Assert.Contains("value=\"Hello\" name=\"Greeting\"", page);
            Assert.Contains("value=\"30\" name=\"PageSize\"", page);

            Assert.Contains("Saved.", Post(new NameValueCollection { { "Greeting", "Bonjour" }, { "PageSize", "50" }, { "SaveSettings", "Save" } }));
            // 500 lies outside 1 to 100, so this save is refused.
            Assert.Contains("The page size must be from 1 to 100.", Post(new NameValueCollection { { "Greeting", "Hi" }, { "PageSize", "500" }, { "SaveSettings", "Save" } }));

            // The refused save left the earlier values, Bonjour and 50, in place.
            page = _host.Get("/Library.aspx");
            Assert.Contains("value=\"Bonjour\" name=\"Greeting\"", page);
            Assert.Contains("value=\"50\" name=\"PageSize\"", page);
        }

        [Fact]
        public void OnlyValuesOtherThanTheDefaultsAreStoredAndSubwebsReadTheRootWebs()
        {
            SPWeb web = new StandInSite().Web;
            ExampleSettings settings = ExampleSettings.GetCurrent(web);
            // Nothing is stored yet on the new site, so the defaults apply.
            Assert.True(settings.IsDefault);

            // Hello is the default and is not written, while 50 differs from the default and is
            // stored as "50".
            settings.Greeting = "Hello";
            settings.PageSize = 50;
            settings.Save(web);

            Assert.Null(web.Properties["Jaldevex.Example.Greeting"]);
            Assert.Equal("50", web.Properties["Jaldevex.Example.PageSize"]);
            // The new subweb "sub" has no value of its own and reads 50 from the root web.
            Assert.Equal(50, ExampleSettings.GetCurrent(web.Webs.Add("sub")).PageSize);
        }

        [Fact]
        public void GetListAndViewFindsTheListAndItsDefaultView()
        {
            string page = Post(new NameValueCollection { { "ListName", "Orders" }, { "GetListAndView", "Run" } });

            // The page shows the list and view names, a newline, then the ListAndView XML
            // HTML-encoded.
            Assert.Contains("List: Orders, view: All Items\n&lt;ListAndView&gt;&lt;List ID=", page);
        }
    }
}
