/*
 * Checks that AhuRevitService reports BelviLixLoaded false with the BelviLix add-on unloaded and
 * true for a service made after loading it; the add-on's load state is static, so the test unloads
 * it both first and last.
 */
using Autodesk.Revit.UI;
using BelviLix.Plugins.Revit.AHU;
using Welvidor.BelviLix.API.V1;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class AhuRevitServiceTests
    {
        [Fact]
        public void BelviLixLoadedIsFalseWithoutTheAddOnAndTrueOnceLoadedAndAsked()
        {
            var host = new Host();
            BelviLixAddOn.Unload();
            var before = new AhuRevitService(new UIControlledApplication());
            Assert.False(before.BelviLixLoaded);

            BelviLixAddOn.Load(host.UIApplication);
            try
            {
                Assert.True(new AhuRevitService(new UIControlledApplication()).BelviLixLoaded);
            }
            finally
            {
                BelviLixAddOn.Unload();
            }
        }
    }
}
