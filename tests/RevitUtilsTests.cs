/*
 * Tests RevitUtils helpers against a fresh Host document. DeleteFamilyWithName deletes a family
 * with everything that uses it, and GetLossMethods lists the pressure-drop servers of an external
 * service. RenameRfa chooses a family name: it keeps a name that is free or already used by a
 * family of the same part class. Otherwise it appends a four-digit counter that grows until the
 * name is free. Part class names are turned into the numeric ids RenameRfa expects through
 * QpdUtils.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using Welvidor.RevitCommonUtils;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class RevitUtilsTests
    {
        [Fact]
        public void DeleteFamilyWithNameRemovesTheFamilyWithItsTypesAndInstancesOnly()
        {
            var host = new Host();
            var frame = host.Change(() => Family.Create(host.Document, "Frame", BuiltInCategory.OST_GenericModel));
            var other = host.Change(() => Family.Create(host.Document, "Other", BuiltInCategory.OST_GenericModel));
            // Frame appears twice, so Frame ends with two instances and Other with one.
            foreach (var family in new[] { frame, other, frame })
            {
                host.Change(() => host.Document.Create.NewFamilyInstance(XYZ.Zero, FamilySymbol.Create(family, family.Name + " type"), host.Level, StructuralType.NonStructural));
            }

            // Called inside Change because deleting modifies the document; the 0 only fills
            // Change's result type.
            host.Change(() => { RevitUtils.DeleteFamilyWithName(host.UIDocument, "Frame"); return 0; });

            Assert.Equal(new[] { other.Id }, host.All<Family>().Select(f => f.Id));
            Assert.Equal(new[] { other.Id }, host.All<FamilySymbol>().Select(s => s.Family.Id));
            Assert.Equal(new[] { other.Id }, host.All<FamilyInstance>().Select(i => i.Symbol.Family.Id));
        }

        [Fact]
        public void GetLossMethodsListsThePressureDropServersInTheServicesOrderWithTheirNames()
        {
            var serviceId = ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService;
            var service = (MultiServerService)ExternalServiceRegistry.GetService(serviceId);

            var methods = RevitUtils.GetLossMethods(serviceId);

            // The expected list is read straight from the registry, so order and names match the
            // servers it holds; the count of 4 is the one fixed value.
            Assert.Equal(4, methods.Count);
            Assert.Equal(service.GetRegisteredServerIds().Select(id => (id, service.GetServer(id).GetName())), methods.Select(m => (m.id, m.name)));
        }

        [Fact]
        public void RenameRfaKeepsAFreeNameAndReusesASameNamedFamilyOfTheSamePartClass()
        {
            var host = new Host();
            // No family exists yet, so the name is free and kept.
            Assert.Equal("Grille", RevitUtils.RenameRfa(host.UIDocument, "Grille", ClassId("dSupplyType")));

            host.CreateType("dSupplyType", "G-100", "Grille");

            // The existing Grille family has the same part class, so the name is reused, not
            // counted up.
            Assert.Equal("Grille", RevitUtils.RenameRfa(host.UIDocument, "Grille", ClassId("dSupplyType")));
        }

        [Fact]
        public void RenameRfaCountsUpWhileTheNameClashesWithAFamilyOfAnotherPartClass()
        {
            var host = new Host();
            host.CreateType("dSupplyType", "G-100", "Grille");
            // Grille now belongs to another part class, so the counter starts at 0001.
            Assert.Equal("Grille_0001", RevitUtils.RenameRfa(host.UIDocument, "Grille", ClassId("dExtractType")));

            host.CreateType("dSupplyType", "G-100", "Grille_0001");
            // With Grille_0001 also taken, the counter moves on to 0002.
            Assert.Equal("Grille_0002", RevitUtils.RenameRfa(host.UIDocument, "Grille", ClassId("dExtractType")));
        }

        [Fact]
        public void RenameRfaOfANameEndingInAnUnderscoreAddsNoSecondUnderscoreOnLaterCounts()
        {
            var host = new Host();
            host.CreateType("dSupplyType", "G-100", "Grille_");
            host.CreateType("dSupplyType", "G-100", "Grille_0001");

            // The trailing underscore of "Grille_" serves as the separator, so the next free name
            // is Grille_0002, not Grille__0002.
            Assert.Equal("Grille_0002", RevitUtils.RenameRfa(host.UIDocument, "Grille_", ClassId("dExtractType")));
        }

        private static uint ClassId(string partClass) => (uint)QpdUtils.partClassNameToId(partClass);
    }
}
