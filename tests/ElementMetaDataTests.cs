using Autodesk.Revit.DB;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class ElementMetaDataTests
    {
        [Fact]
        public void MetaDataWrittenReadsBackByKeyAndAKeyNeverWrittenReadsEmpty()
        {
            var host = new Host();
            var family = host.Change(() => Family.Create(host.Document, "Diffuser", BuiltInCategory.OST_DuctTerminal));
            var untouched = host.Change(() => Family.Create(host.Document, "Grille", BuiltInCategory.OST_DuctTerminal));

            host.Change(() =>
            {
                RevitUtils.SetElementMetaData(family, "Product", "<AirDevice />");
                RevitUtils.SetElementMetaData(family, "Product_additionalProps", "<Props />");
                return 0;
            });

            Assert.Equal("<AirDevice />", RevitUtils.GetElementMetaData(family, "Product"));
            Assert.Equal("<Props />", RevitUtils.GetElementMetaData(family, "Product_additionalProps"));
            Assert.Equal(string.Empty, RevitUtils.GetElementMetaData(family, "Other"));
            Assert.Equal(string.Empty, RevitUtils.GetElementMetaData(untouched, "Product"));
        }
    }
}
