/*
 * Drives the document picker dialog of the example host over HTTP and checks what the dialog
 * returns. Dialog builds the dialog's address from the SPList value that the host page embeds,
 * CheckBoxOf finds a tree node's checkbox by its link text, and the host's PostBack submits ticks,
 * node selections or the OK button. The first test feeds the returned values back into the host
 * page, as its hidden picker input would, and so closes the loop. The last test runs in-process on
 * a StandInSite and round-trips a web, a list, a folder and a file through SPObject's Serialize
 * and Deserialize.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Jaldevex.Common;
using Microsoft.SharePoint;
using Xunit;

namespace Jaldevex.Tests
{
    /// <summary>
    /// xUnit creates one ExampleHost for the whole class, so every test here talks to the same
    /// running host and its data.
    /// </summary>
    public class DocumentPickerTests : IClassFixture<ExampleHost>
    {
        /// <summary>
        /// The tree's client id prefix: a checkbox's name is this, then "_cs_", then digits and
        /// underscores.
        /// </summary>
        private const string Tree = "ctl00_PlaceHolderDialogBodySection_Tree";
        private readonly ExampleHost _host;

        public DocumentPickerTests(ExampleHost host)
        {
            _host = host;
        }

        /// <summary>The dialog as pickerbase.js opens it for the host page's picker of Documents' files.</summary>
        private string Dialog(string control, int allowChoose, bool multiple)
        {
            // The picker on /PickDocuments.aspx carries its root as "SPList:" followed by
            // everything up to the next ampersand. That value is passed on as rootDoc,
            // URL-encoded.
            string root = Regex.Match(_host.Get("/PickDocuments.aspx"), "SPList:[^&]*").Value;
            // alwChs takes the ESPObjectType flags as an int, and mltVal takes the bool as "True"
            // or "False" through string concatenation.
            return _host.Get("/_layouts/DocumentPickerDialog.aspx?srvCntrl=" + control + "&alwChs=" + allowChoose + "&mltVal=" + multiple + "&rootDoc=" + HttpUtility.UrlEncode(root));
        }

        private static string CheckBoxOf(string dialog, string text)
        {
            // Group 1 is the checkbox's name, taken only when the checkbox is directly followed by
            // a link whose text is exactly the given text; with no such node the result is an
            // empty string.
            return Regex.Match(dialog, "<input name=\"(" + Tree + "_cs_[0-9_]+)\" type=\"checkbox\" /><a [^>]*>" + Regex.Escape(text) + "</a>").Groups[1].Value;
        }

        [Fact]
        public void OkReturnsTheTickedFilesAndThePickerReadsThemBack()
        {
            // Only SPFile may be chosen, and several at once.
            string dialog = Dialog("Multiple", (int)ESPObjectType.SPFile, true);

            // A ticked checkbox posts "on" under its name, as a browser does, and the OK button's
            // name makes the page handle that click.
            string closing = _host.PostBack(dialog, new NameValueCollection { { CheckBoxOf(dialog, "Welcome.txt"), "on" }, { CheckBoxOf(dialog, "Price list.txt"), "on" }, { "ctl00$OkButton", "OK" } });
            // Each DocItem has four quoted strings, and groups 1 to 3 capture the last three: url,
            // title and serialized value, as the Reports DocItem in the next test shows.
            MatchCollection items = Regex.Matches(closing, "new DocItem\\(\"[^\"]*\", \"([^\"]*)\", \"([^\"]*)\", \"([^\"]*)\"\\)");
            // Price list.txt comes first, although Welcome.txt's box is the first posted field.
            Assert.Equal(new[] { "Price list.txt", "Welcome.txt" }, items.Cast<Match>().Select(m => m.Groups[2].Value));
            Assert.Contains("} doCallBack();", closing);

            // What pickerbase.js puts into the picker's hidden input, posted back with the host page.
            string value = string.Concat(items.Cast<Match>().Select(m => m.Groups[3].Value + "|"));
            // The hidden input holds each serialized value followed by a pipe, the last one
            // included.
            string page = _host.PostBack(_host.Get("/PickDocuments.aspx"), new NameValueCollection { { "Multiple", value }, { "Submit", "Submit" } });
            // The host page lists each file as title then url, in the order of the posted values.
            Assert.Contains("<h2>Multiple</h2><ul><li>Price list.txt /Documents/Price list.txt</li><li>Welcome.txt /Documents/Welcome.txt</li></ul>", page);
        }

        [Fact]
        public void OnlyTheAllowedTypesCanBeChosen()
        {
            // Lists and folders may be chosen but files may not, so only Documents and Reports
            // carry a checkbox.
            string dialog = Dialog("Multiple", (int)(ESPObjectType.SPList | ESPObjectType.SPFolder), true);
            Assert.Equal(new[] { "Documents", "Reports" }, Regex.Matches(dialog, "type=\"checkbox\" /><a [^>]*>([^<]*)</a>").Cast<Match>().Select(m => m.Groups[1].Value));

            // Single selection: a node of another type only expands, an allowed one is returned.
            dialog = Dialog("Single", (int)ESPObjectType.SPFolder, false);
            // "sel|0" selects the first root node, the Documents list. Folders alone are allowed,
            // so the button only closes the window.
            string afterList = _host.PostBack(dialog, new NameValueCollection { { "__EVENTTARGET", "ctl00$PlaceHolderDialogBodySection$Tree" }, { "__EVENTARGUMENT", "sel|0" } });
            Assert.Contains("onclick=\"window.close(); return false;\"", afterList);
            // This post starts from the unchanged dialog, not from afterList. "sel|0_0" is the
            // first child node, the Reports folder, so returnValue becomes a one-item array with
            // its DocItem.
            string afterFolder = _host.PostBack(dialog, new NameValueCollection { { "__EVENTTARGET", "ctl00$PlaceHolderDialogBodySection$Tree" }, { "__EVENTARGUMENT", "sel|0_0" } });
            Assert.Contains("returnValue = [new DocItem(\"/_layouts/Images/folder.gif\", \"/Documents/Reports\", \"Reports\", \"SPFolder:", afterFolder);
        }

        [Fact]
        public void WebListFolderAndFileRoundTripThroughTheirSerializedValue()
        {
            StandInSite site = new StandInSite();
            // Serialize and Deserialize run inside the test process, so a request for the site's
            // address and an SPContext on its web are made current first.
            HttpContext.Current = new HttpContext(new HttpRequest("", site.Web.Url + "/", ""), new HttpResponse(TextWriter.Null));
            SPContext.Current = new SPContext(site.Web);
            // Lists.Add returns the new list's id, and the indexer looks the list up by that id.
            SPList library = site.Web.Lists[site.Web.Lists.Add("Documents", "", SPListTemplateType.DocumentLibrary)];
            SPFolder folder = library.RootFolder.SubFolders.Add("Reports");
            // The last argument lets the file replace an existing one of the same name.
            SPFile file = folder.Files.Add("2026.txt", Encoding.UTF8.GetBytes("Report"), true);
            string web = site.Web.ServerRelativeUrl;

            // Each case pairs an object with the "title url" it must read back as, where the url
            // is server-relative and starts with the web's own.
            foreach (Tuple<SPObject, string> known in new[]
            {
                Tuple.Create(new SPObject(site.Web), "Test " + web),
                Tuple.Create(new SPObject(library), "Documents " + web + "/Documents"),
                Tuple.Create(new SPObject(folder), "Reports " + web + "/Documents/Reports"),
                Tuple.Create(new SPObject(file), "2026.txt " + web + "/Documents/Reports/2026.txt"),
            })
            {
                // Deserialize needs the site's id besides the string, and each read object is
                // disposed after its checks.
                using (SPObject read = SPObject.Deserialize(known.Item1.Serialize(), site.Web.Site.ID))
                {
                    Assert.Equal(known.Item1.ObjectType, read.ObjectType);
                    Assert.Equal(known.Item1.ID, read.ID);
                    // For example, the file must read back as "2026.txt " + web +
                    // "/Documents/Reports/2026.txt".
                    Assert.Equal(known.Item2, read.Title + " " + read.Url);
                }
            }
        }
    }
}
