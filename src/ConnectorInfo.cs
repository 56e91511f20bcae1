using Autodesk.Revit.DB;
using Welvidor.RevitAPI.Element;
using Welvidor.RevitCommonUtils;
using Welvidor.RevitAPI;

namespace BelviLix.Plugins.Revit
{
    public static class ConnectorInfo
    {


        public static CConnectorInfo Get(Connector connector)
        {

            // Only a FamilyInstance owner has a family; a connector on any other kind of element
            // gives null.
            var info = connector.Owner is FamilyInstance owner ? StaticUtils.familyConnectorData(owner.Symbol.Family) : null;
            if (info != null)
            {
                foreach (var con in info.connectorInfoSet)
                {
                    // Entries are matched on the connector id, and the first match in the family's
                    // set is returned.
                    if (con.id == connector.Id)
                    {
                        return con;
                    }

                }

            }

            return null;
        }



    }
}
