using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BelviLix.Plugins.QPD;
using Welvidor.RevitCommonUtils;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class ConnectorInfoTests
    {
        [Fact]
        public void GetReturnsTheFamilysConnectorInfoWithTheConnectorsId()
        {
            var host = new Host();
            var instance = Place(host, ShuntType(host));
            var connectors = instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

            var infos = connectors.Select(ConnectorInfo.Get).ToList();

            Assert.Equal(4, connectors.Count);
            Assert.Equal(connectors.Select(c => c.Id), infos.Select(i => i.id));
            Assert.Equal(connectors.Select(c => c.Description.StartsWith("Primary")), infos.Select(i => i.isPrimaryCircuit));
            Assert.Equal(connectors.Select(c => c.Description.StartsWith("Secondary")), infos.Select(i => i.isSecondaryCircuit));
        }

        [Fact]
        public void GetReturnsNullWhenTheFamilyHasNoConnectorInfoWithTheConnectorsId()
        {
            var host = new Host();
            var symbol = ShuntType(host);
            var instance = Place(host, symbol);
            // The family was reloaded since with only its secondary connectors.
            symbol.Family.ConnectorDefinitions.RemoveAll(d => d.Description.StartsWith("Primary"));
            var connectors = instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

            Assert.All(connectors.Where(c => c.Description.StartsWith("Primary")), c => Assert.Null(ConnectorInfo.Get(c)));
            Assert.All(connectors.Where(c => c.Description.StartsWith("Secondary")), c => Assert.Equal(c.Id, ConnectorInfo.Get(c).id));
        }

        // The shunt station family as the program makes it: CFamilyCreator reading the QPD stream that QPDManager writes.
        private static FamilySymbol ShuntType(Host host)
        {
            var device = Host.Device("hShuntStationType", "SHUNT-1");
            QPDManager.CreateTempDatabase(ref device);
            try
            {
                FamilySymbol symbol = null;
                var settings = new CProductDataSettings { SourceQb = device.QpdMemoryStream, ProductID = "V-SHUNT-1", VariantID = "V-SHUNT-1", SizingMode = 1, RfaName = "SHUNT-1" };
                Assert.Equal(COperationResult.ResultType.Success, host.Change(() => new CFamilyCreator(host.Application, host.Document, "").CreateFamily(settings, null, ref symbol)).result);
                return symbol;
            }
            finally
            {
                QPDManager.DeleteTempDatabase(device.QpdTempFileName);
            }
        }

        private static FamilyInstance Place(Host host, FamilySymbol symbol) =>
            host.Change(() => host.Document.Create.NewFamilyInstance(XYZ.Zero, symbol, host.Level, StructuralType.NonStructural));
    }
}
