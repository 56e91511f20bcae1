/*
 * Connects the plugin to the McRevApiClient when it is built and reports whether that client has
 * been granted API access.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using BelviLix.Plugins.McRevClient;
using Autodesk.Revit.UI;

namespace BelviLix.Plugins.Revit.AHU
{
    public class AhuRevitService
    {
        /// <summary>
        /// Made once when the type loads, so every instance in a session passes the same
        /// identifier.
        /// </summary>
        private static readonly string MagiRevitApiClientId = System.Guid.NewGuid().ToString();

        public AhuRevitService(UIControlledApplication revitUiApplication)
        {
            // The client is not kept; later checks read only its static access flag.
            var revitApi = new McRevApiClient(MagiRevitApiClientId);
            revitApi.Initialize(revitUiApplication);
        }

        public bool BelviLixLoaded
        {
            get
            {
                if (McRevApiClient.ApiAccessGranted) return true;
                return false;
            }
        }

        protected Application RevitApp { get; set; }
    }

}
