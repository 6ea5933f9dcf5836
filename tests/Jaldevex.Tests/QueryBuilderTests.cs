/*
 * Checks the CAML that QueryBuilder.BuildQueryOperand and SearchQueryBuilder.BuildQuery generate.
 * Each test builds a fresh site with Countries and Cities lists and adds items where needed. It
 * then asserts either on the generated XML or on how many items the query returns.
 */
using System.Collections.Generic;
using System.Linq;
using Jaldevex.Common;
using Microsoft.SharePoint;
using Xunit;

namespace Jaldevex.Tests
{
    public class QueryBuilderTests
    {
        [Fact]
        public void LookupColumnIsFilteredByTheLookupId()
        {
            SPField country = new StandInSite().Cities.Fields.GetFieldByInternalName("Country");

            // "5;#Paris" holds lookup id 5 and text Paris, and the expected operand compares the
            // id, hence LookupId='TRUE'.
            string operand = QueryBuilder.BuildQueryOperand(country, new SPFieldLookupValue("5;#Paris"), QueryBuilder.ArithmeticOperator.Eq, true);

            Assert.Equal("<Eq><FieldRef Name='Country' LookupId='TRUE'/><Value Type='Lookup'>5</Value></Eq>",
                System.Text.RegularExpressions.Regex.Replace(operand, @">\s+<", "><").Trim());
        }

        [Fact]
        public void ValuesWithMarkupCharactersAreFoundAsText()
        {
            StandInSite site = new StandInSite();
            SPListItem city = site.Cities.Items.Add();
            // The & and < characters must be escaped in the Value element, or the query would fail
            // to parse or fail to match.
            city["Title"] = "Saint-Pierre & <Miquelon>";
            city.Update();

            string operand = QueryBuilder.BuildQueryOperand(site.Cities.Fields.GetFieldByInternalName("Title"), (object)"Saint-Pierre & <Miquelon>", QueryBuilder.ArithmeticOperator.Eq, true);

            Assert.Equal(1, site.Cities.GetItems(new SPQuery { Query = "<Where>" + operand + "</Where>" }).Count);
        }

        [Fact]
        public void SearchAcrossTwoColumnsSkipsTheEmptyWordBetweenACommaAndASpace()
        {
            StandInSite site = new StandInSite();
            site.Cities.Fields.Add("Region", SPFieldType.Text, false);
            SPListItem city = site.Cities.Items.Add();
            city["Title"] = "Paris";
            city["Region"] = "France";
            city.Update();
            // Splitting on commas and spaces gives Paris, an empty word, and France, and each word
            // is searched in both listed columns.
            Dictionary<List<string>, string> criteria = new Dictionary<List<string>, string> { { new List<string> { "Title", "Region" }, "Paris, France" } };

            string query = new SearchQueryBuilder(criteria, site.Cities).BuildQuery();

            // CAML's And and Or take exactly two conditions; an empty word's condition would leave one.
            Assert.All(System.Xml.Linq.XDocument.Parse(query).Descendants().Where(e => e.Name == "And" || e.Name == "Or"), e => Assert.Equal(2, e.Elements().Count()));
            // The Query wrapper is removed because SPQuery.Query takes only the Where content.
            Assert.Equal(1, site.Cities.GetItems(new SPQuery { Query = query.Replace("<Query>", "").Replace("</Query>", "") }).Count);
        }
    }
}
