/*
 * Inserts an air device into a Revit project by one of two routes. When the API client reports
 * that access is granted, the product goes through the add-on's ProductManagement API, and a
 * DynamicModelUpdater collects the elements that installation yields. Otherwise, a ProductToRevit
 * object adds the product directly, optionally after a dialog. Each insert first builds a
 * temporary database through a QPDManager stored in qpdManager and deletes it in a finally block.
 * Initialize must run first, because both routes read revitUiDoc and RevitApp; errors are shown in
 * message boxes and become a null return.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.McRevClient;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.CustomerData;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.UI.ViewModels;
using Welvidor.BelviLix.API.V1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using API = Autodesk.Revit.ApplicationServices;

namespace BelviLix.Plugins.Revit.Ventilation
{
    /// <summary>
    /// Overrides the shared ventilation service so that its inserts land in the active Revit
    /// document.
    /// </summary>
    public class VentilationRevitService : BelviLix.Plugins.Models.Ventilation.VentilationService
    {
        /// <summary>
        /// Static and generated once, so every instance in the process uses the same client id.
        /// </summary>
        private static readonly string MagiRevitApiClientId = Guid.NewGuid().ToString();
        /// <summary>
        /// Null until Initialize runs; both insert routes dereference it.
        /// </summary>
        private UIDocument revitUiDoc;
        /// <summary>
        /// Replaced on each CreateTempDatabase call, so DeleteTempDatabase acts on the manager from
        /// the most recent insert.
        /// </summary>
        private QPDManager qpdManager;

        /// <summary>
        /// The created client is not kept; later reads go through McRevApiClient's static ApiAccess
        /// and ApiAccessGranted.
        /// </summary>
        public VentilationRevitService(UIControlledApplication revitUiApplication)
        {
            var mcRevApiClient = new McRevApiClient(MagiRevitApiClientId);
            mcRevApiClient.Initialize(revitUiApplication);
        }

        /// <summary>
        /// Returned untyped; ProductToBelviLix casts it to IApiAccess and throws if that cast
        /// yields null.
        /// </summary>
        public object MagiRevClient
        {
            get
            {
                return McRevApiClient.ApiAccess;
            }
        }

        /// <summary>
        /// Decides the insert route; it is read again in InsertAirDevice's catch for the message
        /// text.
        /// </summary>
        public bool BelviLixLoaded
        {
            get
            {
                if (McRevApiClient.ApiAccessGranted)
                {
                    return true;
                }

                return false;
            }
        }

        protected API.Application RevitApp { get; set; }

        /// <summary>
        /// Returns the selected variant's full product code on success and null on cancel or error.
        /// </summary>
        public override string InsertAirDevice(AirDevice airDevice, bool showInsertView)
        {
            var errorReason = string.Empty;
            try
            {
                // The device is passed by reference; later steps read QpdTempFileName and
                // QpdMemoryStream from whatever this leaves in airDevice.
                CreateTempDatabase(ref airDevice);

                // A SizingMode above 2 is rejected here, after the database is built; the finally
                // below still deletes the temporary database on this path.
                if (airDevice.SizingMode > 2)
                {
                    throw new Exception("Database error.");
                }

                if (BelviLixLoaded)
                {
                    // False means a cancel or an error already shown; the finally block still
                    // deletes the database.
                    if (!ProductToBelviLix(airDevice))
                    {
                        return null;
                    }
                }
                else
                {
                    if (showInsertView)
                    {
                        // The document's ventilation systems are offered in the dialog for the
                        // single device being inserted.
                        var systems = RevitSystemsService.GetVentilationSystems(revitUiDoc.Document);
                        var viewModel = new BelviLix.Plugins.UI.ViewModels.InsertProductsViewModel(new List<AirDevice> { airDevice }, systems, null, true);
                        var view = new BelviLix.Plugins.UI.Ventilation.InsertProductsView(viewModel);
                        // Only a dialog result of true inserts; closing or cancelling the dialog
                        // places nothing and returns null.
                        if (view.ShowDialog() == true)
                        {
                            // The database stream is fetched again by temp file name; a false
                            // result carries its reason into an exception, so the catch below
                            // shows it.
                            var success = new ProductToRevit(
                                CustomerSpecificData.ApplicationName,
                                RevitApp,
                                revitUiDoc,
                                qpdManager.GetDatabaseStream(airDevice.QpdTempFileName),
                                airDevice).AddProduct(ref errorReason);

                            if (!success)
                            {
                                throw new Exception(errorReason);
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // Without the dialog, the selected variant's offset, air flow and system
                        // id are passed explicitly; an out-of-range index throws here and is shown
                        // by the catch.
                        var selectedVariant = airDevice.Variants[airDevice.GetSelectedVariantIndex()];
                        var success = new ProductToRevit(
                            CustomerSpecificData.ApplicationName,
                            RevitApp,
                            revitUiDoc,
                            airDevice.GetAirDeviceProductCodeAll(),
                            airDevice.GetSelectedVariantId(),
                            airDevice.SizingMode,
                            airDevice.Class,
                            qpdManager.GetDatabaseStream(airDevice.QpdTempFileName),
                            selectedVariant.Offset,
                            selectedVariant.AirFlow,
                            selectedVariant.SystemId,
                            airDevice).AddProduct(ref errorReason);
                        if (!success)
                        {
                            throw new Exception(errorReason);
                        }
                    }
                }

                // Reached only on success; any exception above returns null after showing the error.
                return airDevice.GetSelectedVariantProductCodeAll();
            }
            catch (Exception ex)
            {
                // BelviLixLoaded is read again here, so the product name in the message reflects
                // access at the time of the error.
                var product = BelviLixLoaded ? "BelviLix" : "Revit";
                MessageBox.Show($"Cannot insert device to {product} project." + Environment.NewLine + ex.Message, "Air device insert operation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit from the try, including the early null returns.
                DeleteTempDatabase(airDevice);
            }

            return null;
        }

        /// <summary>
        /// Inserts without the dialog.
        /// </summary>
        public override string InsertAirDevice(AirDevice airDevice)
        {
            return InsertAirDevice(airDevice, false);
        }

        /// <summary>
        /// Must be called before any insert, because both document fields are used there.
        /// </summary>
        public void Initialize(API.Application revitApplication, UIDocument revitUiDocument)
        {
            RevitApp = revitApplication;
            revitUiDoc = revitUiDocument;
        }

        /// <summary>
        /// Returns false when nothing counts as inserted: a user cancel in the add-on, or an error
        /// during installation, which is shown here.
        /// </summary>
        private bool ProductToBelviLix(AirDevice airDevice)
        {
            var qpdSrvClassId = QPDManager.MagiQpdSrvClassId(airDevice.Class);
            // A failed as-cast yields null, which leads to the throw at the end of this method.
            var magiClient = MagiRevClient as IApiAccess;
            if (magiClient != null)
            {
                // Passed by reference, so the id used to start installation is whatever
                // AddProductToDataset leaves in it.
                var productGuid = airDevice.GetSelectedVariantId();
                var magiResult = magiClient.Api.ProductManagement.AddProductToDataset(
                    airDevice.QpdMemoryStream,
                    qpdSrvClassId,
                    airDevice.DeviceType,
                    ref productGuid);
                // An unsupported-class or unknown status throws here, outside the inner try, so
                // InsertAirDevice's catch shows it; false means the user cancelled.
                if (VerifyBelviLixApiResult(magiResult))
                {
                    // Registered for the device's category before installation and unregistered in
                    // the finally, so elements are collected only around the installation call.
                    var updater = new DynamicModelUpdater(revitUiDoc.Application.ActiveAddInId);

                    try
                    {
                        // An unlisted class maps to BuiltInCategory.INVALID.
                        updater.Register(revitUiDoc.Document, GetBuiltInCategory(airDevice.Class));
                        // A cancel places nothing, so it stops the flow here.
                        if (!VerifyBelviLixApiResult(magiClient.Api.ProductManagement.StartProductInstallation(qpdSrvClassId, productGuid)))
                        {
                            return false;
                        }

                        var installedElements = updater.GetCollectedElements();
                        // Metadata is written in its own transaction before parameters are added.
                        StoreProductElementData(airDevice, installedElements);

                        var productToRevit = new ProductToRevit(CustomerSpecificData.ApplicationName, RevitApp, revitUiDoc, airDevice.QpdMemoryStream, airDevice);
                        // Each element is cast to FamilyInstance; an element of another type
                        // throws and ends in the catch, returning false.
                        foreach (Autodesk.Revit.DB.Element element in installedElements)
                        {
                            // The same variant is read on every pass.
                            var variant = airDevice.Variants[airDevice.GetSelectedVariantIndex()];
                            productToRevit.AddAdditionalParameters(((FamilyInstance)element).Symbol.Family, variant.AdditionalProperties, variant.AirFlow, variant.PressureDrop);
                        }

                        return true;
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                        return false;
                    }
                    finally
                    {
                        updater.UnRegister();
                    }
                }

                return false;
            }
            else
            {
                // Reaches InsertAirDevice's catch, which shows this message.
                throw new Exception("The action was canceled. Cannot access to BelviLix for Revit API.");
            }
        }

        /// <summary>
        /// Creates a new manager, opens the temp database, writes or copies records, loads the
        /// stream, then closes the database; the stream is read before CloseDB.
        /// </summary>
        public void CreateTempDatabase(ref AirDevice airDevice)
        {
            qpdManager = new QPDManager();

            qpdManager.OpenTempDb(ref airDevice);

            // A null DatabaseExistent is treated the same as false, so records are created.
            if (airDevice.DatabaseExistent == null || airDevice.DatabaseExistent == false)
            {
                qpdManager.CreateAirDeviceRecords(airDevice);
            }
            else
            {
                qpdManager.CopyAirDeviceRecords(ref airDevice, "");
            }

            qpdManager.GetDatabaseStream(ref airDevice);

            qpdManager.CloseDB();
        }

        private void DeleteTempDatabase(AirDevice airDevice)
        {
            // Uses the manager from the most recent CreateTempDatabase.
            qpdManager.DeleteDB(airDevice.QpdTempFileName);
        }

        /// <summary>
        /// Maps the API status to a result: success gives true and a user cancel gives false; a
        /// not-implemented status or any other status throws.
        /// </summary>
        private bool VerifyBelviLixApiResult(ApiStatusCode magiResult)
        {
            switch (magiResult)
            {
                case ApiStatusCode.FuncNotImplemented:
                    throw new Exception("The action was canceled. Product class not supported by BelviLix.");

                case ApiStatusCode.OperationCanceledByUser:
                    return false;

                case ApiStatusCode.OperationSuccess:
                    return true;

                default:
                    throw new Exception("The action was canceled. Unknown status from BelviLix.");
            }
        }

        /// <summary>
        /// Does nothing unless StoreProductMetaData is set. All elements share one transaction; on
        /// any error the message is shown and the transaction is rolled back, without rethrowing,
        /// so the caller goes on.
        /// </summary>
        private void StoreProductElementData(AirDevice airDevice, List<Autodesk.Revit.DB.Element> installedElements)
        {
            if (CustomerSpecificData.StoreProductMetaData)
            {
                //Transaction: Store additional properties
                var t = new Transaction(revitUiDoc.Document);
                try
                {
                    t.Start("Store additional properties");
                    foreach (Autodesk.Revit.DB.Element element in installedElements)
                    {
                        string serializedPdmItemData = string.Empty;
                        // For a class not listed here, the empty string is still written as
                        // metadata.
                        switch (airDevice.Class)
                        {
                            case ("dSupplyType"):
                            case ("dExtractType"):
                            case ("dExhaustType"):
                            case ("dOutdoorType"):
                                serializedPdmItemData = XmlSerializeUtils.SerializeObject(airDevice);
                                break;
                            case ("dFlowDamperType"):
                                // If the device's runtime type does not match the cast, the
                                // exception rolls back the whole transaction.
                                serializedPdmItemData = XmlSerializeUtils.SerializeObject((FlowDamper)airDevice);
                                break;
                            case ("dFireDamperType"):
                                serializedPdmItemData = XmlSerializeUtils.SerializeObject((FireDamper)airDevice);
                                break;
                            case ("dSilencerType"):
                                serializedPdmItemData = XmlSerializeUtils.SerializeObject((Silencer)airDevice);
                                break;
                            case ("CoolingBeamType"):
                                serializedPdmItemData = XmlSerializeUtils.SerializeObject((Models.Ventilation.ClimateBeam)airDevice);
                                break;
                        }

                        var f = (FamilyInstance)element;
                        // Stored on the symbol's family, so instances of the same family write to
                        // one shared value.
                        RevitUtils.SetElementMetaData(f.Symbol.Family, CustomerSpecificData.XRecordVariableName, serializedPdmItemData);
                        var properties = airDevice.Variants[airDevice.GetSelectedVariantIndex()].AdditionalProperties;
                        // Extra properties are stored only when the selected variant has at least
                        // one.
                        if (properties != null && properties.Count > 0)
                        {
                            var additionalProperties = XmlSerializeUtils.SerializeObject(properties);
                            var additionalPropertiesKey = RevitUtils.GetElementDataKeyForAdditionalParams();
                            RevitUtils.SetElementMetaData(f.Symbol.Family, additionalPropertiesKey, additionalProperties);
                        }
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    t.RollBack();
                }
            }
        }

        /// <summary>
        /// Picks the category that the updater watches; for example, "dFireDamperType" gives
        /// OST_DuctAccessory and an unknown name gives INVALID.
        /// </summary>
        private Autodesk.Revit.DB.BuiltInCategory GetBuiltInCategory(string className)
        {
            switch (className)
            {
                case ("dSupplyType"):
                case ("dExtractType"):
                case ("dExhaustType"):
                case ("dOutdoorType"):
                    return BuiltInCategory.OST_DuctTerminal;
                case ("dFlowDamperType"):
                case ("dFireDamperType"):
                case ("dSilencerType"):
                    return BuiltInCategory.OST_DuctAccessory;
                case ("CoolingBeamType"):
                    return BuiltInCategory.OST_MechanicalEquipment;
                default:
                    return BuiltInCategory.INVALID;
            }
        }
    }
}
