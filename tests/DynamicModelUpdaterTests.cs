using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class DynamicModelUpdaterTests
    {
        [Fact]
        public void RegisteredUpdaterCollectsTheAddedInstancesOfItsCategoryAndLeavesOutDeletedOnes()
        {
            var host = new Host();
            var terminal = Symbol(host, "Terminal", BuiltInCategory.OST_DuctTerminal);
            var damper = Symbol(host, "Damper", BuiltInCategory.OST_DuctAccessory);
            var updater = new DynamicModelUpdater(host.UIApplication.ActiveAddInId);
            try
            {
                updater.Register(host.Document, BuiltInCategory.OST_DuctTerminal);
                var first = Place(host, terminal);
                var second = Place(host, terminal);
                Place(host, damper);

                Assert.Equal(new[] { first.Id, second.Id }, updater.GetCollectedElements().Select(e => e.Id));

                host.Change(() => host.Document.Delete(first.Id));

                Assert.Equal(new[] { second.Id }, updater.GetCollectedElements().Select(e => e.Id));
            }
            finally
            {
                updater.UnRegister();
            }
        }

        [Fact]
        public void UnRegisteredUpdaterCollectsNothingMore()
        {
            var host = new Host();
            var terminal = Symbol(host, "Terminal", BuiltInCategory.OST_DuctTerminal);
            var updater = new DynamicModelUpdater(host.UIApplication.ActiveAddInId);
            updater.Register(host.Document, BuiltInCategory.OST_DuctTerminal);
            var before = Place(host, terminal);

            updater.UnRegister();
            Place(host, terminal);

            Assert.Equal(new[] { before.Id }, updater.GetCollectedElements().Select(e => e.Id));
        }

        private static FamilySymbol Symbol(Host host, string name, BuiltInCategory category) =>
            host.Change(() => FamilySymbol.Create(Family.Create(host.Document, name, category), name + " 1"));

        private static FamilyInstance Place(Host host, FamilySymbol symbol) =>
            host.Change(() => host.Document.Create.NewFamilyInstance(XYZ.Zero, symbol, host.Level, StructuralType.NonStructural));
    }
}
