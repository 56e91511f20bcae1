/*
 * Provides static helpers for Revit add-in commands. They check the active view, delete families
 * or instances, read and write per-element metadata through an ElementSettings schema, list duct
 * fitting pressure-drop servers and choose a family name that does not clash. RenameRfa relies on
 * ValidateRfaFileName to decide whether renaming is needed, and GetLossMethods relies on
 * GetServerById to fetch each registered server. The delete helpers call Document.Delete, which
 * Revit allows only inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.CustomerData;
using Welvidor.RevitAPI;
using Welvidor.RevitAPI.ExtStorage;
using Welvidor.RevitCommonUtils;


namespace BelviLix.Plugins.Revit
{
    public static class RevitUtils
    {
        /// <summary>
        /// Check if the document or active view are valid to create from family instance
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="uiDoc"></param>
        /// <returns></returns>
        public static bool CheckValidRevitView(string appName, UIDocument uiDoc)
        {
            string errorMessage = string.Empty;
            bool isValid = false;

            // The checks run in order and the first failing one sets the message, so a family
            // document is rejected before the active view is looked at.
            if (uiDoc.Document.IsFamilyDocument)
            {
                errorMessage = "Command is not allowed in Family document.";
            }
            else if (uiDoc.ActiveView.ViewType == ViewType.ProjectBrowser)
            {
                errorMessage = "Please select Floor plan view.";
            }
            else if (uiDoc.ActiveView.ViewType == ViewType.Elevation || uiDoc.ActiveView.ViewType == ViewType.Section)
            {
                errorMessage = "This type of component cannot be placed in Elevation or Section view.";
            }
            else
            {
                isValid = true;
            }

            if (!isValid)
            {
                // The user is told why before false is returned, so callers need not report the
                // error themselves.
                MessageBox.Show(errorMessage, appName, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return isValid;
        }

        /// <summary>
        /// Delete family where name is equal
        /// </summary>
        /// <param name="uiDoc"></param>
        /// <param name="familyName"></param>
        public static void DeleteFamilyWithName(UIDocument uiDoc, string familyName)
        {
            Family targetFamily = null;

            FilteredElementCollector collector = new FilteredElementCollector(uiDoc.Document);
            collector.OfClass(typeof(Family));

            // The loop does not stop at a match, so if several families share the name, the last
            // one found is deleted. The name comparison is case-sensitive.
            foreach (Element element in collector.ToElements())
            {
                Family f = element as Family;

                if (f != null && f.Name.Equals(familyName))
                {
                    targetFamily = f;
                }
            }

            if (targetFamily != null)
                uiDoc.Document.Delete(targetFamily.Id);
        }

        /// <summary>
        /// Delete family instance based on family
        /// </summary>
        /// <param name="uiDoc"></param>
        /// <param name="familyId"></param>
        public static void DeleteFamilyInstance(UIDocument uiDoc, ElementId familyId)
        {
            // Deletes whichever element the id refers to, together with any elements Revit removes
            // along with it.
            uiDoc.Document.Delete(familyId);
        }

        /// <summary>
        /// Get element metadata
        /// </summary>
        /// <param name="element"></param>
        /// <param name="dataKey"></param>
        /// <returns></returns>
        public static string GetElementMetaData(Element element, string dataKey)
        {
            ElementSettings elementSettings = new ElementSettings(element, CSchemaFactory.GetSchema(CSchemaFactory.SchemaId_ElementSettings));

            string metaData = elementSettings.GetValue(dataKey);

            // A missing or empty value is returned as string.Empty, so callers cannot tell an
            // unset key from one set to empty text.
            if (string.IsNullOrEmpty(metaData))
            {
                return string.Empty;
            }
            else
            {
                return metaData;
            }
        }

        /// <summary>
        /// Set element metadata
        /// </summary>
        /// <param name="element"></param>
        /// <param name="dataKey"></param>
        /// <param name="data"></param>
        public static void SetElementMetaData(Element element, string dataKey, string data)
        {
            ElementSettings elementSettings = new ElementSettings(element, CSchemaFactory.GetSchema(CSchemaFactory.SchemaId_ElementSettings));

            elementSettings.SetValue(dataKey, data);
        }

        /// <summary>
        /// Get LossMethods
        /// </summary>
        /// <param name="serviceId"></param>
        /// <returns></returns>
        public static List<LossMethod> GetLossMethods(ExternalServiceId serviceId)
        {
            var lossMethods = new List<LossMethod>();
            // If the service is not a MultiServerService, the cast gives null and an empty list is
            // returned.
            ExternalService genericService = ExternalServiceRegistry.GetService(serviceId) as MultiServerService;

            if (genericService != null)
            {
                var registeredIds = genericService.GetRegisteredServerIds();
                foreach (var registeredId in registeredIds)
                {
                    // Servers of other kinds give null from the as-cast and fail the type test, so
                    // they are skipped.
                    var server = GetServerById(registeredId, serviceId) as IDuctFittingAndAccessoryPressureDropServer;
                    if (server is IDuctFittingAndAccessoryPressureDropServer)
                    {
                        // The server's Guid becomes the id and its display name becomes the name.
                        LossMethod lossMethod = new LossMethod { id = registeredId, name = server.GetName() };
                        lossMethods.Add(lossMethod);
                    }
                }
            }
            return lossMethods;
        }

        /// <summary>
        /// Rename rfa to avoid file name conflicts
        /// </summary>
        /// <param name="uiDoc"></param>
        /// <param name="rfaName"></param>
        /// <returns></returns>
        public static string RenameRfa(UIDocument uiDoc, string rfaName, uint partClassId)
        {
            var renamedRfaName = rfaName;
            // The method returns rfaName unchanged when validation passes. Otherwise it tries
            // numbered suffixes until it finds a usable name.
            if (!ValidateRfaFileName(uiDoc, rfaName, partClassId))
            {
                bool renameRfa = true;
                int postFix = 1;

                while (renameRfa)
                {
                    // The suffix is always appended to the original name, giving a four-digit
                    // counter: "Duct" becomes "Duct_0001", then "Duct_0002"; "Duct_" gets no extra underscore.
                    renamedRfaName = rfaName.Substring(rfaName.Length - 1) == "_" ? string.Format("{0}{1:0000}", rfaName, postFix) : string.Format("{0}_{1:0000}", rfaName, postFix);
                    // The counter advances before the candidate is checked, so the next pass tries
                    // the next number.
                    postFix += 1;

                    string rfaNameLowerCase = renamedRfaName.ToLower();
                    // Family names are compared case-insensitively by lowering both sides.
                    var familyQuery = new FilteredElementCollector(uiDoc.Document).WherePasses(new ElementClassFilter(typeof(Family))).Cast<Family>().Where(family => family.Name.ToLower().Equals(rfaNameLowerCase));

                    var families = familyQuery as Family[] ?? familyQuery.ToArray();
                    if (families.Any())
                    {
                        foreach (var element in families)
                        {
                            foreach (var id in element.GetFamilySymbolIds())
                            {
                                CElementParameters paramDict = new CElementParameters(uiDoc.Document.GetElement(id));
                                Int32 partClassIdParameter = 0;
                                paramDict.tryGetValue(CCommonParameters.FAMILY_PART_CLASS, ref partClassIdParameter);
                                // A same-named family with at least one symbol of the requested
                                // part class ends the search, and that existing name is reused.
                                // When no family has the candidate name, the loop also ends and
                                // the free name is returned.
                                if (partClassIdParameter == (Int32)partClassId)
                                {
                                    renameRfa = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        renameRfa = false;
                    }
                }
            }
            return renamedRfaName;
        }

        /// <summary>
        /// Get element data key for additional params
        /// </summary>
        /// <returns></returns>
        public static string GetElementDataKeyForAdditionalParams()
        {
            // For example, a variable name of Data gives the key Data_additionalProps.
            return $"{ CustomerSpecificData.XRecordVariableName}_additionalProps";
        }

        /// <summary>
        /// Validate rfa file name
        /// </summary>
        /// <param name="uiDoc"></param>
        /// <param name="rfaName"></param>
        /// <returns></returns>
        private static bool ValidateRfaFileName(UIDocument uiDoc, string rfaName, uint partClassId)
        {
            // Returns true when no family has this name, compared case-insensitively, or when
            // every symbol of every such family reads back the requested part class through
            // tryGetValue.
            var familyQuery = new FilteredElementCollector(uiDoc.Document).WherePasses(new ElementClassFilter(typeof(Family))).Cast<Family>().Where(family => family.Name.ToLower().Equals(rfaName.ToLower()));

            var families = familyQuery as Family[] ?? familyQuery.ToArray();
            if (families.Any())
            {
                //check if any in this set has matching Revit_PartClassId_Int
                foreach (var element in families)
                {
                    foreach (var id in element.GetFamilySymbolIds())
                    {
                        CElementParameters paramDict = new CElementParameters(uiDoc.Document.GetElement(id));
                        Int32 partClassIdParameter = 0;
                        paramDict.tryGetValue(CCommonParameters.FAMILY_PART_CLASS, ref partClassIdParameter);
                        // One mismatching symbol is enough to reject the name, which is stricter
                        // than the loop in RenameRfa that accepts a name on any match.
                        if (partClassIdParameter != (Int32)partClassId)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Get server by id
        /// </summary>
        /// <param name="serverGuid"></param>
        /// <param name="serviceId"></param>
        /// <returns></returns>
        private static IExternalServer GetServerById(Guid serverGuid, ExternalServiceId serviceId)
        {
            // The service is looked up again on each call. A missing service or an unknown Guid
            // gives null.
            MultiServerService multiService = ExternalServiceRegistry.GetService(serviceId) as MultiServerService;
            if (multiService != null)
            {
                IExternalServer server = multiService.GetServer(serverGuid);
                if (server != null)
                {
                    return server;
                }
            }
            return null;
        }
    }
}
