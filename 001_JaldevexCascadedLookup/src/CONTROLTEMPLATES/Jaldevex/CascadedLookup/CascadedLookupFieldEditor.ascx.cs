/*
 * Edits the settings of a cascaded lookup column on a SharePoint field page: it fills cascading
 * drop-downs for the target web, list, display column, parent column and filter column, and writes
 * the choices back to the field on save. A license gate runs first. It reads RSA-signed license
 * records from the farm property bag, decodes them with a public key, and matches their scope ID
 * and date range against the local server, farm or site collection. It then enables or locks the
 * main editing controls and shows a status-bar message. The license checks share the lsplit, t,
 * LicenseStatus and lblLicenseCheck state, so the last check that runs decides what the user sees.
 * Selected web, list, column and view IDs live in ViewState through the Target* properties, and
 * SetTargetWeb feeds SetTargetList, which feeds SetTargetColumn and SetTargetListView.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using System.Security.Principal;
using System.Security.Permissions;
using Jaldevex.Common;

using Jaldevex.CascadedLookupPL;
using HostingEnvironment = Jaldevex.CascadedLookup.HostingIdentity;
namespace Jaldevex.CascadedLookup.CONTROLTEMPLATES.Jaldevex.CascadedLookup
{
    /// <summary>
    /// Extends the common lookup editor with parent and filter column selection, add-new-item
    /// options and the license gate. The base class reaches this form's controls through the
    /// accessor overrides at the end of the class.
    /// </summary>
    public class CascadedLookupFieldEditor : CommonLookupFieldEditor
    {
        #region License part

        private RSAEncryption myRsa = new RSAEncryption();

        /// <summary>
        /// Receives the whole status-bar HTML built by the license checks. It is hidden before each
        /// CheckLicense pass and shown again only by a branch that writes a message.
        /// </summary>
        protected Literal LicenseStatus;
        /// <summary>
        /// Hidden field sent to the browser: "1" whenever a license branch locks the controls, "0"
        /// when it enables them.
        /// </summary>
        protected HtmlInputHidden lblLicenseCheck;
        /// <summary>
        /// Link target embedded in every license message. It stays empty during OnInit and is built
        /// in OnPreRender, which then reruns CheckLicense so the final messages carry the link.
        /// </summary>
        private string licenselink = "";
        /// <summary>
        /// Set to 1 by the server, farm and site-collection checks once a record's ID matches the
        /// local environment.
        /// </summary>
        private int t = 0;
        /// <summary>
        /// Farm whose property bag holds the trial start date and all license records read by this
        /// region.
        /// </summary>
        SPFarm frm = SPFarm.Local;
        /// <summary>
        /// Fields of the most recently decoded record, split on ';'. Index 0 is the scope word, 1
        /// the ID without hyphens, 2 the user limit, 4 the start date and 5 the end date. The
        /// get*Dates helpers also overwrite it, so userCount must run straight after the check that
        /// decoded the record it needs.
        /// </summary>
        String[] lsplit;
        /// <summary>
        /// Fallback check used only when no license key exists. It evaluates a 30-day trial counted
        /// from the date stored in a farm property and returns true only while that window is open.
        /// </summary>
        protected bool CheckTrialLicense()
        {
            bool CheckFlag = false;
            // The farm property read and all control updates run inside the scope returned by
            // HostingIdentity.Impersonate, which the using block disposes on exit.
            using (HostingEnvironment.Impersonate())
            {
                // The property bag is a Hashtable, so a missing key gives null, and
                // Convert.ToDateTime(null) gives DateTime.MinValue, which selects the final else
                // branch. A stored string that does not parse throws out of this method, since
                // there is no catch here.
                DateTime minDate = Convert.ToDateTime(frm.Properties["Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Date"]);
                if (minDate != DateTime.MinValue)
                {
                    // The trial ends exactly 30 days after the stored moment. With a start 30 days
                    // and one hour ago, Now exceeds minDate.AddDays(30), and the form locks with
                    // the expired message.
                    if (DateTime.Now > minDate.AddDays(30))
                    {
                        // Marks the form as locked for client script, then shows the blocking
                        // message, which uses the s4-status-s4 class. The warning at 88 uses
                        // s4-status-s3.
                        lblLicenseCheck.Value = "1";
                        LicenseStatus.Visible = true;
                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank' > Trial license EXPIRED. Please, click here to manage license. </a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                        // Disables the twelve settings controls that every license branch toggles
                        // together. The filter column, view and folder controls are not part of
                        // this set.
                        DropDownWeb.Enabled = false;
                        DropDownList.Enabled = false;
                        DropDownField.Enabled = false;
                        DropDownParentLookupColumn.Enabled = false;
                        CheckAllowMultiValue.Enabled = false;
                        CheckUseFilterByView.Enabled = false;
                        RadioNoAdding.Enabled = false;
                        RadioCustomAdding.Enabled = false;
                        listItemsEditing.Enabled = false;
                        TextDefaultValue.Enabled = false;
                        CbxlDependentLookupFields.Enabled = false;
                        listDatabaseMode.Enabled = false;
                        CheckFlag = false;
                    }
                    else if (DateTime.Now < minDate)
                    {
                        lblLicenseCheck.Value = "1";
                        LicenseStatus.Visible = true;
                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid Trial License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                        DropDownWeb.Enabled = false;
                        DropDownList.Enabled = false;
                        DropDownField.Enabled = false;
                        DropDownParentLookupColumn.Enabled = false;
                        CheckAllowMultiValue.Enabled = false;
                        CheckUseFilterByView.Enabled = false;
                        RadioNoAdding.Enabled = false;
                        RadioCustomAdding.Enabled = false;
                        listItemsEditing.Enabled = false;
                        TextDefaultValue.Enabled = false;
                        CbxlDependentLookupFields.Enabled = false;
                        listDatabaseMode.Enabled = false;
                        CheckFlag = false;
                    }
                    else
                    {
                        lblLicenseCheck.Value = "0";
                        // TimeSpan.Days truncates, so 12 days and 20 hours elapsed gives 12, and
                        // the message says 18 day(s) remain. On the last day the count reaches 0
                        // or 1, not negative, because the first branch catches anything past 30
                        // days.
                        TimeSpan tsd = DateTime.Now.Subtract(minDate);
                        int i1 = 30 - tsd.Days;
                        LicenseStatus.Visible = true;
                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your trial license for the product will expire in " + i1 + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                        // Within the trial window the same twelve controls are re-enabled, because
                        // an earlier check in the same pass may have locked them.
                        DropDownWeb.Enabled = true;
                        DropDownList.Enabled = true;
                        DropDownField.Enabled = true;
                        DropDownParentLookupColumn.Enabled = true;
                        CheckAllowMultiValue.Enabled = true;
                        CheckUseFilterByView.Enabled = true;
                        RadioNoAdding.Enabled = true;
                        RadioCustomAdding.Enabled = true;
                        listItemsEditing.Enabled = true;
                        TextDefaultValue.Enabled = true;
                        CbxlDependentLookupFields.Enabled = true;
                        listDatabaseMode.Enabled = true;
                        CheckFlag = true;
                    }
                }
                else
                {
                    // With no trial date recorded, the controls are locked but the status bar
                    // stays hidden, so the user sees disabled fields with no message.
                    LicenseStatus.Visible = false;
                    lblLicenseCheck.Value = "1";
                    DropDownWeb.Enabled = false;
                    DropDownList.Enabled = false;
                    DropDownField.Enabled = false;
                    DropDownParentLookupColumn.Enabled = false;
                    CheckAllowMultiValue.Enabled = false;
                    CheckUseFilterByView.Enabled = false;
                    RadioNoAdding.Enabled = false;
                    RadioCustomAdding.Enabled = false;
                    listItemsEditing.Enabled = false;
                    TextDefaultValue.Enabled = false;
                    CbxlDependentLookupFields.Enabled = false;
                    listDatabaseMode.Enabled = false;
                    CheckFlag = false;
                }
            }
            // True only from the in-trial branch. The expired, future-dated and missing-date cases
            // all return false.
            return CheckFlag;
        }
        /// <summary>
        /// Validates a server-scoped record stored under the farm property key str. The decoded
        /// text must start with "Server" and carry the local server's ID. The date checks then lock
        /// the form, enable it with an optional expiry warning, or lock it as expired.
        /// </summary>
        protected bool CheckServerLicense(string str)
        {
            bool CheckFlag = false;
            // Impersonation wraps both try levels, so the outer catch's control updates also run
            // inside the impersonated scope.
            using (HostingEnvironment.Impersonate())
            {
                try
                {
                    // An empty key skips everything and returns false without touching the
                    // controls or the status bar.
                    if (!String.IsNullOrEmpty(str))
                    {
                        // A missing property converts to an empty string, which FromBase64String
                        // accepts as zero bytes. What PublicDecryption does with that decides
                        // whether the inner catch is reached.
                        string resultHash = Convert.ToString(frm.Properties[str]);
                        // Cleared before decoding, so a decoding failure leaves lsplit null rather
                        // than holding another record's fields.
                        lsplit = null;
                        try
                        {
                            // Non-base64 text throws FormatException here. Like every other
                            // failure in this inner block, it lands in the empty inner catch, so
                            // the method returns false with the controls unchanged.
                            byte[] inpBytes1 = Convert.FromBase64String(resultHash);
                            byte[] certificate = null;
                            certificate = myRsa.PublicDecryption(inpBytes1);
                            string resultfinal = System.Text.Encoding.UTF8.GetString(certificate);
                            // Parsing only continues when the decrypted text differs from the
                            // stored base64 string.
                            if (resultfinal != resultHash)
                            {
                                // With no ';' present, Split still returns one element, so the
                                // Length check passes and the later lsplit[1], [4] and [5] lookups
                                // throw IndexOutOfRangeException into the inner catch.
                                lsplit = resultfinal.Split(';');
                                if (lsplit.Length > 0)
                                {
                                    if (lsplit[0] == "Server")
                                    {
                                        SPServer server = SPServer.Local;
                                        // Guid.ToString uses the hyphenated lowercase form, and
                                        // removing the hyphens leaves 32 hex digits. That string
                                        // is compared ordinally, case and all, with field 1 of the
                                        // record.
                                        if (Convert.ToString(server.Id).Replace("-", "") == lsplit[1])
                                        {
                                            t = 1;
                                            // Convert.ToDateTime(string) parses with the current
                                            // thread culture, so the record's date text must be in
                                            // a format that culture accepts. A current time
                                            // earlier than the start date is treated as an invalid
                                            // license.
                                            if (DateTime.Now < Convert.ToDateTime(lsplit[4]))
                                            {
                                                lblLicenseCheck.Value = "1";
                                                LicenseStatus.Visible = true;
                                                LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                                DropDownWeb.Enabled = false;
                                                DropDownList.Enabled = false;
                                                DropDownField.Enabled = false;
                                                DropDownParentLookupColumn.Enabled = false;
                                                CheckAllowMultiValue.Enabled = false;
                                                CheckUseFilterByView.Enabled = false;
                                                RadioNoAdding.Enabled = false;
                                                RadioCustomAdding.Enabled = false;
                                                listItemsEditing.Enabled = false;
                                                TextDefaultValue.Enabled = false;
                                                CbxlDependentLookupFields.Enabled = false;
                                                listDatabaseMode.Enabled = false;
                                                CheckFlag = false;
                                            }
                                            else if (DateTime.Now < Convert.ToDateTime(lsplit[5]))
                                            {
                                                // Remaining time plus one day, truncated to whole
                                                // days. An end date 10 days and 5 hours away gives
                                                // 11 days 5 hours, shown as 11. The warning appears
                                                // only for counts from 1 to 30; longer remaining
                                                // periods hide the status bar.
                                                TimeSpan tsd1 = Convert.ToDateTime(lsplit[5]).Subtract(DateTime.Now);
                                                TimeSpan ts1254 = new TimeSpan(1, 0, 0, 0);
                                                tsd1 = tsd1.Add(ts1254);
                                                if (Math.Abs(tsd1.Days) <= 30 && Math.Abs(tsd1.Days) > 0)
                                                {
                                                    LicenseStatus.Visible = true;
                                                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your server license for the product will expire in " + Math.Abs(tsd1.Days) + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                                }
                                                else
                                                {
                                                    LicenseStatus.Visible = false;
                                                }
                                                // The valid-range branch re-enables the controls
                                                // even when the warning is hidden.
                                                lblLicenseCheck.Value = "0";
                                                DropDownWeb.Enabled = true;
                                                DropDownList.Enabled = true;
                                                DropDownField.Enabled = true;
                                                DropDownParentLookupColumn.Enabled = true;
                                                CheckAllowMultiValue.Enabled = true;
                                                CheckUseFilterByView.Enabled = true;
                                                RadioNoAdding.Enabled = true;
                                                RadioCustomAdding.Enabled = true;
                                                listItemsEditing.Enabled = true;
                                                TextDefaultValue.Enabled = true;
                                                CbxlDependentLookupFields.Enabled = true;
                                                listDatabaseMode.Enabled = true;
                                                CheckFlag = true;
                                            }
                                            else if (DateTime.Now > Convert.ToDateTime(lsplit[5]))
                                            {
                                                lblLicenseCheck.Value = "1";
                                                LicenseStatus.Visible = true;
                                                LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your server license has been expired.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                                DropDownWeb.Enabled = false;
                                                DropDownList.Enabled = false;
                                                DropDownField.Enabled = false;
                                                DropDownParentLookupColumn.Enabled = false;
                                                CheckAllowMultiValue.Enabled = false;
                                                CheckUseFilterByView.Enabled = false;
                                                RadioNoAdding.Enabled = false;
                                                RadioCustomAdding.Enabled = false;
                                                listItemsEditing.Enabled = false;
                                                TextDefaultValue.Enabled = false;
                                                CbxlDependentLookupFields.Enabled = false;
                                                listDatabaseMode.Enabled = false;
                                                CheckFlag = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only by exceptions outside the inner try, which catches everything
                    // after the key test. It locks the form with "Invalid License" but leaves
                    // CheckFlag false.
                    lblLicenseCheck.Value = "1";
                    LicenseStatus.Visible = true;
                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                    DropDownWeb.Enabled = false;
                    DropDownList.Enabled = false;
                    DropDownField.Enabled = false;
                    DropDownParentLookupColumn.Enabled = false;
                    CheckAllowMultiValue.Enabled = false;
                    CheckUseFilterByView.Enabled = false;
                    RadioNoAdding.Enabled = false;
                    RadioCustomAdding.Enabled = false;
                    listItemsEditing.Enabled = false;
                    TextDefaultValue.Enabled = false;
                    CbxlDependentLookupFields.Enabled = false;
                    listDatabaseMode.Enabled = false;
                }
            }
            return CheckFlag;
        }
        /// <summary>
        /// Validates a site-collection record under key str against the current site collection's
        /// ID. Unlike the server and farm checks, it does not test the scope word in field 0. In
        /// the valid range it hands the enable/lock decision to userCount.
        /// </summary>
        protected bool CheckSiteCollectionLicense(string str)
        {
            bool CheckFlag = false;
            // Here the try is outside the impersonation block, and both catches are empty, so any
            // failure returns false with no message and no change to the controls.
            try
            {
                using (HostingEnvironment.Impersonate())
                {
                    if (!String.IsNullOrEmpty(str))
                    {
                        string resultHash = Convert.ToString(frm.Properties[str]);
                        lsplit = null;
                        try
                        {
                            byte[] inpBytes1 = Convert.FromBase64String(resultHash);
                            byte[] certificate = null;
                            certificate = myRsa.PublicDecryption(inpBytes1);
                            string resultfinal = System.Text.Encoding.UTF8.GetString(certificate);
                            if (resultfinal != resultHash)
                            {
                                lsplit = resultfinal.Split(';');
                                if (lsplit.Length > 0)
                                {
                                    // Opens a separate SPSite from the context site's URL only to
                                    // read its ID, and closes it at 334 once the comparison is
                                    // done.
                                    SPSite sitecollection = new SPSite(SPContext.Current.Site.Url);
                                    // Same hyphen-free, case-sensitive comparison as the server
                                    // check, but against the site collection ID.
                                    if (Convert.ToString(sitecollection.ID).Replace("-", "") == lsplit[1])
                                    {
                                        t = 1;
                                        if (DateTime.Now < Convert.ToDateTime(lsplit[4]))
                                        {
                                            lblLicenseCheck.Value = "1";
                                            LicenseStatus.Visible = true;
                                            LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                            DropDownWeb.Enabled = false;
                                            DropDownList.Enabled = false;
                                            DropDownField.Enabled = false;
                                            DropDownParentLookupColumn.Enabled = false;
                                            CheckAllowMultiValue.Enabled = false;
                                            CheckUseFilterByView.Enabled = false;
                                            RadioNoAdding.Enabled = false;
                                            RadioCustomAdding.Enabled = false;
                                            listItemsEditing.Enabled = false;
                                            TextDefaultValue.Enabled = false;
                                            CbxlDependentLookupFields.Enabled = false;
                                            listDatabaseMode.Enabled = false;
                                            CheckFlag = false;
                                        }
                                        else if (DateTime.Now < Convert.ToDateTime(lsplit[5]))
                                        {
                                            // Same remaining-days arithmetic as the server check:
                                            // end minus now plus one day, truncated, with the
                                            // warning shown only for 1 to 30 days.
                                            TimeSpan tsd1 = Convert.ToDateTime(lsplit[5]).Subtract(DateTime.Now);
                                            TimeSpan ts1254 = new TimeSpan(1, 0, 0, 0);
                                            tsd1 = tsd1.Add(ts1254);
                                            if (Math.Abs(tsd1.Days) <= 30 && Math.Abs(tsd1.Days) > 0)
                                            {
                                                LicenseStatus.Visible = true;
                                                LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your site collection license for the product will expire in " + Math.Abs(tsd1.Days) + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                            }
                                            else
                                            {
                                                LicenseStatus.Visible = false;
                                            }
                                            // userCount reads the user limit from lsplit[2] of
                                            // this record and then enables or locks the controls.
                                            // This method sets neither the controls nor
                                            // lblLicenseCheck in this branch itself.
                                            userCount();
                                            // True whatever userCount decided, so an exceeded user
                                            // limit shows only through the locked controls, the
                                            // message and lblLicenseCheck, not through the return
                                            // value.
                                            CheckFlag = true;
                                        }
                                        else if (DateTime.Now > Convert.ToDateTime(lsplit[5]))
                                        {
                                            lblLicenseCheck.Value = "1";
                                            LicenseStatus.Visible = true;
                                            LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your site collection license has been expired.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                            DropDownWeb.Enabled = false;
                                            DropDownList.Enabled = false;
                                            DropDownField.Enabled = false;
                                            DropDownParentLookupColumn.Enabled = false;
                                            CheckAllowMultiValue.Enabled = false;
                                            CheckUseFilterByView.Enabled = false;
                                            RadioNoAdding.Enabled = false;
                                            RadioCustomAdding.Enabled = false;
                                            listItemsEditing.Enabled = false;
                                            TextDefaultValue.Enabled = false;
                                            CbxlDependentLookupFields.Enabled = false;
                                            listDatabaseMode.Enabled = false;
                                            CheckFlag = false;
                                        }
                                    }
                                    sitecollection.Close();
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return CheckFlag;
        }
        /// <summary>
        /// Counts the licensed users and compares them with the limit in lsplit[2] of the last
        /// decoded record, enabling the twelve settings controls when within the limit and locking
        /// them otherwise.
        /// </summary>
        protected void userCount()
        {
            int userCount;
            using (HostingEnvironment.Impersonate())
            {
                userCount = 0;
                // Opens its own SPSite and web under impersonation, both disposed by the using
                // blocks, instead of using the context objects.
                using (SPSite currentSite = new SPSite(SPContext.Current.Site.Url))
                {
                    using (SPWeb currentWeb = currentSite.OpenWeb())
                    {
                        SPUserCollection collUsers = currentWeb.AllUsers;
                        foreach (SPUser user in collUsers)
                        {
                            // Domain groups, site collection administrators and the two built-in
                            // NT AUTHORITY logins are excluded. Every other entry in the web's
                            // AllUsers is counted.
                            if (!user.IsDomainGroup && !user.IsSiteAdmin && user.LoginName != "NT AUTHORITY\\LOCAL SERVICE" && user.LoginName != "NT AUTHORITY\\authenticated users")
                            {
                                userCount++;
                            }
                        }
                        // The limit itself is allowed: with a limit of 50, 50 counted users enable
                        // the form and 51 lock it. A non-numeric field 2 throws FormatException,
                        // and a null lsplit throws NullReferenceException, to the caller.
                        if (!(userCount > Convert.ToInt32(lsplit[2])))
                        {
                            // On success the status bar is left as the caller set it, so an expiry
                            // warning from the license check stays visible.
                            lblLicenseCheck.Value = "0";
                            DropDownWeb.Enabled = true;
                            DropDownList.Enabled = true;
                            DropDownField.Enabled = true;
                            DropDownParentLookupColumn.Enabled = true;
                            CheckAllowMultiValue.Enabled = true;
                            CheckUseFilterByView.Enabled = true;
                            RadioNoAdding.Enabled = true;
                            RadioCustomAdding.Enabled = true;
                            listItemsEditing.Enabled = true;
                            TextDefaultValue.Enabled = true;
                            CbxlDependentLookupFields.Enabled = true;
                            listDatabaseMode.Enabled = true;
                        }
                        else
                        {
                            lblLicenseCheck.Value = "1";
                            LicenseStatus.Visible = true;
                            LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>No. of users in the site collection exceeded the limit.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                            DropDownWeb.Enabled = false;
                            DropDownList.Enabled = false;
                            DropDownField.Enabled = false;
                            DropDownParentLookupColumn.Enabled = false;
                            CheckAllowMultiValue.Enabled = false;
                            CheckUseFilterByView.Enabled = false;
                            RadioNoAdding.Enabled = false;
                            RadioCustomAdding.Enabled = false;
                            listItemsEditing.Enabled = false;
                            TextDefaultValue.Enabled = false;
                            CbxlDependentLookupFields.Enabled = false;
                            listDatabaseMode.Enabled = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Validates the farm-wide record under key str against this farm's ID. It has no try/catch
        /// and no impersonation of its own, so decoding or parsing failures propagate to
        /// CheckLicense and beyond.
        /// </summary>
        protected bool CheckFarmLicense(string str)
        {
            bool CheckFlag = false;
            // A missing key yields an empty string, which skips decoding and returns false without
            // touching the controls.
            string resultHash = Convert.ToString(frm.Properties[str]);
            if (!String.IsNullOrEmpty(resultHash))
            {
                byte[] inpBytes1 = Convert.FromBase64String(resultHash);
                byte[] certificate = null;
                certificate = myRsa.PublicDecryption(inpBytes1);
                string resultfinal = System.Text.Encoding.UTF8.GetString(certificate);
                if (resultfinal != resultHash)
                {
                    lsplit = resultfinal.Split(';');
                    if (lsplit.Length > 0)
                    {
                        if (lsplit[0] == "Farm")
                        {
                            // Compares the farm ID, without hyphens, with field 1; both sides go
                            // through Convert.ToString before the ordinal comparison.
                            if (Convert.ToString(frm.Id).Replace("-", "") == Convert.ToString(lsplit[1]))
                            {
                                t = 1;
                                if (DateTime.Now < Convert.ToDateTime(lsplit[4]))
                                {
                                    lblLicenseCheck.Value = "1";
                                    LicenseStatus.Visible = true;
                                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Invalid License</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                    DropDownWeb.Enabled = false;
                                    DropDownList.Enabled = false;
                                    DropDownField.Enabled = false;
                                    DropDownParentLookupColumn.Enabled = false;
                                    CheckAllowMultiValue.Enabled = false;
                                    CheckUseFilterByView.Enabled = false;
                                    RadioNoAdding.Enabled = false;
                                    RadioCustomAdding.Enabled = false;
                                    listItemsEditing.Enabled = false;
                                    TextDefaultValue.Enabled = false;
                                    CbxlDependentLookupFields.Enabled = false;
                                    listDatabaseMode.Enabled = false;
                                    CheckFlag = false;
                                }
                                else if (DateTime.Now < Convert.ToDateTime(lsplit[5]))
                                {
                                    // Remaining-days arithmetic shared with the other checks: an
                                    // end date 29 days and 2 hours away shows "30 day(s)", while
                                    // one 30 days away shows nothing.
                                    TimeSpan tsd1 = Convert.ToDateTime(lsplit[5]).Subtract(DateTime.Now);
                                    TimeSpan ts1254 = new TimeSpan(1, 0, 0, 0);
                                    tsd1 = tsd1.Add(ts1254);
                                    if (Math.Abs(tsd1.Days) <= 30 && Math.Abs(tsd1.Days) > 0)
                                    {
                                        LicenseStatus.Visible = true;
                                        LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s3' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_2' role='alert' title='Important' tabindex='0'><span id='status_2_hiddenPriMsg' class='ms-hidden'>Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your farm license for the product will expire in " + Math.Abs(tsd1.Days) + " day(s).</a></b>&nbsp;<span id='status_2_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                    }
                                    else
                                    {
                                        LicenseStatus.Visible = false;
                                    }
                                    // Enables the controls first, then calls userCount, which can
                                    // lock them again if the farm record's user limit is exceeded
                                    // for this site collection. CheckFlag still becomes true.
                                    lblLicenseCheck.Value = "0";
                                    DropDownWeb.Enabled = true;
                                    DropDownList.Enabled = true;
                                    DropDownField.Enabled = true;
                                    DropDownParentLookupColumn.Enabled = true;
                                    CheckAllowMultiValue.Enabled = true;
                                    CheckUseFilterByView.Enabled = true;
                                    RadioNoAdding.Enabled = true;
                                    RadioCustomAdding.Enabled = true;
                                    listItemsEditing.Enabled = true;
                                    TextDefaultValue.Enabled = true;
                                    CbxlDependentLookupFields.Enabled = true;
                                    listDatabaseMode.Enabled = true;
                                    userCount();
                                    CheckFlag = true;

                                }
                                else if (DateTime.Now > Convert.ToDateTime(lsplit[5]))
                                {
                                    lblLicenseCheck.Value = "1";
                                    LicenseStatus.Visible = true;
                                    LicenseStatus.Text = "<div id='s4-statusbarcontainer'><div id='pageStatusBar' class='s4-status-s4' aria-live='polite' aria-relevant='all' style='display: block; '><span id='status_1' role='alert' title='Very Important' tabindex='0'><span id='status_1_hiddenPriMsg' class='ms-hidden'>Very Important Status</span><b><a href='" + licenselink + "' target='_blank'>Your farm license has been expired.</a></b>&nbsp;<span id='status_1_body'></span>&nbsp;&nbsp;<br></span></div></div>";
                                    DropDownWeb.Enabled = false;
                                    DropDownList.Enabled = false;
                                    DropDownField.Enabled = false;
                                    DropDownParentLookupColumn.Enabled = false;
                                    CheckAllowMultiValue.Enabled = false;
                                    CheckUseFilterByView.Enabled = false;
                                    RadioNoAdding.Enabled = false;
                                    RadioCustomAdding.Enabled = false;
                                    listItemsEditing.Enabled = false;
                                    TextDefaultValue.Enabled = false;
                                    CbxlDependentLookupFields.Enabled = false;
                                    listDatabaseMode.Enabled = false;
                                    CheckFlag = false;
                                }
                            }
                        }
                    }
                }
            }
            // False for a missing key, a wrong scope word, another farm's ID, an early start, an
            // expired record, or Now exactly equal to the end date.
            return CheckFlag;
        }
        /// <summary>
        /// Extracts the start and end dates of a matching site-collection record without touching
        /// the UI. Both outputs stay DateTime.MinValue for a missing key, a wrong scope word, a
        /// mismatched ID or any exception. It overwrites lsplit as a side effect.
        /// </summary>
        protected void getSiteCollectionLicenseDates(string str, out DateTime sitecollectionSD, out DateTime sitecollectionED)
        {
            sitecollectionSD = DateTime.MinValue;
            sitecollectionED = DateTime.MinValue;
            try
            {
                string resultHash = Convert.ToString(frm.Properties[str]);
                if (!String.IsNullOrEmpty(resultHash))
                {
                    byte[] inpBytes1 = Convert.FromBase64String(resultHash);
                    byte[] certificate = null;
                    certificate = myRsa.PublicDecryption(inpBytes1);
                    string resultfinal = System.Text.Encoding.UTF8.GetString(certificate);
                    if (resultfinal != resultHash)
                    {
                        lsplit = resultfinal.Split(';');
                        if (lsplit.Length > 0)
                        {
                            if (lsplit[0] == "SiteCollection")
                            {
                                // A temporary SPSite is opened only for its ID and closed after
                                // the comparison.
                                SPSite sitecollection = new SPSite(SPContext.Current.Site.Url);
                                if (Convert.ToString(sitecollection.ID).Replace("-", "") == lsplit[1])
                                {
                                    // Dates are parsed with the current culture; an unparseable
                                    // value throws into the empty catch, which leaves the outputs
                                    // as MinValue or, if only the end date fails, the start date
                                    // set.
                                    sitecollectionSD = Convert.ToDateTime(lsplit[4]);
                                    sitecollectionED = Convert.ToDateTime(lsplit[5]);
                                }
                                sitecollection.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Server-scope twin of getSiteCollectionLicenseDates. The scope word must be "Server" and
        /// the ID must equal the local server's; otherwise both dates stay MinValue and all errors
        /// are swallowed.
        /// </summary>
        protected void getServerLicenseDates(string str, out DateTime serverSD, out DateTime serverED)
        {
            serverSD = DateTime.MinValue;
            serverED = DateTime.MinValue;
            try
            {
                string resultHash = Convert.ToString(frm.Properties[str]);
                if (!String.IsNullOrEmpty(resultHash))
                {
                    byte[] inpBytes1 = Convert.FromBase64String(resultHash);
                    byte[] certificate = null;
                    certificate = myRsa.PublicDecryption(inpBytes1);
                    string resultfinal = System.Text.Encoding.UTF8.GetString(certificate);
                    if (resultfinal != resultHash)
                    {
                        lsplit = resultfinal.Split(';');
                        if (lsplit.Length > 0)
                        {
                            if (lsplit[0] == "Server")
                            {
                                SPServer server = SPServer.Local;
                                if (Convert.ToString(server.Id).Replace("-", "") == lsplit[1])
                                {
                                    serverSD = Convert.ToDateTime(lsplit[4]);
                                    serverED = Convert.ToDateTime(lsplit[5]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Farm-scope twin. Both dates stay MinValue unless field 0 is "Farm" and field 1 equals
        /// this farm's hyphen-free ID.
        /// </summary>
        protected void getFarmLicenseDates(string str, out DateTime farmSD, out DateTime farmED)
        {
            farmSD = DateTime.MinValue;
            farmED = DateTime.MinValue;
            try
            {
                string resultHash = Convert.ToString(frm.Properties[str]);
                if (!String.IsNullOrEmpty(resultHash))
                {
                    byte[] inpBytes1 = Convert.FromBase64String(resultHash);
                    byte[] certificate = null;
                    certificate = myRsa.PublicDecryption(inpBytes1);
                    string resultfinal = System.Text.Encoding.UTF8.GetString(certificate);
                    if (resultfinal != resultHash)
                    {
                        lsplit = resultfinal.Split(';');
                        if (lsplit.Length > 0)
                        {
                            if (lsplit[0] == "Farm")
                            {
                                if (Convert.ToString(frm.Id).Replace("-", "") == Convert.ToString(lsplit[1]))
                                {
                                    farmSD = Convert.ToDateTime(lsplit[4]);
                                    farmED = Convert.ToDateTime(lsplit[5]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Chooses which license records to evaluate and in what order. The server record wins if
        /// present; otherwise farm and site-collection records are compared, and the trial is used
        /// only when no record key exists at all. Every Check* call overwrites the controls and the
        /// status bar when its record matches, so the last matching call decides what the user
        /// finally sees.
        /// </summary>
        protected void CheckLicense()
        {
            using (HostingEnvironment.Impersonate())
            {
                bool CheckFlag = false;
                DateTime serverStartDate = DateTime.MinValue;
                DateTime serverEndDate = DateTime.MinValue;
                DateTime farmStartDate = DateTime.MinValue;
                DateTime farmEndDate = DateTime.MinValue;
                DateTime siteStartDate = DateTime.MinValue;
                DateTime siteEndDate = DateTime.MinValue;
                // flag becomes 1 once a server record key exists and selects the second branch
                // below. flag2 becomes 1 whenever any license key was found, which suppresses the
                // trial check.
                int flag = 0;
                int flag2 = 0;
                SPServer server = SPServer.Local;
                // Server records use a key ending in "Licenses_" plus the server ID in hyphenated
                // form. Farm and site-collection keys end in "License" and "License_" plus the
                // site ID.
                if (frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Licenses_" + Convert.ToString(server.Id)))
                {
                    flag2 = 1;
                    // Dates are fetched before the check so the fallbacks below can compare start
                    // dates. A failed decode leaves them as MinValue, which loses every >=
                    // comparison against a real date.
                    getServerLicenseDates("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Licenses_" + Convert.ToString(server.Id), out serverStartDate, out serverEndDate);
                    CheckFlag = CheckServerLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Licenses_" + Convert.ToString(server.Id));
                    flag = 1;
                }
                if (flag == 0)
                {
                    SPSite sitecollection = SPContext.Current.Site;
                    // Both a farm record and a record for this site collection exist, so the one
                    // with the later start date is tried first.
                    if (frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License") && frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID)))
                    {
                        flag2 = 1;
                        getFarmLicenseDates("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License", out farmStartDate, out farmEndDate);
                        getSiteCollectionLicenseDates("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID), out siteStartDate, out siteEndDate);
                        // Ties go to the farm record. If the farm record started 10 days before
                        // the site record, the else branch tries the site-collection record first.
                        if (farmStartDate >= siteStartDate)
                        {
                            CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                            if (!CheckFlag)
                            {
                                CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                            }
                            // When both fail, the record with the later end date, the farm record
                            // on ties, is checked once more, so its message is the one left on the
                            // status bar.
                            if (!CheckFlag)
                            {
                                if (farmEndDate >= siteEndDate)
                                    CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                                else
                                    CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                            }
                        }
                        else
                        {
                            CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                            if (!CheckFlag)
                            {
                                CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                            }
                            if (!CheckFlag)
                            {
                                if (farmEndDate >= siteEndDate)
                                    CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                                else
                                    CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                            }
                        }
                    }
                    else if (frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License"))
                    {
                        flag2 = 1;
                        CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                    }
                    else if (frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID)))
                    {
                        flag2 = 1;
                        CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                    }
                }
                else if (flag == 1)
                {
                    // Always true when reached, because CheckFlag here holds the result of the
                    // server check that set flag to 1.
                    if (!CheckFlag)
                    {
                        // i becomes 1 only when a site-collection record was also tried, which
                        // selects the three-way or two-way tie-break below.
                        int i = 0;
                        SPSite sitecollection = SPContext.Current.Site;
                        if (frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License"))
                        {
                            flag2 = 1;
                            getFarmLicenseDates("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License", out farmStartDate, out farmEndDate);
                            CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                            if (!CheckFlag)
                            {
                                if (frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID)))
                                {
                                    flag2 = 1;
                                    i = 1;
                                    getSiteCollectionLicenseDates("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID), out siteStartDate, out siteEndDate);
                                    CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                                }
                            }
                            // The non-short-circuit & evaluates both operands, which gives the
                            // same result as && for these bool expressions. When all three records
                            // fail, the one with the latest start date is rerun, in the order
                            // server, farm, site on ties.
                            if (!CheckFlag & i == 1)
                            {
                                if (serverStartDate >= farmStartDate && serverStartDate >= siteStartDate)
                                    CheckFlag = CheckServerLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Licenses_" + Convert.ToString(server.Id));
                                else if (farmStartDate >= siteStartDate)
                                    CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                                else
                                    CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                            }
                            else if (!CheckFlag & i == 0)
                            {
                                // With no site-collection record, the server record is rerun when
                                // its start date is no earlier than the farm record's; otherwise
                                // the farm record is rerun.
                                if (serverStartDate >= farmStartDate)
                                    CheckFlag = CheckServerLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Licenses_" + Convert.ToString(server.Id));
                                else
                                    CheckFlag = CheckFarmLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License");
                            }
                        }
                        else if (frm.Properties.ContainsKey("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID)))
                        {
                            // Server record plus site-collection record but no farm record: the
                            // site-collection record is tried, and when it fails, whichever of the
                            // two started later is rerun.
                            getSiteCollectionLicenseDates("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID), out siteStartDate, out siteEndDate);
                            CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                            if (!CheckFlag)
                            {
                                if (serverStartDate >= siteStartDate)
                                    CheckFlag = CheckServerLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Licenses_" + Convert.ToString(server.Id));
                                else
                                    CheckFlag = CheckSiteCollectionLicense("Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_License_" + Convert.ToString(sitecollection.ID));
                            }
                        }
                    }
                }
                // The trial runs only when no license key exists. A present but failing license
                // record does not fall back to the trial.
                if (flag2 == 0)
                {
                    CheckFlag = CheckTrialLicense();
                }
            }
        }
        #endregion

        /// <summary>
        /// Controls declared in the matching .ascx markup and bound by ASP.NET through their IDs.
        /// The base class uses most of them through the *Control accessor overrides at the end of
        /// the class.
        /// </summary>
        protected UserControl ifsLookupColumnSettings;
        protected UserControl ifcGetInformationInThisSite;
        /// <summary>
        /// Hidden once InitializeWithField knows the field's lookup web, and LabelWeb shows the web
        /// title in its place. OnSaveChange writes the web ID only while this drop-down is visible.
        /// </summary>
        protected DropDownList DropDownWeb;
        protected Label LabelWeb;
        protected UserControl ifcGetInformationInThisList;
        /// <summary>
        /// Hidden once a target list ID is known, with LabelList shown in its place. OnSaveChange
        /// writes the list only while this drop-down is visible.
        /// </summary>
        protected DropDownList DropDownList;
        protected Label LabelList;
        protected UserControl ifcDispayColumn;
        protected DropDownList DropDownField;
        protected UserControl ifcParentColumn;
        /// <summary>
        /// Lists candidate parent columns from the current list or content type. Its selection
        /// gates the filter column drop-down in OnPreRender.
        /// </summary>
        protected DropDownList DropDownParentLookupColumn;
        /// <summary>
        /// Shown instead of the parent drop-down only when SetParentLookupColumn finds neither a
        /// context list nor a content type. OnPreRender and OnSaveChange branch on its visibility.
        /// </summary>
        protected Label LabelParentColumn;
        protected UserControl ifcFilterColumn;
        /// <summary>
        /// Lists filterable columns from the target list. The first entry is always the blank
        /// "None" option inserted by SetTargetColumn, and OnPreRender falls back to it when no
        /// parent column is chosen.
        /// </summary>
        protected DropDownList DropDownCascadedFilterColumn;
        protected CheckBox CheckAllowMultiValue;
        protected HtmlGenericControl SpanDocLibWarning;
        protected EncodedLiteral EncodedLiteral3;
        protected CheckBox cbxUnlimitedLengthInDocLib;
        protected HtmlGenericControl SpanLengthWarning;
        protected EncodedLiteral EncodedLiteral4;
        protected CheckBox CheckUseFilterByView;
        protected HtmlTableCell CellListViewFilter;
        protected DropDownList DropDownView;
        protected UserControl FormFilterBySubFolder;
        protected CheckBox CheckUseFilterByFolders;
        protected HtmlTableCell CellSubFoldersFilter;
        protected DropDownList DropDownFolders;
        protected UserControl FormDocumentItemTypes;
        protected Literal LiteralItemsType;
        protected RadioButtonList DocumentRadioItemTypes;
        protected Literal LiteralItemAdding;
        protected HtmlTable Table1;
        protected RadioButton RadioNoAdding;
        protected RadioButton RadioCustomAdding;
        protected HtmlTable TableAddNewLink;
        protected Literal LiteralAddNewLinkText;
        protected TextBox TextAddNewLinkText;
        protected Literal LiteralItemEditing;
        protected RadioButtonList listItemsEditing;
        protected UserControl ifcDefaultValue;
        protected TextBox TextDefaultValue;
        protected UserControl ifcLabelDependentLookupFields;
        protected CheckBoxList CbxlDependentLookupFields;
        protected UserControl ifsCompatibilityMode;
        protected Literal LiteralCompatibilityModeDescription;
        protected UserControl FormDatabaseMode;
        protected RadioButtonList listDatabaseMode;
        protected CheckBox CheckUsePickerDialog;
        protected HtmlButton ButtonDown;
        protected Label lbAvailableListColumns;
        protected HtmlButton AddButton;
        protected HtmlButton ButtonUp;
        protected Label LabelRowLimit;
        protected HtmlControl PickerDialogArea;
        protected TextBox TextRowLimit;
        protected Label lbShowInPickerDialog;
        protected SPHtmlSelect SelectResult;
        protected SPHtmlSelect SelectCandidate;
        protected HtmlButton RemoveButton;
        protected GroupedItemPicker PickerShowFieldsPicker;

        /// <summary>
        /// Localized labels returned to the base class through STRINGS_DatabaseModes.
        /// </summary>
        private string[] strings_DatabaseModes = { Jaldevex_CascadedLookup.txt_DatabaseViewMode_ReadOnly, Jaldevex_CascadedLookup.txt_DatabaseViewMode_Edit };
        /// <summary>
        /// Six localized view-scope labels returned to the base class through
        /// STRINGS_DocumentViewModes.
        /// </summary>
        private string[] strings_DocumentViewModes =
        {
            Jaldevex_CascadedLookup.txt_ViewScope_ItemsAndFolders, Jaldevex_CascadedLookup.txt_ViewScope_ItemsAndFoldersRecursive,
            Jaldevex_CascadedLookup.txt_ViewScope_ItemsOnly, Jaldevex_CascadedLookup.txt_ViewScope_ItemsOnlyRecursive,
            Jaldevex_CascadedLookup.txt_ViewScope_FoldersOnly, Jaldevex_CascadedLookup.txt_ViewScope_FoldersOnlyRecursive
        };

        /// <summary>
        /// Supplies the cascaded lookup's localized texts and field type names to the shared
        /// conversion helper that the base editor creates through CreateLookupConverterFieldHelper.
        /// </summary>
        private class CascadedLookupConvertFieldHelper : CommonLookupFieldEditor.CommonLookupConvertFieldHelper
        {
            public CascadedLookupConvertFieldHelper(CommonLookupField field, SPList list)
                : base(field, list)
            {
            }

            protected override string Convert_ListColumns_SelectColumn
            {
                get { return Jaldevex_CascadedLookup.Convert_ListColumns_SelectColumn; }
            }

            protected override string ConvertFrom_ButtonText
            {
                get { return Jaldevex_CascadedLookup.ConvertFrom_ButtonText; }
            }

            protected override string ConvertFrom_ConfirmMessage
            {
                get { return Jaldevex_CascadedLookup.ConvertFrom_ConfirmMessage; }
            }

            protected override string ConvertFrom_FormControlTitle
            {
                get { return Jaldevex_CascadedLookup.ConvertFrom_FormControlTitle; }
            }

            protected override string ConvertFrom_FormSectionDescription
            {
                get { return Jaldevex_CascadedLookup.ConvertFrom_FormSectionDescription; }
            }

            protected override string ConvertFrom_FormSectionTitle
            {
                get { return Jaldevex_CascadedLookup.ConvertFrom_FormSectionTitle; }
            }

            protected override string ConvertTo_ButtonText
            {
                get { return Jaldevex_CascadedLookup.ConvertTo_ButtonText; }
            }

            protected override string ConvertTo_ConfirmMessage
            {
                get { return Jaldevex_CascadedLookup.ConvertTo_ConfirmMessage; }
            }

            protected override string ConvertTo_FormControlTitle
            {
                get { return Jaldevex_CascadedLookup.ConvertTo_FormControlTitle; }
            }

            protected override string ConvertTo_FormSectionDescription
            {
                get { return Jaldevex_CascadedLookup.ConvertTo_FormSectionDescription; }
            }

            protected override string ConvertTo_FormSectionTitle
            {
                get { return Jaldevex_CascadedLookup.ConvertTo_FormSectionTitle; }
            }

            protected override string LookupFieldTypeName
            {
                // Type name for the single-value field that the conversion helper works with.
                get { return "Jaldevex.CascadedLookup"; }
            }

            protected override string LookupMultiFieldTypeName
            {
                // Type name for the multi-value variant that the conversion helper works with.
                get { return "Jaldevex.CascadedLookupMulti"; }
            }
        }

        /// <summary>
        /// Filter used for the filter column drop-down. Hidden and read-only fields are rejected
        /// first. The ContentType field qualifies only when its list allows content types.
        /// Otherwise only choice, multi-choice, lookup (which includes user fields, as SPFieldUser
        /// derives from SPFieldLookup), boolean and text fields qualify.
        /// </summary>
        private bool CanBeFilteredColumn(SPField field)
        {
            bool result = false;

            if (field.Hidden || field.ReadOnlyField)
                return result;

            // The ContentType check comes before the type test, so the column's inclusion depends
            // only on the list setting, whatever the field's class.
            if (String.Equals(field.InternalName, "ContentType"))
                return field.ParentList.AllowContentTypes;

            result = (
                (field is SPFieldChoice) ||
                (field is SPFieldMultiChoice) ||
                (field is SPFieldLookup) ||
                (field is SPFieldBoolean) ||
                (field is SPFieldText)
            );

            return result;
        }

        /// <summary>
        /// Filter used for the parent column drop-down: visible, writable fields of the same five
        /// types, with no ContentType special case. SetParentLookupColumn adds a test that excludes
        /// the column being edited.
        /// </summary>
        private bool CanBeParentLookupColumn(SPField field)
        {
            bool result = false;

            if (!field.Hidden && !field.ReadOnlyField)
            {
                result = (
                    (field is SPFieldChoice) ||
                    (field is SPFieldMultiChoice) ||
                    (field is SPFieldLookup) ||
                    (field is SPFieldBoolean) ||
                    (field is SPFieldText)
                );
            }

            return result;
        }

        /// <summary>
        /// After the base builds its children, it sets localized section titles, labels and
        /// captions, but only on the first request.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            TryCatch.Run(
                delegate()
                {
                    if (!IsPostBack)
                    {
                        ((InputFormSection)ifsLookupColumnSettings).Title = Jaldevex_CascadedLookup.txt_LookupColumnSettings;
                        ((InputFormSection)ifsLookupColumnSettings).Description = Jaldevex_CascadedLookup.txt_PropertiesGroupDescription;
                        ((InputFormControl)ifcGetInformationInThisSite).LabelText = Jaldevex_CascadedLookup.txt_GetInformationInThisSite;
                        ((InputFormControl)ifcGetInformationInThisList).LabelText = Jaldevex_CascadedLookup.txt_GetInformationInThisList;
                        ((InputFormControl)ifcDispayColumn).LabelText = Jaldevex_CascadedLookup.txt_DisplayColumn;
                        ((InputFormControl)ifcParentColumn).LabelText = Jaldevex_CascadedLookup.txt_ParentColumn;
                        ((InputFormControl)ifcFilterColumn).LabelText = Jaldevex_CascadedLookup.txt_FilterColumn;

                        CheckUseFilterByView.Text = Jaldevex_CascadedLookup.txt_UseFilterByListView;
                        CheckUseFilterByView.ToolTip = Jaldevex_CascadedLookup.txt_UseFilterByListView;
                        LiteralAddNewLinkText.Text = Jaldevex_CascadedLookup.txt_AddNewLinkTextCaption;
                        // Sets the default add-new link text here; InitializeWithField later
                        // replaces it with the field's stored text or the class default.
                        TextAddNewLinkText.Text = Jaldevex_CascadedLookup.txt_AddNewLinkText;

                        CheckUseFilterByFolders.Text = Jaldevex_CascadedLookup.txt_FilterBySubFolder;
                        LiteralItemsType.Text = Jaldevex_CascadedLookup.txt_ViewScope;

                        ((InputFormSection)ifsCompatibilityMode).Title = Jaldevex_CascadedLookup.txt_CompatibilityMode;
                        LiteralCompatibilityModeDescription.Text = Jaldevex_CascadedLookup.txt_CompatibilityMode_desc;
                        ((InputFormControl)FormDatabaseMode).LabelText = Jaldevex_CascadedLookup.txt_DatabaseViewMode;
                        LiteralItemEditing.Text = Jaldevex_CascadedLookup.txt_AllowEditItemCaption;

                        ((InputFormControl)ifcDefaultValue).LabelText = Jaldevex_CascadedLookup.txt_DefaultValue;
                    }
                });
        }

        /// <summary>
        /// On the first request it loads the public key, hides the status bar and runs the license
        /// check, then ensures child controls and fills the web drop-down. The key must be loaded
        /// before CheckLicense decodes any record. licenselink is still empty at this point, which
        /// OnPreRender corrects with a second pass.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (!this.Page.IsPostBack)
            {
                using (HostingEnvironment.Impersonate())
                {
                    string pubkey = "<RSAKeyValue><Modulus>ueeQPV0R4JHo+Er1tG5xrSMXi4WoBmZUZ+DfGHK7Fr8x/t2o2Q0dFcr/vqdVZibCVeXc3+XVc6Ih+5Il1MiRtSUtarNMziZFGcfseW2sBt8bO8w5zPCw54gKorhjz7OgnVmHpedV6O2ZaOM6lwcYJQB0iZJrCdEUk6SyHbJMuh8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                    myRsa.LoadPublicFromXml(pubkey);
                    LicenseStatus.Visible = false;
                    CheckLicense();
                }
                this.EnsureChildControls();
                SetTargetWeb();
            }
        }

        /// <summary>
        /// Factory override that makes the base editor use the cascaded-lookup conversion texts and
        /// type names.
        /// </summary>
        protected override CommonLookupFieldEditor.CommonLookupConvertFieldHelper CreateLookupConverterFieldHelper(CommonLookupField field, SPList list)
        {
            return new CascadedLookupConvertFieldHelper(field, list);
        }

        /// <summary>
        /// Overrides the base fields-picker step with no work; SupporPickerDialog also returns
        /// false for this editor.
        /// </summary>
        protected override void FillFieldsPicker()
        {
        }

        /// <summary>
        /// Returns an empty string when the web drop-down is hidden, meaning the web is already
        /// fixed. Otherwise it returns the selected web ID in hyphenated GUID form.
        /// </summary>
        protected override string GetCurrentLookupWebID()
        {
            if (!DropDownWeb.Visible)
                return "";

            return DropDownWeb.SelectedValue;
        }

        /// <summary>
        /// Resolves the list selected in the web and list drop-downs and passes it, with the folder
        /// ID, to the base document-filtering setup. With either selection empty, nothing happens.
        /// A malformed ID makes the Guid constructor throw, and a missing list makes the Lists
        /// indexer throw.
        /// </summary>
        protected void InitializeDocumentFilteringSection(int folderId)
        {
            string webId = DropDownWeb.SelectedValue;
            string listId = DropDownList.SelectedValue;

            if (!string.IsNullOrEmpty(webId) && !string.IsNullOrEmpty(listId))
            {
                // Opens the web through the context site and disposes it when done; the base call
                // must finish inside this block while the list is still usable.
                using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(webId)))
                {
                    SPList list = web.Lists[new Guid(listId)];
                    base.InitializeDocumentFilteringSection(list, folderId);
                }
            }
        }

        /// <summary>
        /// After the base has applied the field, on the first request it verifies and records the
        /// field's lookup web, list, column and view in ViewState. It then rebuilds the drop-downs
        /// from those IDs, swaps the web and list drop-downs for labels where the target is fixed,
        /// and sets up the add-new-item options.
        /// </summary>
        protected override void InitializeWithField(CommonLookupField fieldLookup)
        {
            base.InitializeWithField(fieldLookup);
            
            TryCatch.Run(
                delegate()
                {
                    if (fieldLookup != null && !IsPostBack)
                    {
                        // Each nested RunWithoutException isolates one verification step, so a
                        // missing lookup column does not stop the view check.
                        TryCatch.RunWithoutException(
                            delegate()
                            {
                                using (SPWeb web = SPContext.Current.Site.OpenWeb(fieldLookup.LookupWebId))
                                {
                                    // Stored before the list is verified, so even when the list
                                    // lookup fails the web becomes fixed and its drop-down is
                                    // later hidden.
                                    TargetWebId = fieldLookup.LookupWebId.ToString();

                                    if (!string.IsNullOrEmpty(fieldLookup.LookupList))
                                    {
                                        Guid lookupListId = new Guid(fieldLookup.LookupList);
                                        SPList list = Utility.GetListById(web.Lists, lookupListId);
                                        if (list == null)
                                        {
                                            // Throwing here ends this block before TargetListId is
                                            // set, so the list drop-down stays visible and the
                                            // column and view checks are skipped.
                                            throw new SPException(String.Format("Lookup List is not founded. ListId: {0}", lookupListId));
                                        }

                                        TargetListId = fieldLookup.LookupList;

                                        TryCatch.RunWithoutException(
                                            delegate()
                                            {
                                                if (!string.IsNullOrEmpty(fieldLookup.LookupField))
                                                {
                                                    // Column lookup is by internal name. TargetColumnId
                                                    // keeps its "Title" default unless the stored column
                                                    // is found.
                                                    if (Utility.GetFieldByInternalName(list.Fields, fieldLookup.LookupField) == null)
                                                    {
                                                        throw new SPException(String.Format("Lookup Field is not founded. Field: {0}", fieldLookup.LookupField));
                                                    }
                                                    TargetColumnId = fieldLookup.LookupField;
                                                }
                                            });

                                        TryCatch.RunWithoutException(
                                            delegate()
                                            {
                                                string viewId = fieldLookup.ListViewFilter;
                                                if (!string.IsNullOrEmpty(viewId))
                                                {
                                                    // The view must exist in the lookup list before its
                                                    // ID is kept for preselection in the view drop-down.
                                                    if (Utility.GetViewById(list.Views, new Guid(viewId)) == null)
                                                    {
                                                        throw new SPException(String.Format("Filter View is not founded. ViewId: {0}", viewId));
                                                    }

                                                    TargetListViewId = fieldLookup.ListViewFilter;
                                                }
                                            });
                                    }
                                }
                            });
                    }

                    if (!IsPostBack)
                    {
                        // Refills the web, list, column and view drop-downs using the Target*
                        // values just stored, so the field's current settings appear preselected.
                        SetTargetWeb();
                        if (DropDownWeb.SelectedItem != null)
                        {
                            LabelWeb.Text = DropDownWeb.SelectedItem.Text;
                        }
                        if (DropDownList.SelectedItem != null)
                        {
                            LabelList.Text = DropDownList.SelectedItem.Text;
                        }
                        if (!string.IsNullOrEmpty(Request.Url.AbsoluteUri))
                        {
                            // Each drop-down is shown only while its target ID is empty; once the
                            // field has a list or web, that part is shown as read-only text.
                            LabelList.Visible = !string.IsNullOrEmpty(TargetListId);
                            LabelWeb.Visible = !string.IsNullOrEmpty(TargetWebId);
                            DropDownList.Visible = string.IsNullOrEmpty(TargetListId);
                            DropDownWeb.Visible = string.IsNullOrEmpty(TargetWebId);
                        }

                        CascadedLookupField fieldCascadedLookup = (fieldLookup as CascadedLookupField);

                        // Non-cascaded lookup fields default to no add-new link.
                        CascadedLookupAddNewItemType itemAdding = (fieldCascadedLookup == null) ? CascadedLookupAddNewItemType.None : fieldCascadedLookup.LookupAddItemType;

                        RadioNoAdding.Checked = (itemAdding == CascadedLookupAddNewItemType.None);
                        RadioCustomAdding.Checked = (itemAdding == CascadedLookupAddNewItemType.UsingNewItemForm);

                        // Builds the click handler for each radio button; {0} becomes 0 for no
                        // adding and 1 for custom adding, with the link-text table's client ID
                        // passed first.
                        string script = @"UpdateButtonTextEnabling('" + TableAddNewLink.ClientID + @"', {0} );";
                        RadioNoAdding.Attributes["onclick"] = string.Format(script, "0");
                        RadioCustomAdding.Attributes["onclick"] = string.Format(script, "1");

                        LiteralItemAdding.Text = Jaldevex_CascadedLookup.txt_AddNewItemCaption;
                        RadioNoAdding.Text = Jaldevex_CascadedLookup.txt_AllowAddNewItem_None;
                        RadioCustomAdding.Text = Jaldevex_CascadedLookup.txt_AllowAddNewItem_Custom;
                        // Uses the class default link text when the field is not a cascaded
                        // lookup.
                        TextAddNewLinkText.Text = (fieldCascadedLookup == null ? CascadedLookupField.PROPERTY_AddNewLinkText_DEFAULT : fieldCascadedLookup.AddNewLinkText);

                        // Uses the stored subfolder filter of the edited field, or 0 when there is
                        // no field yet.
                        int folderId = LookupField == null ? 0 : LookupField.SubFolderFilter;
                        InitializeDocumentFilteringSection(folderId);
                    }
                });
        }

        /// <summary>
        /// Loads the relationships editor user control by path relative to this control's
        /// directory.
        /// </summary>
        protected override CommonLookupRelationshipsEditor LoadLookupRelationshipsEditor()
        {
            return (CommonLookupRelationshipsEditor)LoadControl("CascadedLookupRelationshipsEditor.ascx");
        }

        /// <summary>
        /// On the first request it builds the license-management link, reloads the public key and
        /// reruns the license check, so the visible messages link to the central administration
        /// page. On every request it then syncs the add-new link table and the filter column's
        /// enabled state.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            using (HostingEnvironment.Impersonate())
            {
                // Same public key XML as in OnInit, loaded again before the second license pass.
                string pubkey = "<RSAKeyValue><Modulus>ueeQPV0R4JHo+Er1tG5xrSMXi4WoBmZUZ+DfGHK7Fr8x/t2o2Q0dFcr/vqdVZibCVeXc3+XVc6Ih+5Il1MiRtSUtarNMziZFGcfseW2sBt8bO8w5zPCw54gKorhjz7OgnVmHpedV6O2ZaOM6lwcYJQB0iZJrCdEUk6SyHbJMuh8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                if (!IsPostBack)
                {
                    // Both site objects are disposed in the finally block, whether or not building
                    // the link throws.
                    SPSite sss = null;
                    SPSite ssss = null;
                    try
                    {
                        sss = new SPSite(SPContext.Current.Site.Url);
                        SPWebApplication webApp = SPAdministrationWebApplication.Local;
                        // The link points at the first site collection of the central
                        // administration web application.
                        ssss = webApp.Sites[0];
                        SPServer ssssss = SPServer.Local;
                        string sen = ssssss.Id.ToString();
                        string siteid = sss.ID.ToString();
                        // The query string carries the current site collection ID and the local
                        // server ID, both in hyphenated form.
                        licenselink = ssss.Url + "/_admin/Jaldevex.CascadedLookupPL/ProductLicense.aspx?fid=6cd940d6-2114-45a3-93df-442997459821&sid=" + siteid + "&sv=" + sen;
                    }
                    finally
                    {
                        if (sss != null) sss.Dispose();
                        if (ssss != null) ssss.Dispose();
                    }
                    myRsa.LoadPublicFromXml(pubkey);
                    LicenseStatus.Visible = false;
                    // Runs after licenselink is set, so every message written in this pass carries
                    // the management link; the OnInit pass's messages are overwritten by this one.
                    CheckLicense();
                }
            }
            TryCatch.Run(delegate ()
            {
                // Fixed at true, which keeps the custom-adding radio visible.
                bool Lookup365 = true;
                if (!Lookup365 && RadioCustomAdding.Checked)
                {
                    RadioNoAdding.Checked = true;
                }
                RadioCustomAdding.Visible = Lookup365;
                // The link-text table is displayed only while custom adding is checked; the radio
                // buttons' onclick script toggles it on the client.
                TableAddNewLink.Style[HtmlTextWriterStyle.Display] = RadioCustomAdding.Checked ? "" : "none";

                // With no parent column chosen and the parent drop-down in use, the filter column
                // is disabled and reset to the blank "None" entry that SetTargetColumn always puts
                // first.
                if (string.IsNullOrEmpty(this.DropDownParentLookupColumn.SelectedValue) && !LabelParentColumn.Visible)
                {
                    DropDownCascadedFilterColumn.Enabled = false;
                    DropDownCascadedFilterColumn.SelectedIndex = 0;
                }
                else
                {
                    DropDownCascadedFilterColumn.Enabled = true;
                }
            });
        }

        /// <summary>
        /// After the base saves the shared settings, it writes the lookup web and list, the add-new
        /// mode and text, and the parent and filter columns to the field.
        /// </summary>
        protected override void OnSaveChange(CommonLookupField fieldLookup, bool isNewField)
        {
            base.OnSaveChange(fieldLookup, isNewField);

            TryCatch.Run(delegate()
            {
                if (fieldLookup != null)
                {
                    if (this.DropDownWeb.Visible)
                    {
                        // On SharePoint 2010 the web ID goes through the LookupWebId property;
                        // otherwise it is written as the field's WebId schema attribute.
                        if (Utility.IsSharePoint2010)
                        {
                            fieldLookup.LookupWebId = new Guid(this.DropDownWeb.SelectedValue);
                        }
                        else
                        {
                            fieldLookup.Helper.SetFieldAttributeValue("WebId", this.DropDownWeb.SelectedValue);
                        }
                    }

                    if (this.DropDownList.Visible)
                    {
                        // A new field takes the list through the LookupList property; an existing
                        // field gets its List schema attribute rewritten.
                        if (isNewField)
                        {
                            fieldLookup.LookupList = this.DropDownList.SelectedValue;
                        }
                        else
                        {
                            fieldLookup.Helper.SetFieldAttributeValue("List", this.DropDownList.SelectedValue);
                        }
                    }

                    CascadedLookupAddNewItemType addingType = CascadedLookupAddNewItemType.None;
                    // Defaults to None when neither radio is checked.
                    if (this.RadioNoAdding.Checked)
                    {
                        addingType = CascadedLookupAddNewItemType.None;
                    }
                    else if (this.RadioCustomAdding.Checked)
                    {
                        addingType = CascadedLookupAddNewItemType.UsingNewItemForm;
                    }
                    // The adding type is stored as its integer enum value.
                    fieldLookup.Helper.SetPropertyValue("ItemsAddingType", (int)addingType, isNewField);

                    // The link text is written only for custom adding, so switching to None keeps
                    // whatever text was stored before.
                    if (addingType == CascadedLookupAddNewItemType.UsingNewItemForm)
                    {
                        fieldLookup.Helper.SetPropertyValue("AddNewLinkText", this.TextAddNewLinkText.Text, isNewField);
                    }

                    string filterLookupColumnId = "";
                    // With the parent drop-down in use, the parent column is saved, and the filter
                    // column is saved only when a parent is set. An empty parent stores an empty
                    // filter as well.
                    if (!this.LabelParentColumn.Visible)
                    {
                        string value = this.DropDownParentLookupColumn.SelectedValue;
                        fieldLookup.Helper.SetPropertyValue("ParentLookupColumn", value, isNewField);
                        filterLookupColumnId = string.IsNullOrEmpty(value) ? "" : this.DropDownCascadedFilterColumn.SelectedValue;
                    }
                    else
                    {
                        // In label mode the parent column is not rewritten, and the filter
                        // selection is saved as chosen.
                        filterLookupColumnId = this.DropDownCascadedFilterColumn.SelectedValue;
                    }

                    fieldLookup.Helper.SetPropertyValue("FilteredLookupColumn", filterLookupColumnId, isNewField);
                }
            });
        }

        /// <summary>
        /// Handles a change of target list: reloads the display, parent and filter columns and the
        /// views for the new list, refreshes the relationships editor, resets document filtering to
        /// folder 0 and moves focus to the display column.
        /// </summary>
        protected void SelectedTargetListChanged(object sender, EventArgs args)
        {
            TryCatch.Run(delegate()
            {
                if (DropDownList.SelectedIndex > -1)
                {
                    // When the web drop-down has no items, the web ID stored in ViewState is used
                    // instead.
                    string webId = DropDownWeb.Items.Count > 0 ? DropDownWeb.SelectedValue : this.TargetWebId;

                    SetTargetColumn(webId, DropDownList.SelectedValue);

                    SetTargetListView(webId, DropDownList.SelectedValue);

                    InitializeRelationshipsEditorWithField(true, false);

                    InitializeDocumentFilteringSection(0);

                    this.Page.SetFocus(DropDownField);
                }
            });
        }

        /// <summary>
        /// Handles a change of target web: refills the list drop-down, which in turn reloads
        /// columns and views for the first selected list, then refreshes the relationships editor
        /// and focuses the list drop-down.
        /// </summary>
        protected void SelectedTargetWebChanged(object sender, EventArgs args)
        {
            TryCatch.Run(delegate()
            {
                if (DropDownWeb.SelectedIndex > -1)
                {
                    SetTargetList(DropDownWeb.SelectedValue, true);
                    InitializeRelationshipsEditorWithField(true, true);

                    this.Page.SetFocus(DropDownList);
                }
            });
        }

        /// <summary>
        /// Predicate that decides whether a field enters a column drop-down; CanBeFilteredColumn
        /// and CanBeParentLookupColumn both fit it.
        /// </summary>
        delegate bool CheckColumnHandler(SPField field);

        /// <summary>
        /// Fills the parent column drop-down from the current list's fields, or from the current
        /// content type's fields when there is no context list. When neither exists and the field
        /// already names a parent, that name is shown as a label instead.
        /// </summary>
        private void SetParentLookupColumn(CascadedLookupField fieldCascadedLookup)
        {
            SPFieldCollection fields = null;
            SPList list = SPContext.Current.List;

            if (list != null)
            {
                //? List
                fields = list.Fields;
            }
            else if (this.CurrentContentType != null)
            {
                fields = this.CurrentContentType.Fields;
            }
            else if (fieldCascadedLookup != null && !string.IsNullOrEmpty(fieldCascadedLookup.CascadedLookupParentColumnName))
            {
                //? Form EndEdit mode
                LabelParentColumn.Text = fieldCascadedLookup.CascadedLookupParentColumnName;
                // In this case fields stays null, so the call below leaves the hidden drop-down
                // with only the blank entry.
                LabelParentColumn.Visible = true;
                DropDownParentLookupColumn.Visible = false;

            }

            // Preselects the stored parent column name. The predicate drops the field being
            // edited, so a column cannot be chosen as its own parent.
            SetTargetColumn(DropDownParentLookupColumn, fields,
                fieldCascadedLookup == null ? "" : fieldCascadedLookup.CascadedLookupParentColumnName, true,
                field => CanBeParentLookupColumn(field) && (fieldCascadedLookup == null || !field.Id.Equals(fieldCascadedLookup.Id))
            );
        }

        /// <summary>
        /// Clears and refills the display column drop-down for the chosen list, then refills the
        /// parent and filter drop-downs. Both IDs must be non-empty; otherwise the display
        /// drop-down is left empty and the other two are untouched.
        /// </summary>
        private void SetTargetColumn(string webId, string selectedListId)
        {
            DropDownField.Items.Clear();

            if (!string.IsNullOrEmpty(webId) && !string.IsNullOrEmpty(selectedListId))
            {
                using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(webId)))
                {
                    SPList list = web.Lists[new Guid(selectedListId)];

                    // The base fills the display column list, preselecting TargetColumnId, which
                    // defaults to "Title".
                    base.SetTargetColumn(list, TargetColumnId);

                    CascadedLookupField fieldCascadedLookup = this.LookupField as CascadedLookupField;
                    SetParentLookupColumn(fieldCascadedLookup);

                    // Filter candidates come from the target list, while parent candidates come
                    // from the list or content type being edited.
                    SetTargetColumn(DropDownCascadedFilterColumn, list.Fields,
                        fieldCascadedLookup == null ? "" : fieldCascadedLookup.CascadedLookupFilterColumnName, true, CanBeFilteredColumn);

                    // Client script receives the filter drop-down's client ID so a parent change
                    // can update it in the browser.
                    DropDownParentLookupColumn.Attributes["onchange"] = string.Format("CascadedLookup_OnChangeParent( this,'{0}')", DropDownCascadedFilterColumn.ClientID);
                }
            }
        }

        /// <summary>
        /// Rebuilds ctrlList from the fields that pass handler, sorted by display text, optionally
        /// with a blank "None" entry first, then hands the items and the wanted selection to
        /// ControlUtility.AddItemToDropDown.
        /// </summary>
        private void SetTargetColumn(DropDownList ctrlList, SPFieldCollection fields, string selColumnID, bool addBlank, CheckColumnHandler handler)
        {
            ctrlList.Items.Clear();

            Utility.GoToAllFieldsDelegate delegatePerformWorkField = null;

            List<ListItem> columns = new List<ListItem>();

            if (fields != null)
            {
                if (delegatePerformWorkField == null)
                {
                    delegatePerformWorkField = delegate (SPField field)
                    {
                        if (handler(field))
                        {
                            // Display text is the title, a space, the authoring info and a
                            // trailing space, so a field titled "Region" with empty authoring info
                            // shows as "Region" followed by two spaces. The value is the internal
                            // name, which is what callers save.
                            ListItem newItem = new ListItem()
                            {
                                Text = field.Title + " " + field.AuthoringInfo + " ",
                                Value = field.InternalName
                            };
                            columns.Add(newItem);
                        }
                    };
                }

                Utility.GoToAllFields(fields, delegatePerformWorkField);

                if (0 < columns.Count)
                {
                    // string.CompareTo is culture-sensitive, so the order follows the current
                    // culture's collation.
                    columns.Sort(
                        delegate(ListItem item1, ListItem item2)
                        {
                            return item1.Text.CompareTo(item2.Text);
                        }
                    );
                }
            }

            // The blank entry is inserted after sorting so it always stays at index 0, with an
            // empty value that callers read as "no column".
            if (addBlank)
            {
                ListItem newItemNone = new ListItem(SPResource.GetString("LookupFieldNoneOption", new object[0]), "");
                columns.Insert(0, newItemNone);
            }

            ControlUtility.AddItemToDropDown(ctrlList, columns, selColumnID, false);
        }

        /// <summary>
        /// Lists the non-hidden lists of the given web with IDs in braced lowercase form, the
        /// format TargetListId stores, so a saved list can be preselected. It then loads views, and
        /// columns when setTargetColumn is true, for the list that ends up selected.
        /// </summary>
        private void SetTargetList(string selectedWebId, bool setTargetColumn)
        {
            DropDownList.Items.Clear();

            if (!string.IsNullOrEmpty(selectedWebId))
            {
                using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(selectedWebId)))
                {
                    List<ListItem> list = new List<ListItem>();
                    foreach (SPList l in web.Lists)
                    {
                        if (!l.Hidden)
                        {
                            // Guid.ToString("B") yields lowercase hex in braces, matching the
                            // TargetListId setter's normalization.
                            list.Add(new ListItem(l.Title, l.ID.ToString("B")));
                        }
                    }

                    base.AddItemToDropDown(DropDownList, list, TargetListId);

                    //? Binds the Lookup fields
                    if (list.Count > 0)
                    {
                        // Callers that load columns separately pass false to skip this step.
                        if (setTargetColumn)
                        {
                            SetTargetColumn(selectedWebId, DropDownList.SelectedValue);
                        }

                        SetTargetListView(selectedWebId, DropDownList.SelectedValue);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the view drop-down, then lets the base fill it for the chosen list, preselecting
        /// TargetListViewId. With either ID empty, it stays empty.
        /// </summary>
        private void SetTargetListView(string webId, string selectedListId)
        {
            DropDownView.Items.Clear();

            if (!string.IsNullOrEmpty(webId) && !string.IsNullOrEmpty(selectedListId))
            {
                using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(webId)))
                {
                    SPList list = web.Lists[new Guid(selectedListId)];

                    base.SetTargetListView(list, TargetListViewId);
                }
            }
        }

        /// <summary>
        /// Lists every web of the current site collection and preselects the stored target web, or
        /// the current web when none is stored, then cascades into the list drop-down.
        /// </summary>
        private void SetTargetWeb()
        {
            DropDownWeb.Items.Clear();
            List<ListItem> list = new List<ListItem>();

            Dictionary<Guid, string> webList = Utility.GetCurrentSiteAllWebs();
            foreach (KeyValuePair<Guid, string> p in webList)
            {
                list.Add(new ListItem(p.Value, p.Key.ToString()));
            }

            SPWeb currentWeb = SPContext.Current.Web;

            // Both the stored ID and the current web's ID use the hyphenated GUID form, matching
            // the item values added above.
            string webId = string.IsNullOrEmpty(TargetWebId) ? currentWeb.ID.ToString() : TargetWebId;
            base.AddItemToDropDown(DropDownWeb, list, webId);

            //? Binds the Lookup lists
            if (list.Count > 0)
            {
                SetTargetList(DropDownWeb.SelectedValue, true);
            }
        }

        /// <summary>
        /// Accessors from here to the end hand the base class the controls and texts declared in
        /// this class.
        /// </summary>
        protected override HtmlButton AddButtonControl
        {
            get { return AddButton; }
        }

        protected override Label AvailableListColumnsControl
        {
            get { return lbAvailableListColumns; }
        }

        protected override HtmlButton ButtonDownControl
        {
            get { return ButtonDown; }
        }

        protected override HtmlButton ButtonUpControl
        {
            get { return ButtonUp; }
        }

        protected override HtmlControl CellListViewFilterControl
        {
            get { return CellListViewFilter; }
        }

        protected override HtmlControl CellSubFoldersFilterControl
        {
            get { return CellSubFoldersFilter; }
        }

        protected override CheckBox CheckAllowMultiValueControl
        {
            get { return CheckAllowMultiValue; }
        }

        protected override CheckBoxList CheckListDependentLookupFieldsControl
        {
            get { return CbxlDependentLookupFields; }
        }

        protected override CheckBox CheckUseFilterByFoldersControl
        {
            get { return CheckUseFilterByFolders; }
        }

        protected override CheckBox CheckUseFilterByViewControl
        {
            get { return CheckUseFilterByView; }
        }

        protected override CheckBox CheckUsePickerDialogControl
        {
            get { return CheckUsePickerDialog; }
        }

        protected override RadioButtonList DatabaseModeControl
        {
            get { return listDatabaseMode; }
        }

        /// <summary>
        /// True for this editor.
        /// </summary>
        protected override bool DisplayAsNewSection
        {
            get { return true; }
        }

        protected override RadioButtonList DocumentRadioItemTypesControl
        {
            get { return DocumentRadioItemTypes; }
        }

        protected override DropDownList DropDownFieldControl
        {
            get { return DropDownField; }
        }

        protected override DropDownList DropDownFoldersControl
        {
            get { return DropDownFolders; }
        }

        protected override DropDownList DropDownViewControl
        {
            get { return DropDownView; }
        }

        protected override InputFormControl FormDocumentItemTypesControl
        {
            get { return this.FormDocumentItemTypes as InputFormControl; }
        }

        protected override InputFormControl FormFilterBySubFolderControl
        {
            get { return this.FormFilterBySubFolder as InputFormControl; }
        }

        protected override InputFormControl FormLabelDependentLookupFieldsControl
        {
            get { return this.ifcLabelDependentLookupFields as InputFormControl; }
        }

        protected override RadioButtonList ItemsEditingControl
        {
            get { return this.listItemsEditing; }
        }

        protected override Label LabelRowLimitControl
        {
            get { return LabelRowLimit; }
        }

        protected override Literal LiteralItemsTypeControl
        {
            get { return LiteralItemsType; }
        }

        protected override HtmlControl PickerDialogAreaControl
        {
            get { return PickerDialogArea; }
        }

        protected override GroupedItemPicker PickerShowFieldsPickerControl
        {
            get { return PickerShowFieldsPicker; }
        }

        protected override HtmlButton RemoveButtonControl
        {
            get { return RemoveButton; }
        }

        protected override SPHtmlSelect SelectCandidateControl
        {
            get { return SelectCandidate; }
        }

        protected override SPHtmlSelect SelectResultControl
        {
            get { return SelectResult; }
        }

        protected override Label ShowInPickerDialogControl
        {
            get { return lbShowInPickerDialog; }
        }

        protected override HtmlGenericControl SpanDocLibWarningControl
        {
            get { return SpanDocLibWarning; }
        }

        protected override HtmlGenericControl SpanLengthWarningControl
        {
            get { return SpanLengthWarning; }
        }

        protected override string STRING_AllowItemEditing_Custom
        {
            get { return Jaldevex_CascadedLookup.txt_AllowEditItem_Custom; }
        }

        protected override string STRING_AllowItemEditing_None
        {
            get { return Jaldevex_CascadedLookup.txt_AllowEditItem_None; }
        }

        protected override string[] STRINGS_DatabaseModes
        {
            get { return strings_DatabaseModes; }
        }

        protected override string[] STRINGS_DocumentViewModes
        {
            get { return strings_DocumentViewModes; }
        }

        /// <summary>
        /// False for this editor, even though the picker controls are still exposed above.
        /// </summary>
        protected override bool SupporPickerDialog
        {
            get { return false; }
        }

        /// <summary>
        /// Display column internal name kept in ViewState across postbacks; it reads "Title" until
        /// something is stored.
        /// </summary>
        private string TargetColumnId
        {
            get
            {
                object value = ViewState["TargetColumnId"];
                if (null == value)
                    return "Title";

                return (string)value;
            }

            set
            {
                ViewState["TargetColumnId"] = value;
            }
        }

        /// <summary>
        /// Lookup list ID kept in ViewState. The setter ignores null or empty values, so a stored
        /// ID cannot be cleared through it, and it normalizes any GUID text to lowercase braced
        /// form. A non-GUID string throws FormatException.
        /// </summary>
        private string TargetListId
        {
            get
            {
                object value = ViewState["TargetListId"];
                if (null == value)
                    return "";

                return (string)value;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    ViewState["TargetListId"] = new Guid(value.ToLower()).ToString("B");
                }
            }
        }

        /// <summary>
        /// View ID kept in ViewState as given, empty until set.
        /// </summary>
        private string TargetListViewId
        {
            get
            {
                object value = ViewState["TargetListViewId"];
                if (null == value)
                    return "";

                return (string)value;
            }

            set
            {
                ViewState["TargetListViewId"] = value;
            }
        }

        /// <summary>
        /// Lookup web ID kept in ViewState as given. Empty means no fixed web, which keeps the web
        /// drop-down visible and lets SetTargetWeb fall back to the current web.
        /// </summary>
        private string TargetWebId
        {
            get
            {
                object value = ViewState["TargetWebId"];
                if (null == value)
                    return "";

                return (string)value;
            }

            set
            {
                ViewState["TargetWebId"] = value;
            }
        }

        protected override TextBox TextDefaultValueControl
        {
            get { return TextDefaultValue; }
        }

        protected override TextBox TextRowLimitControl
        {
            get { return TextRowLimit; }
        }

        protected override CheckBox UnlimitedLengthInDocLibControl
        {
            get { return cbxUnlimitedLengthInDocLib; }
        }
    }
}
