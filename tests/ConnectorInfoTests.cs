/*
 * Checks ConnectorInfo.Get, which maps a connector to its family's connector info by the
 * connector's id. Every connector of a fresh shunt station instance gets info carrying its own id,
 * a connector whose definition the family no longer has gets null, and the connectors of a pipe
 * get null.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class ConnectorInfoTests
    {
        [Fact]
        public void GetReturnsTheFamilysConnectorInfoWithTheConnectorsId()
        {
            var host = new Host();
            var instance = host.NewInstance(host.CreateType("hShuntStationType", "SHUNT-1", "SHUNT-1"));
            var connectors = instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

            var infos = connectors.Select(ConnectorInfo.Get).ToList();

            // The count check keeps the id comparison below from passing on an empty list.
            Assert.Equal(4, connectors.Count);
            Assert.Equal(connectors.Select(c => c.Id), infos.Select(i => i.id));
        }

        [Fact]
        public void GetReturnsNullWhenTheFamilyHasNoConnectorInfoWithTheConnectorsId()
        {
            var host = new Host();
            var symbol = host.CreateType("hShuntStationType", "SHUNT-1", "SHUNT-1");
            var instance = host.NewInstance(symbol);
            // The family was reloaded since with only its secondary connectors.
            symbol.Family.ConnectorDefinitions.RemoveAll(d => d.Description.StartsWith("Primary"));
            var connectors = instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();

            // Primary connectors, if the instance still lists them, must now give null, while
            // Secondary ones still find info with their own id.
            Assert.All(connectors.Where(c => c.Description.StartsWith("Primary")), c => Assert.Null(ConnectorInfo.Get(c)));
            Assert.All(connectors.Where(c => c.Description.StartsWith("Secondary")), c => Assert.Equal(c.Id, ConnectorInfo.Get(c).id));
        }

        [Fact]
        public void GetReturnsNullForAConnectorOfAPipe()
        {
            var host = new Host();
            var system = host.PipingSystem(MEPSystemClassification.SupplyHydronic, "HS 1", 55);
            // Pipe.Create runs inside host.Change, which returns the new pipe. A pipe has no
            // family, so none of its connectors can have family connector info.
            var pipe = host.Change(() => Autodesk.Revit.DB.Plumbing.Pipe.Create(host.Document, system.Id, host.Level.Id, XYZ.Zero, new XYZ(10, 0, 0)));

            Assert.All(pipe.ConnectorManager.Connectors.Cast<Connector>(), c => Assert.Null(ConnectorInfo.Get(c)));
        }
    }
}
