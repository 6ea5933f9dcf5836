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

            string operand = QueryBuilder.BuildQueryOperand(country, new SPFieldLookupValue("5;#Paris"), QueryBuilder.ArithmeticOperator.Eq, true);

            Assert.Equal("<Eq><FieldRef Name='Country' LookupId='TRUE'/><Value Type='Lookup'>5</Value></Eq>",
                System.Text.RegularExpressions.Regex.Replace(operand, @">\s+<", "><").Trim());
        }
    }
}
