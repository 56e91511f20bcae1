/*
 * Checks that a DynamicModelUpdater registered on a document for one category collects that
 * category's instances in the order they are added and drops any that are later deleted. After
 * UnRegister it collects no new instances but keeps the ones it already has. Symbol builds a
 * one-type family of a given category inside a host change, for the instances to use.
 */
using System.Linq;
using Autodesk.Revit.DB;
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
                var first = host.NewInstance(terminal);
                var second = host.NewInstance(terminal);
                // This instance is a duct accessory, outside the registered category, so it must
                // not be collected.
                host.NewInstance(damper);

                Assert.Equal(new[] { first.Id, second.Id }, updater.GetCollectedElements().Select(e => e.Id));

                // Deleting through a host change must also remove the element from the collected
                // list.
                host.Change(() => host.Document.Delete(first.Id));

                Assert.Equal(new[] { second.Id }, updater.GetCollectedElements().Select(e => e.Id));
            }
            finally
            {
                // UnRegister in finally so a failed assert does not leave the updater registered
                // on the host.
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
            var before = host.NewInstance(terminal);

            updater.UnRegister();
            host.NewInstance(terminal);

            // The instance added before UnRegister stays collected; only the one added after it is
            // missing.
            Assert.Equal(new[] { before.Id }, updater.GetCollectedElements().Select(e => e.Id));
        }

        private static FamilySymbol Symbol(Host host, string name, BuiltInCategory category) =>
            host.Change(() => FamilySymbol.Create(Family.Create(host.Document, name, category), name + " 1"));
    }
}
