/*
 * Two test classes for the library's lookup controls. LibraryLookupFormTests works over HTTP on
 * the Deliveries list, where Country is a drop-down, Cities is a grouped picker and Depot is an
 * entity editor, and it also covers the picker dialog's search. There, Save posts a freshly
 * fetched NewForm with a title and the Save button and returns the resulting page, and Text strips
 * item links so rows compare as plain cells. LibraryLookupRuleTests runs in-process on a
 * StandInSite with a LibraryLookupField over three Cities items. Its constructor clears
 * HttpContext.Current before any serialization, and Resolve sets a request and an SPContext only
 * when it validates an entity.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Jaldevex.Common;
using Jaldevex.Example;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Xunit;

namespace Jaldevex.Tests
{
    /// <summary>The library's own lookup controls on the example's Deliveries list (Country, Cities, Depot).</summary>
    public class LibraryLookupFormTests : IClassFixture<ExampleHost>
    {
        private readonly ExampleHost _host;

        public LibraryLookupFormTests(ExampleHost host)
        {
            _host = host;
        }

        /// <summary>The items view's text, without the values' links to their items.</summary>
        private static string Text(string view)
        {
            // Replaces each link to an item's DispForm.aspx with its text, so <a
            // href=".../DispForm.aspx?ID=2">Germany</a> becomes Germany.
            return Regex.Replace(view, "<a href=\"[^\"]*/DispForm.aspx\\?ID=\\d+\">([^<]*)</a>", "$1");
        }

        private string Save(string title, NameValueCollection fields)
        {
            // Adds to the caller's collection, so that collection is changed by the call.
            fields.Add("Field_Title$TextField", title);
            fields.Add("Save", "Save");
            return _host.PostBack(_host.Get("/Lists/Deliveries/NewForm.aspx"), fields);
        }

        [Fact]
        public void DropDownOffersTheLookupListAndSaveStoresTheChosenItem()
        {
            string form = _host.Get("/Lists/Deliveries/NewForm.aspx");
            // Singleline lets .*? run across lines, and the lazy match stops at the first
            // </select>.
            string select = Regex.Match(form, "<select name=\"Field_Country\\$Lookup\".*?</select>", RegexOptions.Singleline).Value;
            // "(None)" comes first, then the countries.
            Assert.Equal("(None),France,Germany,Italy", string.Join(",", Regex.Matches(select, ">([^<]*)</option>").Cast<Match>().Select(m => m.Groups[1].Value)));

            // The drop-down posts the chosen item's id, and 2 is Germany.
            string view = Save("By road", new NameValueCollection { { "Field_Country$Lookup", "2" } });

            // The cells are title, Country, Cities and Depot, and the two lookups left unset are
            // empty.
            Assert.Contains("<td>By road</td><td>Germany</td><td></td><td></td>", Text(view));
        }

        [Fact]
        public void GroupedPickerSavesAllChosenAndTheEditFormOpensWithThem()
        {
            // The picker value alternates id and text, separated by "|t": 8 is Milan and 7 is
            // Rome.
            string view = Save("Tour", new NameValueCollection { { "Field_Cities$MultiLookupPicker", "8|tMilan|t7|tRome" } });
            // The view joins several values with "; ", in the posted order.
            Assert.Contains("<td>Tour</td><td></td><td>Milan; Rome</td><td></td>", Text(view));

            // The row's first cell links to the item, with its ID as both the query value and the
            // text.
            string id = Regex.Match(view, "ID=(\\d+)\">\\d+</a></td><td>Tour<").Groups[1].Value;
            string edit = _host.Get("/Lists/Deliveries/EditForm.aspx?ID=" + id);
            // The edit form writes the stored values back into the picker input in the same
            // id|ttext form.
            Assert.Contains("name=\"Field_Cities$MultiLookupPicker\" value=\"8|tMilan|t7|tRome\"", edit);
        }

        [Fact]
        public void EntityEditorResolvesTheStartOfAnItemsTextAndSaveStoresIt()
        {
            // "Mun" is only the start of a title, and saving resolves it to Munich.
            string view = Save("Depot run", new NameValueCollection { { "Field_Depot$LookupWithPickerFld", "Mun" } });
            Assert.Contains("<td>Depot run</td><td></td><td></td><td>Munich</td>", Text(view));

            string id = Regex.Match(view, "ID=(\\d+)\">\\d+</a></td><td>Depot run<").Groups[1].Value;
            Assert.Contains("rows=\"1\" cols=\"40\">Munich</textarea>", _host.Get("/Lists/Deliveries/EditForm.aspx?ID=" + id));
        }

        [Fact]
        public void EntityEditorWithAnUnresolvedEntryRefusesTheSave()
        {
            // Zurich matches no item, so the entry stays unresolved.
            string form = Save("Nowhere", new NameValueCollection { { "Field_Depot$LookupWithPickerFld", "Zurich" } });

            // The page returned is the form with the error, not the view, and no "Nowhere" row was
            // stored.
            Assert.Contains(">Zurich</span> No exact match was found.", form);
            Assert.DoesNotContain("Nowhere", _host.Get("/Lists/Deliveries/AllItems.aspx"));
        }

        [Fact]
        public void EntityEditorOffersTheMatchesOfAnUnresolvedText()
        {
            // Posting without Save only checks the editor's entry, which then lists its
            // candidates.
            string form = _host.PostBack(_host.Get("/Lists/Deliveries/NewForm.aspx"), new NameValueCollection { { "Field_Depot$LookupWithPickerFld", "m" } });

            Assert.Contains("<span class=\"ms-entity-unresolved\"", form);
            Assert.Equal("Marseille,Milan,Munich", string.Join(",", Regex.Matches(form, "class=\"ms-entity-match\"[^>]*>([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value)));
        }

        [Fact]
        public void PickerDialogSearchListsTheMatchingItems()
        {
            string form = _host.Get("/Lists/Deliveries/NewForm.aspx");
            // The dialog's address sits HTML-encoded in data-url, so entities such as &amp; are
            // decoded before the GET.
            string url = HttpUtility.HtmlDecode(Regex.Match(form, "data-url=\"([^\"]*)\"").Groups[1].Value);
            string dialog = _host.Get(url);

            // Searches Title for "ar". Both hits have "ar" inside the text rather than at its
            // start, unlike "Mun" in the entity editor.
            string results = _host.PostBack(dialog, new NameValueCollection { { "ctl00$Group", "Title" }, { "ctl00$Text", "ar" }, { "ctl00$Search", "Search" } });

            Assert.Equal("Marseille,Paris", string.Join(",", Regex.Matches(results, "data-text=\"([^\"]*)\" /></td><td>").Cast<Match>().Select(m => m.Groups[1].Value)));
        }
    }

    /// <summary>The rules the picker editor and dialog rest on, on a stand-in site.</summary>
    public class LibraryLookupRuleTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test has its own site, items and field.
        /// </summary>
        private readonly StandInSite _site = new StandInSite();
        private readonly LibraryLookupField _field;

        public LibraryLookupRuleTests()
        {
            // Mono's XmlSerializer reads its settings for a type from a web configuration when a request is current.
            HttpContext.Current = null;
            // Serializes empty picker data and reads it back once while no request is current,
            // before any Resolve call sets one.
            CommonLookupPickerData.Deserialize(new CommonLookupPickerData().Serialize());
            // The items get ids 1, 2 and 3 in this order, and the title "1" is a number, so a
            // match by text and a match by id can be told apart.
            foreach (string title in new[] { "Paris", "Lyon", "1" })
            {
                SPListItem item = _site.Cities.Items.Add();
                item["Title"] = title;
                item.Update();
            }
            // The field looks up the Cities list by the web's id and the list's id, which
            // ToString("B") writes in braces.
            _field = new LibraryLookupField(null, "Jaldevex.Example.LibraryLookup", "City");
            _field.LookupWebId = _site.Web.ID;
            _field.LookupList = _site.Cities.ID.ToString("B");
        }

        private string Resolve(string key, string text)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", _site.Web.Url + "/", ""), new HttpResponse(TextWriter.Null));
            SPContext.Current = new SPContext(_site.Web);
            CommonLookupEntityEditor editor = new CommonLookupEntityEditor();
            // The editor gets the field's settings as picker data through its custom property.
            editor.SetCustomProperty(_field.ToPickerData());
            PickerEntity entity = editor.ValidateEntity(new PickerEntity { Key = key, DisplayText = text });
            // Gives "key:text" when resolved, else "unresolved".
            return entity.IsResolved ? entity.Key + ":" + entity.DisplayText : "unresolved";
        }

        [Fact]
        public void EntityResolvesByKeyAsIdThenByTextThenByTextAsId()
        {
            // Traced: key "2" is an item id, so Lyon wins whatever the text says. "Paris" matches
            // a title, giving 1. Text "1" matches the title of item 3 before it is read as an id.
            // Text "2" matches no title, so it is read as id 2. "Par" is only a prefix and does
            // not resolve here.
            Assert.Equal("2:Lyon", Resolve("2", "anything"));
            Assert.Equal("1:Paris", Resolve("Paris", "Paris"));
            Assert.Equal("3:1", Resolve("x", "1"));
            Assert.Equal("2:Lyon", Resolve("x", "2"));
            Assert.Equal("unresolved", Resolve("Par", "Par"));
        }

        [Fact]
        public void PickerDataRoundTripsTheFieldsSettings()
        {
            _field.PickerShowFields = new List<string> { "Title", "Country" };
            _field.PickerRowLimit = "5";
            CommonLookupPickerData data = _field.ToPickerData();
            // Adds "Lyon" to the values Title must not equal.
            data.AddFilterCondition_NotEqual("Title", "Lyon");

            CommonLookupPickerData back = CommonLookupPickerData.Deserialize(data.Serialize());

            // RowLimit is set as the string "5" and comes back as the int 5, and ListId comes back
            // as the list's Guid.
            Assert.Equal(new object[] { _site.Web.ID, _site.Cities.ID, "Title", 5 }, new object[] { back.WebId, back.ListId, back.FieldName, back.RowLimit });
            Assert.Equal(new[] { "Title", "Country" }, back.ShowFields);
            Assert.Equal(new[] { "Lyon" }, back.FieldValues_NotEquals);
        }
    }
}
