/*
 * Builds the example's site once: the site collection, the Countries, Cities and Orders lists with
 * cascaded columns on Orders, and sample rows. The sub-web, documents and deliveries follow, then
 * the features are activated and the library page starts.
 */
using Jaldevex.CascadedLookup;
using Microsoft.SharePoint;

namespace Jaldevex.Example
{
    /// <summary>
    /// The example's one site: the lists and items to try the product on, and the product's features
    /// activated from their Feature.xml.
    /// </summary>
    internal static class ExampleSite
    {
        internal static SPWeb Web { get; private set; }

        /// <summary>Runs once in the ASP.NET application domain before the first request.</summary>
        internal static void Start(string url)
        {
            SPSite site = SPSite.Create(url, "Jaldevex Cascaded Lookup example");
            // Web must be set here, because AddList and AddItem read it.
            Web = site.RootWeb;

            SPList countries = AddList("Countries");
            SPList cities = AddList("Cities");
            // A plain lookup from each city to its country; the cascaded columns below filter
            // Cities by this column.
            cities.Fields.AddLookup("Country", countries.ID, false);
            SPList orders = AddList("Orders");
            // Country takes no parent, so neither the parent nor the filter column name is set.
            AddCascadedLookup(orders, "Country", countries, null, false);
            AddCascadedLookup(orders, "City", cities, "Country", false);
            // The same as City, but multi-valued.
            AddCascadedLookup(orders, "Cities visited", cities, "Country", true);
            // J8 and J9: the add-new link under City and Cities visited, the edit link beside City.
            foreach (string name in new[] { "City", "Cities visited" })
            {
                // CreateNewField of the product's type returned a CascadedLookupField, so the cast
                // holds; Update saves the changes.
                CascadedLookupField field = (CascadedLookupField)orders.Fields[name];
                field.LookupAddItemType = CascadedLookupAddNewItemType.UsingNewItemForm;
                field.AddNewLinkText = "Add a new city";
                field.LookupEditItem = name == "City";
                field.Update();
            }

            // The first entry of each row is a country and the rest are its cities. ExampleSubWeb
            // sets an order to Germany as 2 and Munich as 5, so the rows and cities must stay in
            // this order.
            string[][] data =
            {
                new[] { "France", "Paris", "Lyon", "Marseille" },
                new[] { "Germany", "Berlin", "Munich", "Hamburg" },
                new[] { "Italy", "Rome", "Milan", "Naples" },
            };
            foreach (string[] country in data)
            {
                SPListItem countryItem = AddItem(countries, country[0]);
                for (int i = 1; i < country.Length; i++)
                {
                    SPListItem city = cities.Items.Add();
                    city["Title"] = country[i];
                    // AddItem has already called Update, so countryItem.ID belongs to the stored
                    // item.
                    city["Country"] = new SPFieldLookupValue(countryItem.ID, country[0]);
                    city.Update();
                }
            }

            // Runs after the data and the cascaded columns exist, because it sets an order by
            // these IDs and adds every visible Orders column to the view.
            ExampleSubWeb.Start(orders);
            ExampleDocuments.Add(Web);
            LibraryLookupField.AddDeliveries(Web);

            foreach (string featureXml in FeatureActivation.FeatureFiles())
            {
                FeatureActivation.Activate(featureXml, site);
            }
            LibraryPage.Start(Web);
        }

        private static SPList AddList(string title)
        {
            // Lists.Add returns the new list's ID, which the indexer then looks up.
            return Web.Lists[Web.Lists.Add(title, "", SPListTemplateType.GenericList)];
        }

        /// <summary>A cascaded lookup column, added through the product's field type as the column editor adds it.</summary>
        internal static void AddCascadedLookup(SPList list, string title, SPList lookupList, string parentAndFilterColumn, bool multiple)
        {
            CascadedLookupField field = (CascadedLookupField)list.Fields.CreateNewField("Jaldevex.CascadedLookup", title);
            field.LookupWebId = lookupList.ParentWeb.ID;
            // The list ID is stored in its braced form.
            field.LookupList = lookupList.ID.ToString("B");
            field.LookupField = "Title";
            if (parentAndFilterColumn != null)
            {
                field.CascadedLookupParentColumnName = parentAndFilterColumn;
                field.CascadedLookupFilterColumnName = parentAndFilterColumn;
            }
            field.AllowMultipleValues = multiple;
            list.Fields.Add(field);
        }

        /// <summary>
        /// Update runs before the item is returned, so callers can use its ID at once.
        /// </summary>
        internal static SPListItem AddItem(SPList list, string title)
        {
            SPListItem item = list.Items.Add();
            item["Title"] = title;
            item.Update();
            return item;
        }
    }
}
