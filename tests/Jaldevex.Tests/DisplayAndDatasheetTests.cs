/*
 * Checks, through the shared example host, how lookup values render in the Orders display form and
 * in the datasheet view's schema. The Carrier value from the partners web must link to that web's
 * listform.aspx, and it opens a popup only outside a dialog. The datasheet schema must report both
 * the cascaded City column and the Carrier column as Lookup, with City read-only.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Xunit;

namespace Jaldevex.Tests
{
    /// <summary>J10 (the value in the display form, across webs) and J11 (the datasheet view).</summary>
    public class DisplayAndDatasheetTests : IClassFixture<ExampleHost>
    {
        private readonly ExampleHost _host;

        public DisplayAndDatasheetTests(ExampleHost host)
        {
            _host = host;
        }

        [Fact]
        public void CrossWebValueLinksToTheItemsDisplayFormInItsWeb()
        {
            string form = _host.Get("/Lists/Orders/DispForm.aspx?ID=1");

            // Captures the href of the Road Freight link whose onclick opens a popup and then
            // refreshes the page.
            Match link = Regex.Match(form, "onclick=\"OpenPopUpPage\\('[^']*', RefreshPage\\); return false;\" href=\"([^\"]*)\">Road Freight</a>");
            // PageType=4 with the list's braced GUID, item ID 2 and RootFolder=*, under the
            // partners web's _layouts.
            Assert.Matches("^http://[^/]*/partners/_layouts/listform\\.aspx\\?PageType=4&ListId=\\{[-0-9a-f]{36}\\}&ID=2&RootFolder=\\*$", link.Groups[1].Value);
            // Only the path and query are requested, because the host's Get takes a site-relative
            // address.
            string target = _host.Get(new Uri(link.Groups[1].Value).PathAndQuery);
            Assert.Contains("<h1>Carriers</h1>", target);
            Assert.Contains("<span id=\"Field_Title\">Road Freight</span>", target);
        }

        [Fact]
        public void InADialogTheCrossWebLinkOpensNoPopUp()
        {
            // With IsDlg=1 the value must be a plain link, with no onclick.
            string form = _host.Get("/Lists/Orders/DispForm.aspx?ID=1&IsDlg=1");

            Assert.Matches("<span id=\"Field_Carrier\"><a href=\"[^\"]*/partners/_layouts/listform\\.aspx[^\"]*\">Road Freight</a></span>", form);
        }

        [Fact]
        public void DatasheetGetsCascadedColumnsAsLookupsReadOnlyInReadOnlyMode()
        {
            string view = _host.Get("/Lists/Orders/AllItems.aspx");
            // Follows the Datasheet link, whose href is HTML-decoded first.
            string datasheet = _host.Get(HttpUtility.HtmlDecode(Regex.Match(view, "<a id=\"Datasheet\" href=\"([^\"]*)\"").Groups[1].Value));

            XmlDocument schema = new XmlDocument();
            // The schema is HTML-encoded XML inside the pre element. Singleline lets . cross line
            // breaks, and the lazy match stops at the first </pre>.
            schema.LoadXml(HttpUtility.HtmlDecode(Regex.Match(datasheet, "<pre class=\"ms-listschema\">(.*?)</pre>", RegexOptions.Singleline).Groups[1].Value));
            XmlElement city = (XmlElement)schema.SelectSingleNode("//Field[@Name='City']");
            XmlElement carrier = (XmlElement)schema.SelectSingleNode("//Field[@Name='Carrier']");
            // City must be a read-only Lookup, while Carrier is a Lookup that stays editable.
            Assert.Equal("Lookup TRUE", city.GetAttribute("Type") + " " + city.GetAttribute("ReadOnly"));
            Assert.Equal("Lookup FALSE", carrier.GetAttribute("Type") + " " + carrier.GetAttribute("ReadOnly"));
        }
    }
}
