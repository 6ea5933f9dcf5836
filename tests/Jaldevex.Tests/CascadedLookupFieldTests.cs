/*
 * Unit tests of CascadedLookupField against a StandInSite object that provides Countries and
 * Cities lists, with no web host involved. Each test gets a fresh site and an empty Orders list
 * from the constructor, which first points HttpContext.Current and SPContext.Current at that
 * site's web. Columns are added the way the column editor adds them, through CreateNewField and
 * Fields.Add. The tests then read what the field derives: the CAML filter query, the typed default
 * value, the rows of its data source, or the HTML of its add-new wrapper.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using Jaldevex.CascadedLookup;
using Jaldevex.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Xunit;

namespace Jaldevex.Tests
{
    public class CascadedLookupFieldTests
    {
        private readonly StandInSite _site = new StandInSite();
        private readonly SPList _orders;

        public CascadedLookupFieldTests()
        {
            // The request URL is the web's URL with a trailing slash, with an empty file name and
            // an empty query string.
            HttpContext.Current = new HttpContext(new HttpRequest("", _site.Web.Url + "/", ""), new HttpResponse(TextWriter.Null));
            SPContext.Current = new SPContext(_site.Web);
            // Lists.Add returns the new list's ID, and indexing Lists with that ID gives the list
            // object.
            _orders = _site.Web.Lists[_site.Web.Lists.Add("Orders", "", SPListTemplateType.GenericList)];
        }

        /// <summary>A cascaded lookup column added through the product's field type, as the column editor adds it.</summary>
        private CascadedLookupField AddColumn(string title, SPList lookupList, string parentColumn, string filterColumn)
        {
            // Asking for a field of the product's type name must return the product's own class,
            // hence the cast.
            CascadedLookupField field = (CascadedLookupField)_orders.Fields.CreateNewField("Jaldevex.CascadedLookup", title);
            field.LookupWebId = _site.Web.ID;
            // The "B" format writes the GUID in braces. FilterQuery parses it back with new Guid.
            field.LookupList = lookupList.ID.ToString("B");
            field.CascadedLookupParentColumnName = parentColumn;
            field.CascadedLookupFilterColumnName = filterColumn;
            // Fields.Add returns the internal name. Reading the field back by that name gives the
            // instance held by the list, which the tests go on to change.
            return (CascadedLookupField)_orders.Fields.GetFieldByInternalName(_orders.Fields.Add(field));
        }

        /// <summary>What CascadedLookupHelper.RefreshCascadedFilterLookupValue hands on from the parent control.</summary>
        private string FilterQuery(CascadedLookupField field, SPField parentColumn, object parentValue)
        {
            // Sets the parent column and its value directly, then asks for the filter over the
            // lookup list's Title field with a default FilterParam.
            field.CascadedLookupParentColumn = parentColumn;
            field.ParentValue = parentValue;
            SPList lookupList = _site.Web.Lists[new System.Guid(field.LookupList)];
            return field.GetFilterQuery(_site.Web, lookupList, lookupList.Fields["Title"], new CommonLookupField.FilterParam()).Query;
        }

        [Fact]
        public void FilterQueryCarriesTheParentValue()
        {
            AddColumn("Country", _site.Countries, "", "");
            CascadedLookupField city = AddColumn("City", _site.Cities, "Country", "Country");

            // "3;#France" is a lookup value in ID;#text form. The query must therefore compare the
            // Country filter column by LookupId with 3, not by the text.
            string query = FilterQuery(city, _orders.Fields.GetFieldByInternalName("Country"), "3;#France");

            Assert.Contains("<FieldRef Name='Country' LookupId='TRUE'/>", query);
            Assert.Contains("<Value Type='Lookup'>3</Value>", query);
            Assert.Equal("Add new item", city.AddNewLinkText);
        }

        [Fact]
        public void EmptyParentFiltersOnAnEmptyFilterColumn()
        {
            AddColumn("Country", _site.Countries, "", "");
            CascadedLookupField city = AddColumn("City", _site.Cities, "Country", "Country");

            // With no parent value the filter must match lookup items whose filter column is
            // empty, through IsNull.
            string query = FilterQuery(city, _orders.Fields.GetFieldByInternalName("Country"), null);

            Assert.Matches(@"<IsNull>\s*<FieldRef Name='Country'/>\s*</IsNull>", query);
        }

        [Fact]
        public void ParentCascadedOnTheSameListAddsItsOwnFilter()
        {
            AddColumn("Country", _site.Countries, "", "");
            CascadedLookupField city = AddColumn("City", _site.Cities, "Country", "Country");
            // Same city cascades from City and filters Cities on Title, while City itself cascades
            // from Country with 3;#France. The query for Same city must AND the Title = Paris
            // condition with City's own Country = 3 condition.
            CascadedLookupField sameCity = AddColumn("Same city", _site.Cities, "City", "Title");
            city.CascadedLookupParentColumn = _orders.Fields.GetFieldByInternalName("Country");
            city.ParentValue = "3;#France";

            string query = FilterQuery(sameCity, city, "7;#Paris");

            // Line breaks are stripped so that the regex's .* can span the whole query.
            Assert.Matches(@"<And>.*<FieldRef Name='Title'/><Value Type='Text'>Paris</Value>.*<FieldRef Name='Country' LookupId='TRUE'/>\s*<Value Type='Lookup'>3</Value>.*</And>", query.Replace("\r", "").Replace("\n", ""));
        }

        [Fact]
        public void DefaultValueIsTheLookupItemWithThatText()
        {
            SPListItem lyon = _site.Cities.Items.Add();
            lyon["Title"] = "Lyon";
            lyon.Update();
            CascadedLookupField city = AddColumn("City", _site.Cities, "", "");
            // The default is given as text. The typed default must resolve it to a lookup value
            // carrying the ID of the item with that Title.
            city.DefaultValue = "Lyon";

            SPFieldLookupValue value = (SPFieldLookupValue)city.GetDefaultFieldValueTyped();

            Assert.Equal(lyon.ID, value.LookupId);
            Assert.Equal("Lyon", value.LookupValue);
        }

        [Fact]
        public void MultipleDefaultValueKeepsOneItemOfEachText()
        {
            // Adds two items that are both titled Lille. For a multi-value column the default must
            // keep only one of them, and the expected string holds a single pair, the item with ID
            // 1.
            for (int i = 0; i < 2; i++)
            {
                SPListItem lille = _site.Cities.Items.Add();
                lille["Title"] = "Lille";
                lille.Update();
            }
            CascadedLookupField cities = AddColumn("Cities", _site.Cities, "", "");
            cities.AllowMultipleValues = true;
            cities.DefaultValue = "Lille";

            SPFieldLookupValueCollection value = (SPFieldLookupValueCollection)cities.GetDefaultFieldValueTyped();

            Assert.Equal("1;#Lille", value.ToString());
        }

        [Fact]
        public void ViewFilterAppliesOnlyWhenSwitchedOn()
        {
            foreach (string title in new[] { "Lyon", "Berlin" })
            {
                SPListItem city = _site.Cities.Items.Add();
                city["Title"] = title;
                city.Update();
            }
            // A view whose query keeps only the item titled Lyon.
            SPView lyonOnly = _site.Cities.Views.Add("Lyon only", null, "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>Lyon</Value></Eq></Where>", 100, false, false);
            CascadedLookupField field = AddColumn("City", _site.Cities, "", "");
            field.ListViewFilter = lyonOnly.ID.ToString("B");

            // Setting ListViewFilter alone must leave every item offered, with (None) first.
            // Berlin comes before Lyon although Lyon was added first.
            Assert.Equal(new[] { "(None)", "Berlin", "Lyon" }, Texts(field));

            field.UseFilterByListView = true;
            // After UseFilterByListView is switched on, UpdateDataSource is called before the rows
            // are read again, and only the view's Lyon remains.
            field.UpdateDataSource();
            Assert.Equal(new[] { "(None)", "Lyon" }, Texts(field));
        }

        private static string[] Texts(CommonLookupField field)
        {
            // Collects the TextField column of each DataRowView in the field's data source, in
            // order.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Data.DataRowView>(field.DataSource), row => (string)row["TextField"]));
        }

        [Fact]
        public void LookupListThatIsGoneLeavesTheNoneChoice()
        {
            CascadedLookupField field = AddColumn("City", _site.Cities, "", "");
            // A fresh GUID names no list. The data source must then fall back to only the (None)
            // choice instead of failing.
            field.LookupList = Guid.NewGuid().ToString("B");

            Assert.Equal(new[] { "(None)" }, Texts(field));
        }

        [Fact]
        public void AddNewWrapperRendersTheLookupForAnyAddType()
        {
            CascadedLookupField field = AddColumn("City", _site.Cities, "", "");
            // A numeric add type is cast to the enum, and Update stores the column so that the
            // control, which finds the field by name, sees the setting.
            field.LookupAddItemType = (CascadedLookupAddNewItemType)2;
            field.Update();
            CascadedLookupFieldControl control = new CascadedLookupFieldControl { ItemContext = new SPContext(_site.Web) { List = _orders }, FieldName = "City", ControlMode = SPControlMode.New };
            StringWriter html = new StringWriter();

            // The render callback writes a placeholder select. Its presence in the output shows
            // that the wrapper renders the inner lookup.
            control.AddNewButtonImpl.Render(new HtmlTextWriter(html), writer => writer.Write("<select/>"));

            Assert.Contains("<select/>", html.ToString());
        }
    }
}
