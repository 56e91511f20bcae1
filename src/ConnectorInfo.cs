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

            // The owner is cast straight to FamilyInstance, so a connector on any other kind of
            // element throws here rather than returning null.
            var info = StaticUtils.familyConnectorData((connector.Owner as FamilyInstance).Symbol.Family);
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
