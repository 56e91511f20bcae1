/*
 * Checks that RevitAssembly.Create groups the given instances into one assembly, names its type
 * and leaves no transaction open.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class RevitAssemblyTests
    {
        [Fact]
        public void CreateAssemblesTheTwoInstancesAndRenamesTheAssemblyToTheGivenName()
        {
            var host = new Host();
            // A duct terminal family, matching the category id passed to Create.
            var symbol = host.Change(() => FamilySymbol.Create(Family.Create(host.Document, "Box", BuiltInCategory.OST_DuctTerminal), "Box 1"));
            var ids = host.Change(() => new[] { XYZ.Zero, XYZ.BasisX }
                .Select(p => host.Document.Create.NewFamilyInstance(p, symbol, host.Level, StructuralType.NonStructural).Id).ToList());

            RevitAssembly.Create(host.UIDocument, ids, new ElementId((int)BuiltInCategory.OST_DuctTerminal), "Hood group 1");

            var assembly = Assert.Single(host.All<AssemblyInstance>());
            // Members come back as the same ids in the same order.
            Assert.Equal(ids, assembly.GetMemberIds());
            Assert.Equal("Hood group 1", assembly.AssemblyTypeName);
            // After Create returns, the document is not modifiable, so no transaction is left
            // open.
            Assert.False(host.Document.IsModifiable);
        }
    }
}
