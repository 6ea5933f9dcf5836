using System;
using Microsoft.SharePoint;

namespace Jaldevex.Tests
{
    /// <summary>A site on the stand-in SharePoint with Countries and Cities (Country: lookup to Countries).</summary>
    internal sealed class StandInSite
    {
        public readonly SPWeb Web;
        public readonly SPList Countries;
        public readonly SPList Cities;

        public StandInSite()
        {
            Web = SPSite.Create("http://127.0.0.1/sites/" + Guid.NewGuid().ToString("N"), "Test").RootWeb;
            Countries = Web.Lists[Web.Lists.Add("Countries", "", SPListTemplateType.GenericList)];
            Cities = Web.Lists[Web.Lists.Add("Cities", "", SPListTemplateType.GenericList)];
            Cities.Fields.AddLookup("Country", Countries.ID, false);
        }
    }
}
