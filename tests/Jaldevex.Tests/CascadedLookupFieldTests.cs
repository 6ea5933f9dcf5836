using Jaldevex.CascadedLookup;
using Jaldevex.Common;
using Microsoft.SharePoint;
using Xunit;

namespace Jaldevex.Tests
{
    public class CascadedLookupFieldTests
    {
        [Fact]
        public void FilterQueryCarriesTheParentValue()
        {
            StandInSite site = new StandInSite();
            SPList orders = site.Web.Lists[site.Web.Lists.Add("Orders", "", SPListTemplateType.GenericList)];
            orders.Fields.AddLookup("Country", site.Countries.ID, false);
            CascadedLookupField city = new CascadedLookupField(orders.Fields, "Jaldevex.CascadedLookup", "City");
            city.LookupList = site.Cities.ID.ToString("B");
            city.CascadedLookupParentColumnName = "Country";
            city.CascadedLookupFilterColumnName = "Country";
            orders.Fields.Add(city);
            // What CascadedLookupHelper.RefreshCascadedFilterLookupValue hands on from the parent control.
            city.CascadedLookupParentColumn = orders.Fields.GetFieldByInternalName("Country");
            city.ParentValue = "3;#France";

            SPQuery query = city.GetFilterQuery(site.Web, site.Cities, site.Cities.Fields["Title"], new CommonLookupField.FilterParam());

            Assert.Contains("<FieldRef Name='Country' LookupId='TRUE'/>", query.Query);
            Assert.Contains("<Value Type='Lookup'>3</Value>", query.Query);
            Assert.Equal("Add new item", city.AddNewLinkText);
        }
    }
}
