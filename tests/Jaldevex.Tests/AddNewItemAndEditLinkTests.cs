/*
 * Drives the example site through the shared ExampleHost fixture, fetching item forms and posting
 * them back with chosen form fields, to check two behaviours of the lookup controls on the Orders
 * form. The first is the add-new-item popup script and the postback its callback makes after a
 * save in the dialog. The second is the edit link that points at the chosen lookup item's edit
 * form. Both tests use the fixture's one host, so the items they add live in the same site.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using Xunit;

namespace Jaldevex.Tests
{
    /// <summary>J8 (add a new lookup item from the item form) and J9 (edit link beside the chosen item).</summary>
    public class AddNewItemAndEditLinkTests : IClassFixture<ExampleHost>
    {
        private readonly ExampleHost _host;

        public AddNewItemAndEditLinkTests(ExampleHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Posts the Cities new form with a title, Country 1 and the Save button, acting as the
        /// given user.
        /// </summary>
        private void AddCity(string title, string user)
        {
            _host.PostBack(_host.Get("/Lists/Cities/NewForm.aspx"), new NameValueCollection { { "Field_Title$TextField", title }, { "Field_Country$Lookup", "1" }, { "Save", "Save" } }, user);
        }

        [Fact]
        public void PostBackAfterAddingChoosesTheCurrentUsersNewestItem()
        {
            // Setting __EVENTTARGET to the City control posts back without saving. The re-rendered
            // form must carry the popup script whose callback posts "NewItemAdded" to that control
            // when the dialog returns 1.
            string form = _host.PostBack(_host.Get("/Lists/Orders/NewForm.aspx"), new NameValueCollection { { "__EVENTTARGET", "Field_City$_Content" }, { "Field_Country$Lookup", "1" }, { "Field_City$Lookup", "0" } });
            Assert.Contains("OpenPopUpPageWithTitle( &#39;/Lists/Cities/NewForm.aspx&#39;, function(result, arg){if(result == 1){__doPostBack(&#39;Field_City$_Content&#39;,&#39;NewItemAdded&#39;)}} )", form);
            // Nice is added by the default user and Cannes afterwards by "another". Cannes is
            // therefore the newest item overall, while Nice is the newest of the current user, and
            // the match on Nice tells the two apart.
            AddCity("Nice", null);
            AddCity("Cannes", "another");

            // What that callback posts after a save in the dialog.
            form = _host.PostBack(form, new NameValueCollection { { "__EVENTTARGET", "Field_City$_Content" }, { "__EVENTARGUMENT", "NewItemAdded" }, { "Field_Title$TextField", "Kept" }, { "Field_Country$Lookup", "1" }, { "Field_City$Lookup", "0" } });

            Assert.Matches("<option selected=\"selected\" value=\"\\d+\">Nice</option>", form);
            // The Title typed before the NewItemAdded postback must survive it.
            Assert.Contains("value=\"Kept\"", form);
        }

        [Fact]
        public void EditLinkCarriesTheChosenItemsEditFormAddress()
        {
            // Country 2 is chosen by a postback first, so that the posted City 5 is among the
            // offered options when the order is saved.
            string order = _host.PostBack(_host.Get("/Lists/Orders/NewForm.aspx"), new NameValueCollection { { "__EVENTTARGET", "Field_City$_Content" }, { "Field_Country$Lookup", "2" }, { "Field_City$Lookup", "0" } });
            _host.PostBack(order, new NameValueCollection { { "Field_Title$TextField", "Linked" }, { "Field_Country$Lookup", "2" }, { "Field_City$Lookup", "5" }, { "Save", "Save" } });

            string form = _host.Get("/Lists/Orders/EditForm.aspx?ID=1");
            // Pulls the address handed to Lookup_RegisterItemEditMode for the City control, and
            // the value of the selected Munich option.
            string url = Regex.Match(form, "Lookup_RegisterItemEditMode\\('Field_City_Lookup','([^']*)', true\\);").Groups[1].Value;
            string chosen = Regex.Match(form, "<option selected=\"selected\" value=\"(\\d+)\">Munich</option>").Groups[1].Value;

            // The link editlookup.js makes of them: the edit form of the chosen item.
            Assert.Equal("/Lists/Cities/EditForm.aspx", url);
            // Opening that address with the selected option's value as ID must show Munich, which
            // proves the option value is the city's item ID.
            Assert.Contains("value=\"Munich\"", _host.Get(url + "?ID=" + chosen));
        }
    }
}
