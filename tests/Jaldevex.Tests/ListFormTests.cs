/*
 * Tests the example host's list forms over HTTP. They cover a NewForm round trip on Cities, the
 * Orders City drop-down that a chosen Country narrows, the deduplication of cities with the same
 * title, and the multi-lookup picker, whose choices follow the Country and whose posted picks
 * outside those choices are dropped on save. Narrowing works like the page's script: a postback
 * whose __EVENTTARGET is the child control's _Content. Options and Hidden read a control's state
 * back from the returned HTML by its name.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Jaldevex.Tests
{
    public class ListFormTests : IClassFixture<ExampleHost>
    {
        private readonly ExampleHost _host;

        public ListFormTests(ExampleHost host)
        {
            _host = host;
        }

        internal static string Options(string page, string select)
        {
            // Singleline lets .*? run across lines, and the lazy match stops at the first
            // </select>.
            string list = Regex.Match(page, "<select name=\"" + Regex.Escape(select) + "\".*?</select>", RegexOptions.Singleline).Value;
            // Gives the option texts comma-joined in page order, or an empty string when there is
            // no such select.
            return string.Join(",", Regex.Matches(list, "<option[^>]*>([^<]*)</option>").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void NewFormRoundTripsAnItem()
        {
            string form = _host.Get("/Lists/Cities/NewForm.aspx");

            // Country 1 is France.
            string view = _host.PostBack(form, new NameValueCollection { { "Field_Title$TextField", "Toulouse" }, { "Field_Country$Lookup", "1" }, { "Save", "Save" } });

            Assert.Contains("<td>Toulouse</td><td><a href=\"/Lists/Countries/DispForm.aspx?ID=1\">France</a></td>", view);
        }

        [Fact]
        public void ChoosingTheCountryNarrowsTheCitiesAndSaveStoresBoth()
        {
            string form = _host.Get("/Lists/Orders/NewForm.aspx");
            // Before a country is chosen, the city drop-down offers only (None).
            Assert.Equal("(None)", Options(form, "Field_City$Lookup"));

            // What cascadedlookup.js does when the parent changes: post back to the child's content.
            form = _host.PostBack(form, new NameValueCollection { { "__EVENTTARGET", "Field_City$_Content" }, { "Field_Country$Lookup", "2" }, { "Field_City$Lookup", "0" } });
            // Country 2 (Germany) brings its cities, and "0" posts (None) for the city.
            Assert.Equal("(None),Berlin,Hamburg,Munich", Options(form, "Field_City$Lookup"));

            // Posted from the narrowed form, so 5 (Munich) is among the offered values.
            string view = _host.PostBack(form, new NameValueCollection { { "Field_Title$TextField", "Order 1" }, { "Field_Country$Lookup", "2" }, { "Field_City$Lookup", "5" }, { "Save", "Save" } });
            Assert.Contains("<td>Order 1</td><td><a href=\"/Lists/Countries/DispForm.aspx?ID=2\">Germany</a></td><td><a href=\"/Lists/Cities/DispForm.aspx?ID=5\">Munich</a></td>", view);
        }

        [Fact]
        public void CitiesWithTheSameNameShowOnce()
        {
            for (int i = 0; i < 2; i++)
            {
                _host.PostBack(_host.Get("/Lists/Cities/NewForm.aspx"), new NameValueCollection { { "Field_Title$TextField", "Lille" }, { "Field_Country$Lookup", "1" }, { "Save", "Save" } });
            }

            string form = _host.PostBack(_host.Get("/Lists/Orders/NewForm.aspx"), new NameValueCollection { { "__EVENTTARGET", "Field_City$_Content" }, { "Field_Country$Lookup", "1" }, { "Field_City$Lookup", "0" } });

            // Only one "Lille" appears in the options, although two items with that title were
            // just added.
            Assert.Single(Regex.Matches(Options(form, "Field_City$Lookup"), "Lille"));
        }

        private static string Hidden(string page, string name)
        {
            // Reads a hidden input whose attributes come in the order name, type, value, and
            // decodes the value.
            return System.Web.HttpUtility.HtmlDecode(Regex.Match(page, "name=\"" + Regex.Escape(name) + "\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value);
        }

        [Fact]
        public void PickerOffersTheCountrysCitiesAndSaveStoresAllChosen()
        {
            // Country 3 is Italy, and targeting the picker's _Content refreshes its choices.
            string form = _host.PostBack(_host.Get("/Lists/Orders/NewForm.aspx"), new NameValueCollection { { "__EVENTTARGET", "Field_Cities_x0020_visited$_Content" }, { "Field_Country$Lookup", "3" }, { "Field_City$Lookup", "0" } });
            // Each choice takes four "|t"-separated tokens: id, text and two blanks. The order is
            // Milan, Naples, Rome, though the ids are 8, 9, 7.
            Assert.Equal("8|tMilan|t |t |t9|tNaples|t |t |t7|tRome|t |t ", Hidden(form, "Field_Cities_x0020_visited$MultiLookupPicker$data"));

            // What the picker's script posts for the chosen Milan and Rome.
            string view = _host.PostBack(form, new NameValueCollection { { "Field_Title$TextField", "Trip" }, { "Field_Country$Lookup", "3" }, { "Field_City$Lookup", "0" }, { "Field_Cities_x0020_visited$MultiLookupPicker", "8|tMilan|t7|tRome" }, { "Save", "Save" } });
            // City stays empty, and the two picks are joined by "; " in the posted order.
            Assert.Contains("<td>Trip</td><td><a href=\"/Lists/Countries/DispForm.aspx?ID=3\">Italy</a></td><td></td><td><a href=\"/Lists/Cities/DispForm.aspx?ID=8\">Milan</a>; <a href=\"/Lists/Cities/DispForm.aspx?ID=7\">Rome</a></td>", view);
        }

        [Fact]
        public void ChosenCitiesNoLongerOfferedAreDropped()
        {
            string form = _host.Get("/Lists/Orders/NewForm.aspx");

            // Germany is chosen, but the picker posts Lyon (2) as well as Berlin (4).
            string view = _host.PostBack(form, new NameValueCollection { { "Field_Title$TextField", "Dropped" }, { "Field_Country$Lookup", "2" }, { "Field_City$Lookup", "0" }, { "Field_Cities_x0020_visited$MultiLookupPicker", "2|tLyon|t4|tBerlin" }, { "Save", "Save" } });

            // Only Berlin is saved, and Lyon is dropped.
            Assert.Contains("<td>Dropped</td><td><a href=\"/Lists/Countries/DispForm.aspx?ID=2\">Germany</a></td><td></td><td><a href=\"/Lists/Cities/DispForm.aspx?ID=4\">Berlin</a></td>", view);
        }
    }
}
