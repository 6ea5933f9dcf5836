using System.Collections.Specialized;
using Xunit;

namespace Jaldevex.Tests
{
    public class ListFormTests : IClassFixture<ExampleHost>
    {
        private readonly ExampleHost _host;

        public ListFormTests(ExampleHost host)
        {
            _host = host;
        }

        [Fact]
        public void NewFormRoundTripsAnItem()
        {
            string form = _host.Get("/Lists/Cities/NewForm.aspx");

            string view = _host.PostBack(form, new NameValueCollection { { "Field_Title$TextField", "Toulouse" }, { "Field_Country$Lookup", "1" }, { "Save", "Save" } });

            Assert.Contains("<td>Toulouse</td><td>France</td>", view);
        }
    }
}
