/*
 * Unit tests, run in-process, of the TokenWriter round trip of picker tokens and of the choice
 * comparers of CascadedMultipleLookupFieldControl.
 */
using System.Collections.Generic;
using System.Linq;
using Jaldevex.CascadedLookup;
using Jaldevex.Common;
using Xunit;

namespace Jaldevex.Tests
{
    public class PickerTests
    {
        [Fact]
        public void TokensRoundTripWithPipesInTexts()
        {
            CommonGroupedItemPickerEnabler.TokenWriter writer = new CommonGroupedItemPickerEnabler.TokenWriter();
            // One token holds a pipe and another equals "|t", the separator in picker values, and
            // both must come back unchanged.
            foreach (string token in new[] { "1", "A|B", "2", "|t" })
            {
                writer.Write(token);
            }

            Assert.Equal(new[] { "1", "A|B", "2", "|t" }, CommonGroupedItemPickerEnabler.TokenWriter.GetTokens(writer.ToString()));
        }

        [Fact]
        public void ChoicesSortByIdOrByTextAsNumber()
        {
            // Each item gets its index first and the string as both the second and third argument,
            // so Id and Name hold the same text.
            List<CommonPickerItem> items = new[] { "10", "9", "100" }.Select((v, i) => new CommonPickerItem(i, v, v, "", "")).ToList();

            items.Sort(new CascadedMultipleLookupFieldControl.IdChoiceComparer());
            // The order is numeric, 9, 10, 100, not the string order 10, 100, 9.
            Assert.Equal(new[] { "9", "10", "100" }, items.Select(i => i.Id));

            // The reversal leaves 100, 10, 9, so the second comparer must reorder the items
            // itself.
            items.Reverse();
            items.Sort(new CascadedMultipleLookupFieldControl.TextAsNumberChoiceComparer());
            Assert.Equal(new[] { "9", "10", "100" }, items.Select(i => i.Name));
        }
    }
}
