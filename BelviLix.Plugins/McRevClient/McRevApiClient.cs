using Autodesk.Revit.UI;
using Welvidor.BelviLix.API.V1;

namespace BelviLix.Plugins.McRevClient
{
    public class McRevApiClient
    {
        private readonly string clientId;

        public McRevApiClient(string clientId)
        {
            this.clientId = clientId;
        }

        public static object ApiAccess { get; private set; }

        public static bool ApiAccessGranted => ApiAccess != null;

        public void Initialize(UIControlledApplication application)
        {
            ApiAccess = BelviLixAddOn.RequestApiAccess(clientId);
        }
    }
}
