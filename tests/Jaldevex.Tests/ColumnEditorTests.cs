/*
 * Exercises the example site's column editor pages, the new-column page FldNew.aspx and the edit
 * page FldEdit.aspx, both reached from the list settings link. The tests post the editor controls'
 * form fields, then check the settings page, the item forms and the views for the effects.
 * ColumnEditorTests shares one ExampleHost. TrialGateTests writes the farm property file, starts a
 * fresh host for each case and deletes the file afterwards. Turning off parallel runs across the
 * assembly keeps that file from being present while other hosts start.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// The example hosts share the farm's property bag file, which the trial tests set before a host starts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jaldevex.Tests
{
    public class ColumnEditorTests : IClassFixture<ExampleHost>
    {
        /// <summary>
        /// Name prefix of the lookup settings controls inside the field editor. Each posted name
        /// appends a child control's path, e.g. Editor + "ItemAdding".
        /// </summary>
        private const string Editor = "FieldEditor$ifsLookupColumnSettings$";
        private readonly ExampleHost _host;

        public ColumnEditorTests(ExampleHost host)
        {
            _host = host;
        }

        /// <summary>The list's settings page address, linked from its items view.</summary>
        internal static string ListSettings(ExampleHost host, string list)
        {
            // The href is HTML-encoded in the page, so it is decoded to get a usable address with
            // its List query.
            return System.Web.HttpUtility.HtmlDecode(Regex.Match(host.Get("/Lists/" + list + "/AllItems.aspx"), "href=\"(/_layouts/listedit.aspx\\?List=[^\"]*)\"").Groups[1].Value);
        }

        internal static string NewColumnPage(ExampleHost host, string list)
        {
            // The new-column page takes the same List query as the settings page.
            return host.Get(ListSettings(host, list).Replace("listedit.aspx", "FldNew.aspx"));
        }

        [Fact]
        public void NewColumnPageAddsACascadedColumnThatTheItemFormsNarrow()
        {
            string page = NewColumnPage(_host, "Orders");

            // Cities is the list first offered; its Country is filtered by the order's Country.
            string settings = _host.PostBack(page, new NameValueCollection
            {
                { "FieldName", "Town" }, { Editor + "ifcParentColumn$DropDownParentLookupColumn", "Country" },
                { Editor + "ifcFilterColumn$DropDownCascadedFilterColumn", "Country" }, { Editor + "ItemAdding", "RadioNoAdding" }, { "OK", "OK" },
            });
            // The settings page lists the new column's name followed by its field type in
            // parentheses.
            Assert.Contains("Town</a> (Jaldevex.CascadedLookup)", settings);

            // Country 2 is posted on the order form. Town must then offer (None) followed only by
            // the cities of that country.
            string form = _host.PostBack(_host.Get("/Lists/Orders/NewForm.aspx"), new NameValueCollection { { "__EVENTTARGET", "Field_Town$_Content" }, { "Field_Country$Lookup", "2" } });
            Assert.Equal("(None),Berlin,Hamburg,Munich", ListFormTests.Options(form, "Field_Town$Lookup"));
        }

        private string EditColumnPage(string field)
        {
            // Field takes the column's internal name, where _x0020_ stands for a space, as in
            // "Cities visited".
            return _host.Get(ListSettings(_host, "Orders").Replace("listedit.aspx", "FldEdit.aspx") + "&Field=" + field);
        }

        [Fact]
        public void EditColumnPageKeepsChangesAndDeleteRemovesTheDependentColumns()
        {
            // Posted name of the second checkbox in the dependent lookup fields list. Checking it
            // with Title adds the dependent column shown as "Cities visited:Title".
            const string Dependent = Editor + "ifcLabelDependentLookupFields$CbxlDependentLookupFields$1";
            // The same save also switches listDatabaseMode to 1, which the reload below must show
            // as checked.
            string settings = _host.PostBack(EditColumnPage("Cities_x0020_visited"), new NameValueCollection
            {
                { "FieldEditor$ifsCompatibilityMode$FormDatabaseMode$listDatabaseMode", "1" }, { Dependent, "Title" },
                { Editor + "ItemAdding", "RadioNoAdding" }, { "OK", "OK" },
            });
            Assert.Contains(">Cities visited:Title  </a>", settings);

            string page = EditColumnPage("Cities_x0020_visited");
            // Reloading the edit page must show both saved choices still checked.
            Assert.Matches("listDatabaseMode_1\" type=\"radio\"[^>]*checked=\"checked\"", page);
            Assert.Contains("name=\"" + Dependent + "\" checked=\"checked\"", page);
            // Saved again with the dependent column kept, which updates it in place.
            Assert.Contains(">Cities visited:Title  </a>", _host.PostBack(page, new NameValueCollection { { Dependent, "Title" }, { Editor + "ItemAdding", "RadioNoAdding" }, { "OK", "OK" } }));
            page = EditColumnPage("Cities_x0020_visited");

            // An __EVENTTARGET of onetidDeleteItem deletes the column. The settings page
            // afterwards must list neither the column nor its dependent column.
            settings = _host.PostBack(page, new NameValueCollection { { "__EVENTTARGET", "onetidDeleteItem" }, { Editor + "ItemAdding", "RadioNoAdding" } });
            Assert.DoesNotContain(">Cities visited", settings);
        }

        [Fact]
        public void RestrictDeleteIsKeptAndRefusesDeletingALookedUpItem()
        {
            // Turns on enforced relationships with the Restrict delete behaviour for the City
            // column.
            _host.PostBack(EditColumnPage("City"), new NameValueCollection
            {
                { "EnforceRI", "on" }, { "ChooseRelationshipDeleteBehavior", "Restrict" }, { Editor + "ItemAdding", "RadioNoAdding" }, { "OK", "OK" },
            });
            Assert.Contains("id=\"EnforceRI\" name=\"EnforceRI\" checked=\"checked\"", EditColumnPage("City"));

            // Munich (5) is the city of the example's first order; Rome (7) is no order's.
            Assert.Contains("This item cannot be deleted", _host.PostBack(_host.Get("/Lists/Cities/DispForm.aspx?ID=5"), new NameValueCollection { { "Delete", "Delete item" } }));
            // Deleting an unreferenced city goes through, so the returned page no longer shows
            // Rome.
            Assert.DoesNotContain(">Rome<", _host.PostBack(_host.Get("/Lists/Cities/DispForm.aspx?ID=7"), new NameValueCollection { { "Delete", "Delete item" } }));
        }

        [Fact]
        public void LookupColumnConvertsToCascadedAndBackKeepingTheValues()
        {
            // Name prefix of the convert section's controls. A column name is posted under ctl02
            // together with BtnConvert.
            const string Converter = "FieldEditor$ctl02$ctl00$";
            // Converting Cities' Country lookup returns the edit page of a cascaded column, with
            // Countries as its lookup list.
            string edit = _host.PostBack(NewColumnPage(_host, "Cities"), new NameValueCollection { { Converter + "ctl02", "Country" }, { Converter + "BtnConvert", "Convert" }, { Editor + "ItemAdding", "RadioNoAdding" } });
            Assert.Contains("<span id=\"FieldEditor_ifsLookupColumnSettings_ifcGetInformationInThisList_LabelList\">Countries</span>", edit);
            Assert.Contains("id=\"Field_Country__Content\"", _host.Get("/Lists/Cities/NewForm.aspx"));
            // The existing values still display as links to the Countries items, both after this
            // conversion and after the conversion back.
            Assert.Contains("<td>Paris</td><td><a href=\"/Lists/Countries/DispForm.aspx?ID=1\">France</a></td>", _host.Get("/Lists/Cities/AllItems.aspx"));

            // Pressing Convert again on the edit page turns the column back into a plain Lookup.
            string settings = _host.PostBack(edit, new NameValueCollection { { Converter + "BtnConvert", "Convert" }, { Editor + "ItemAdding", "RadioNoAdding" } });
            Assert.Contains(">Country</a> (Lookup)", settings);
            Assert.DoesNotContain("id=\"Field_Country__Content\"", _host.Get("/Lists/Cities/NewForm.aspx"));
            Assert.Contains("<td>Paris</td><td><a href=\"/Lists/Countries/DispForm.aspx?ID=1\">France</a></td>", _host.Get("/Lists/Cities/AllItems.aspx"));
        }

        [Fact]
        public void ColumnFilteredByALibrarysFolderOffersOnlyItsFiles()
        {
            string page = NewColumnPage(_host, "Orders");
            // Reads the option value of the Documents library in the lookup list dropdown.
            string documents = Regex.Match(page, "<option value=\"([^\"]*)\">Documents</option>").Groups[1].Value;
            NameValueCollection fields = new NameValueCollection
            {
                { "__EVENTTARGET", Editor + "ifcGetInformationInThisList$DropDownList" }, { Editor + "ifcGetInformationInThisList$DropDownList", documents },
                { Editor + "ItemAdding", "RadioNoAdding" },
            };
            // Choosing Documents is itself a postback, and ticking the folder filter is a second
            // one. After them the folder dropdown must preselect Reports.
            page = _host.PostBack(page, fields);
            fields["__EVENTTARGET"] = Editor + "FormFilterBySubFolder$CheckUseFilterByFolders";
            fields[Editor + "FormFilterBySubFolder$CheckUseFilterByFolders"] = "on";
            page = _host.PostBack(page, fields);
            Assert.Equal("Reports", Regex.Match(page, "<option selected=\"selected\" value=\"\\d+\">([^<]*)</option>").Groups[1].Value);

            // Clearing __EVENTTARGET makes the last post a plain submit, which saves the column
            // with its name through OK.
            fields["__EVENTTARGET"] = "";
            fields.Add("FieldName", "Report");
            fields.Add("OK", "OK");
            _host.PostBack(page, fields);

            // The new column must offer only the files of the chosen folder, after (None).
            Assert.Equal("(None),2025.txt,2026.txt", ListFormTests.Options(_host.Get("/Lists/Orders/NewForm.aspx"), "Field_Report$Lookup"));
        }

        [Fact]
        public void NewColumnWithoutNameIsRefused()
        {
            // A name made of a single space counts as empty, and the page shows the required-field
            // message instead of adding the column.
            string page = _host.PostBack(NewColumnPage(_host, "Orders"), new NameValueCollection { { "FieldName", " " }, { Editor + "ItemAdding", "RadioNoAdding" }, { "OK", "OK" } });

            Assert.Contains("You must specify a value for this required field.", page);
        }
    }

    public class TrialGateTests
    {
        /// <summary>
        /// Key of the farm property that holds the trial start date.
        /// </summary>
        private const string TrialDate = "Jaldevex_37826194-ac2d-4710-8392-82868119ceb9_Date";

        /// <summary>The new-column page of a host started with the trial start date given (null: the property without a value).</summary>
        private static string EditorWithTrialStart(string date)
        {
            // With a null date the Property element is written without a Value attribute.
            string file = Repository.PathOf("example/site/App_Data/farm-properties.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<Properties><Property Key=\"" + TrialDate + "\"" + (date == null ? "" : " Value=\"" + date + "\"") + " /></Properties>");
            try
            {
                // The host reads the file when it starts, so each case needs a new host. It is
                // disposed before the finally block deletes the file, and the file is deleted even
                // when the host fails.
                using (ExampleHost host = new ExampleHost())
                {
                    return ColumnEditorTests.NewColumnPage(host, "Orders");
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData(-12.5, "Your trial license for the product will expire in 18 day(s).", false)]
        [InlineData(-31.0, "Trial license EXPIRED.", true)]
        [InlineData(2.0, "Invalid Trial License.", true)]
        [InlineData(null, null, true)]
        public void TrialStartDateGovernsTheEditor(double? daysFromNow, string message, bool disabled)
        {
            // The date is written with Convert.ToString, so it follows the current culture.
            string page = EditorWithTrialStart(daysFromNow == null ? null : Convert.ToString(DateTime.Now.AddDays(daysFromNow.Value)));

            if (message != null)
            {
                // Cases: a start 12.5 days ago reports 18 days left and keeps the editor enabled.
                // A start 31 days ago has expired, and a start 2 days ahead is invalid. Both of
                // those disable the editor.
                Assert.Contains(message, page);
            }
            else
            {
                // A property with no value shows no status bar at all, yet the editor is still
                // disabled.
                Assert.DoesNotContain("s4-statusbarcontainer", page);
            }
            // A disabled editor shows both the web dropdown and the default value text box
            // disabled.
            Assert.Equal(disabled, Regex.IsMatch(page, "<select disabled=\"disabled\" name=\"[^\"]*DropDownWeb\""));
            Assert.Equal(disabled, Regex.IsMatch(page, "name=\"[^\"]*TextDefaultValue\" disabled=\"disabled\""));
        }
    }
}
