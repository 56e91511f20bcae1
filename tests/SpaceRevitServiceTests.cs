using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using BelviLix.Plugins.Revit.Spaces;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class SpaceRevitServiceTests
    {
        // GetSystemId is private: its one caller, CreateProductInstance, names WPF types, so it is called by reflection.
        [Theory]
        [InlineData("dSupplyType", DuctSystemType.SupplyAir)]
        [InlineData("dExtractType", DuctSystemType.ReturnAir)]
        public void GetSystemIdReadsTheSystemOfTheConnectorAsPlacementJoinsIt(string partClass, DuctSystemType systemType)
        {
            var host = new Host();
            var system = host.DuctSystem(systemType, "System 1");
            var instance = host.NewInstance(host.CreateType(partClass, "DEV-100", "DEV-100"));
            host.Change(() =>
            {
                var connectors = new ConnectorSet();
                connectors.Insert(instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single());
                system.Add(connectors);
                return system;
            });

            var getSystemId = typeof(SpaceRevitService).GetMethod("GetSystemId", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Equal(system.UniqueId, getSystemId.Invoke(new SpaceRevitService(), new object[] { instance }));
        }
    }
}
