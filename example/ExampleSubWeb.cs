using Jaldevex.CascadedLookup;
using Jaldevex.Common;
using Microsoft.SharePoint;

namespace Jaldevex.Example
{
    /// <summary>
    /// The example's sub-web: a list of carriers there, a cascaded lookup column of Orders that looks
    /// them up across webs (writable in the datasheet, where the other cascaded columns keep their
    /// read-only default), one order that shows both kinds of links, and the columns of Orders' view.
    /// </summary>
    internal static class ExampleSubWeb
    {
        internal static void Start(SPList orders)
        {
            SPWeb partners = ExampleSite.Web.Webs.Add("partners");
            partners.Title = "Partners";
            SPList carriers = partners.Lists[partners.Lists.Add("Carriers", "", SPListTemplateType.GenericList)];
            ExampleSite.AddItem(carriers, "Rail Cargo");
            SPListItem carrier = ExampleSite.AddItem(carriers, "Road Freight");

            ExampleSite.AddCascadedLookup(orders, "Carrier", carriers, null, false);
            CascadedLookupField field = (CascadedLookupField)orders.Fields["Carrier"];
            field.DatabaseMode = DatabaseMode.AllowEditing;
            field.Update();

            SPListItem order = ExampleSite.AddItem(orders, "First order");
            order["Country"] = new SPFieldLookupValue(2, "Germany");
            order["City"] = new SPFieldLookupValue(5, "Munich");
            order["Cities_x0020_visited"] = new SPFieldLookupValueCollection { new SPFieldLookupValue(4, "Berlin"), new SPFieldLookupValue(6, "Hamburg") };
            order["Carrier"] = new SPFieldLookupValue(carrier.ID, "Road Freight");
            order.Update();

            foreach (SPField column in orders.Fields)
            {
                if (!column.Hidden)
                {
                    orders.DefaultView.ViewFields.Add(column.InternalName);
                }
            }
        }
    }
}
