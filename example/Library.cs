/*
 * Backs a test page for a shared library's helpers. Each button handler reads the page's text
 * boxes, calls one Utility or settings API, and writes an HTML-encoded outcome into a Literal.
 * Start creates the list and the group that the handlers depend on, so it must run before OnSend
 * can find its store list. Split turns comma- or semicolon-separated input into a list for both
 * the mail and the account checks. The settings type layers defaults, a key prefix and a range
 * check over WebCustomSettings; the page loads it on the first request and saves it only when
 * Validate leaves it valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Jaldevex.Common;
using Jaldevex.Common.AD;
using Jaldevex.Common.SOAP;
using Microsoft.SharePoint;
using Microsoft.SharePoint.SoapServer.SoapXml;

namespace Jaldevex.Example
{
    /// <summary>
    /// The library's caller: sends and stores e-mail, checks a login against accounts and groups, keeps
    /// the example settings and runs the GetListAndView hook.
    /// </summary>
    public class LibraryPage : Page
    {
        protected TextBox MailTo, MailCc, MailFrom, MailSubject, MailBody, Login, Accounts, Greeting, PageSize, ListName;
        protected CheckBox ViaSPUtility;
        protected Literal MailResult, UserResult, SettingsResult, ListAndViewResult;

        /// <summary>
        /// Resolved on each call from the current request's context, so every handler works on the
        /// web that the request addresses.
        /// </summary>
        private static SPWeb Web { get { return SPContext.Current.Web; } }

        /// <summary>Sent e-mails are stored in the list of that name; Approvers is a group with members.</summary>
        internal static void Start(SPWeb web)
        {
            // Lists.Add returns the new list's ID, which indexes the collection to get the SPList
            // whose columns are then added; the built-in Title column later holds the subject.
            SPList sent = web.Lists[web.Lists.Add("Sent e-mails", "", SPListTemplateType.GenericList)];
            sent.Fields.Add("To", SPFieldType.Text, false);
            sent.Fields.Add("Cc", SPFieldType.Text, false);
            sent.Fields.Add("Body", SPFieldType.Note, false);
            // The current user becomes both owner and default member of the new group, which is
            // then looked up by name so that one more ensured account can be added.
            web.SiteGroups.Add("Approvers", web.CurrentUser, web.CurrentUser, "");
            web.SiteGroups["Approvers"].AddUser(web.EnsureUser("EXAMPLE\\alice"));
        }

        private static List<string> Split(string text)
        {
            // Trims each piece and drops blanks, so "a@x; ,b@y " gives ["a@x", "b@y"]; an empty
            // box gives an empty list rather than one empty entry.
            return text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Only the first GET fills the boxes from stored settings, so a postback keeps what
            // the user typed instead of overwriting it.
            if (!IsPostBack)
            {
                ExampleSettings settings = ExampleSettings.GetCurrent(Web);
                Greeting.Text = settings.Greeting;
                PageSize.Text = settings.PageSize.ToString();
            }
        }

        protected void OnSend(object sender, EventArgs e)
        {
            List<string> to = Split(MailTo.Text), cc = Split(MailCc.Text);
            // Finds the first failing address, checking To before Cc; one bad entry stops the
            // whole send, and nothing is stored.
            string wrong = to.Concat(cc).FirstOrDefault(address => !Utility.Email.IsEmailAdress(address));
            if (wrong != null)
            {
                MailResult.Text = "Not an e-mail address: " + HttpUtility.HtmlEncode(wrong);
                return;
            }
            // Tells the send helper which list and columns keep a copy of the message. The list is
            // found by title, so Start must already have created it.
            EmailStoreImpl store = new EmailStoreImpl
            {
                StoreEmailListID = Web.Lists["Sent e-mails"].ID.ToString(),
                StoreEmailToColumn = "To", StoreEmailCcColumn = "Cc", StoreEmailSubjectColumn = "Title", StoreEmailBodyColumn = "Body",
            };
            string body = Utility.Email.BuildEmailContent(MailBody.Text, this);
            try
            {
                // The checkbox chooses between the short overload and the long one that takes
                // explicit network credentials. Both report whether the mail went out, and an
                // exception from either is shown below rather than rethrown.
                bool sent = ViaSPUtility.Checked
                    ? Utility.Email.SendEmail(to, cc, null, MailSubject.Text, body, MailFrom.Text, "", Web, store)
                    // Mono's SmtpClient refuses UseDefaultCredentials, which the overloads without credentials
                    // set; the default credentials are given here instead, to the farm's server.
                    : Utility.Email.SendEmail(to, cc, null, MailSubject.Text, body, MailFrom.Text, "", Web, null, null, null, store,
                        CredentialCache.DefaultNetworkCredentials, false, null, null, null);
                MailResult.Text = sent ? "Sent." : "Not sent.";
            }
            catch (Exception ex)
            {
                // Encoded because a Literal writes its text into the page unescaped.
                MailResult.Text = "Not sent: " + HttpUtility.HtmlEncode(ex.Message);
            }
        }

        protected void OnCheck(object sender, EventArgs e)
        {
            List<string> accounts = Split(Accounts.Text);
            // Classifies the typed login against all listed accounts in one call, while the next
            // line tests the signed-in user account by account and stops at the first match.
            UserIncludedType type = Utility.User.GetUserIncludedType(Login.Text, accounts, Web, false);
            bool current = accounts.Any(account => Utility.User.IsUserIncluded(Web.CurrentUser, account, Web));
            UserResult.Text = HttpUtility.HtmlEncode(string.Format("{0}; you ({1}) are {2}included", type, Web.CurrentUser.LoginName, current ? "" : "not "));
        }

        protected void OnSaveSettings(object sender, EventArgs e)
        {
            ExampleSettings settings = ExampleSettings.GetCurrent(Web);
            settings.Greeting = Greeting.Text;
            int pageSize;
            // Unparsable input becomes 0, which Validate rejects as out of range, so a typo yields
            // the range message rather than an exception.
            settings.PageSize = int.TryParse(PageSize.Text, out pageSize) ? pageSize : 0;
            // Validate must run before IsValid is read; an invalid settings object is never saved,
            // and its message is shown instead.
            settings.Validate();
            if (settings.IsValid)
            {
                settings.Save(Web);
            }
            SettingsResult.Text = settings.IsValid ? "Saved." : HttpUtility.HtmlEncode(settings.ErrorMessage);
        }

        protected void OnGetListAndView(object sender, EventArgs e)
        {
            // SharePoint's own GetListAndView reply: the list's schema and its default view.
            SPList list = Web.Lists.Cast<SPList>().FirstOrDefault(l => l.Title == ListName.Text);
            // For an unknown title the reply is an empty ListAndView element. Otherwise it holds
            // the list schema followed by one View element carrying the default view's braced
            // GUID, its attribute-encoded title and its field references.
            string reply = list == null ? "<ListAndView />" : "<ListAndView>" + list.SchemaXmlInCurrentUICulture
                + "<View Name=\"" + list.DefaultView.ID.ToString("B") + "\" DisplayName=\"" + HttpUtility.HtmlAttributeEncode(list.DefaultView.Title) + "\">"
                + list.DefaultView.ViewFields.SchemaXml + "</View></ListAndView>";
            // The executor takes the built reply and the list name and afterwards exposes the list
            // and view it resolved; when it resolved no list, the result XML is not shown.
            SoapLists.MethodGetListAndViewExecutor executor = new SoapLists.MethodGetListAndViewExecutor(Context);
            SoapXmlElement result = executor.Invoke(new SoapXmlElement(reply), ListName.Text, "");
            ListAndViewResult.Text = HttpUtility.HtmlEncode(executor.List == null ? "No list " + ListName.Text
                : "List: " + executor.List.Title + ", view: " + executor.View.Title + "\n" + result.OuterXml);
        }
    }

    /// <summary>The example's settings, kept in the root web's property bag.</summary>
    public class ExampleSettings : WebCustomSettings<ExampleSettings>
    {
        /// <summary>
        /// Returned to the base class as DefaultValues, as strings; the PageSize default of 30 lies
        /// inside the 1 to 100 range that Validate accepts.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string> { { "Greeting", "Hello" }, { "PageSize", "30" } };

        protected override Dictionary<string, string> DefaultValues { get { return Defaults; } }

        protected override string KEY { get { return "Jaldevex.Example."; } }

        public string Greeting
        {
            get { return GetPropertyValue("Greeting"); }
            set { SetPropertyValue("Greeting", value); }
        }

        public int PageSize
        {
            get { return GetIntPropertyValue("PageSize"); }
            set { SetIntPropertyValue("PageSize", value); }
        }

        public override void Validate()
        {
            base.Validate();
            // Runs after the base checks and only ever turns IsValid off. If both fail, this
            // message overwrites the base one: 0, 101 or a negative size fails, while 1 and 100
            // pass.
            if (PageSize < 1 || PageSize > 100)
            {
                IsValid = false;
                ErrorMessage = "The page size must be from 1 to 100.";
            }
        }
    }
}
