/*
 * Inserts an air device either into the companion add-on's dataset, when its API access is
 * granted, or directly into the Revit model. InsertAirDevice builds a temporary product database
 * on the device, then takes one of three routes: the add-on API, an insert dialog followed by
 * ProductToRevit, or ProductToRevit with no dialog. The temporary database is deleted in a finally
 * block. Initialize must supply the Revit application and UI document before an insert, because
 * the Revit routes use both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using BelviLix.Plugins.McRevClient;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;
using Welvidor.RevitCommonUtils;
using BelviLix.Plugins.Revit.CreateFamily;
using Welvidor.BelviLix.API.V1;
using BelviLix.Plugins.UI.Ventilation;
using System.Windows;
using BelviLix.Plugins.UI.ViewModels;

namespace BelviLix.Plugins.Revit.ClimateBeam
{
    public class ClimateBeamRevitService : VentilationService
    {
        private Autodesk.Revit.UI.UIDocument revitUiDoc;
        /// <summary>
        /// Static, so a single random id is generated when the type initializes and is shared by
        /// every instance.
        /// </summary>
        private static readonly string MagiRevitApiClientId = Guid.NewGuid().ToString();
        private QPDManager qpdManager;

        /// <summary>
        /// The client is not stored. Later access goes through the static McRevApiClient members,
        /// as in MagiRevClient and BelviLixLoaded.
        /// </summary>
        public ClimateBeamRevitService(UIControlledApplication revitUiApplication)
        {
            var client = new McRevApiClient(MagiRevitApiClientId);
            client.Initialize(revitUiApplication);
        }

        public object MagiRevClient
        {
            get { return McRevApiClient.ApiAccess; }
        }

        protected Autodesk.Revit.ApplicationServices.Application RevitApp { get; set; }

        /// <summary>
        /// True exactly when McRevApiClient reports that API access was granted.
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

        /// <summary>
        /// Returns the selected variant's product code, or null when the user cancels, or after
        /// showing the error when anything fails. The temp database is deleted on every path.
        /// </summary>
        public override string InsertAirDevice(AirDevice airDevice, bool showInsertView)
        {
            string productCode = string.Empty;
            try
            {
                // Fills the device with its temporary database, including QpdTempFileName, which
                // the finally block uses. A sizing mode above 2 afterwards goes to the catch below
                // as a database error.
                QPDManager.CreateTempDatabase(ref airDevice);
                if (airDevice.SizingMode > 2)
                {
                    throw new Exception("Database error.");
                }

                // allVariants is true, so the add-on receives the whole device ID and Revit
                // inserts all variants.
                bool hasExtractHood = false;
                bool allVariants = true;
                AdditionalVentilationDevice additionalVentDevice = null;
                // The selected variant counts as having an extract hood when its additional
                // device's class is "dExtractType".
                if (airDevice.Variants[airDevice.GetSelectedVariantIndex()].AdditionalVentilationDevice != null && airDevice.Variants[airDevice.GetSelectedVariantIndex()].AdditionalVentilationDevice.Class.Equals("dExtractType"))
                {
                    hasExtractHood = true;
                    additionalVentDevice = airDevice.Variants[airDevice.GetSelectedVariantIndex()].AdditionalVentilationDevice;
                }

                // A device with an extract hood always goes to Revit, even when the add-on is
                // loaded. Without the dialog, it takes the last branch, which does not treat the
                // hood separately.
                if (BelviLixLoaded && !hasExtractHood)
                {
                    // False means the add-on reported Cancel. The method returns null, and the
                    // finally block still deletes the temporary database.
                    if (!ProductToBelviLix(airDevice, allVariants))
                    {
                        return null;
                    }
                }
                else if (showInsertView)
                {
                    // The dialog lists the device together with the project's ventilation and
                    // heating/cooling systems, read from the UI document passed to Initialize.
                    var insertView = new InsertProductsView(new InsertProductsViewModel(new List<AirDevice> { airDevice }, RevitSystemsService.GetVentilationSystems(revitUiDoc.Document), RevitSystemsService.GetHeatingCoolingSystems(revitUiDoc.Document), true));
                    bool? result = insertView.ShowDialog();
                    // ShowDialog can return true, false or null. Only true proceeds; the other two
                    // cancel the insert and return null.
                    if (result == true)
                    {   
                        ProductToRevit productToRevit = new ProductToRevit(
                            CustomerSpecificData.ApplicationName,
                            RevitApp,
                            revitUiDoc,
                            airDevice.GetAirDeviceProductCodeAll(),
                            airDevice.GetSelectedVariantId(),
                            airDevice.SizingMode,
                            airDevice.Class,
                            QPDManager.qpdManager.GetDatabaseStream(airDevice.QpdTempFileName),
                            airDevice.Variants[airDevice.GetSelectedVariantIndex()].Offset,
                            airDevice.Variants[airDevice.GetSelectedVariantIndex()].AirFlow,
                            airDevice.Variants[airDevice.GetSelectedVariantIndex()].SystemId,
                            airDevice);

                        if (hasExtractHood)
                        {
                            // On failure productCode holds the error text, which becomes the
                            // message shown by the catch below.
                            if (!productToRevit.AddProductWithExtraDevice(airDevice, additionalVentDevice, 789, 791, ref productCode))
                            {
                                throw new Exception(productCode);
                            }
                        }else if (allVariants)
                        {
                            if (!productToRevit.AddProductWithAllVariants(airDevice, ref productCode))
                            {
                                throw new Exception(productCode);
                            }
                        }
                        else
                        {
                            if (!productToRevit.AddProduct(ref productCode))
                            {
                                throw new Exception(productCode);
                            }
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // Without the dialog, the shorter constructor receives only the database
                    // stream and the device.
                    ProductToRevit productToRevit = new ProductToRevit(
                        CustomerSpecificData.ApplicationName,
                        RevitApp,
                        revitUiDoc,
                        QPDManager.qpdManager.GetDatabaseStream(airDevice.QpdTempFileName),
                        airDevice);
                    if (allVariants)
                    {
                        if (!productToRevit.AddProductWithAllVariants(airDevice, ref productCode))
                        {
                            throw new Exception(productCode);
                        }
                    }
                    else
                    {
                        if (!productToRevit.AddProduct(ref productCode))
                        {
                            throw new Exception(productCode);
                        }
                    }
                }

                // Returns the selected variant's product code taken from the device, not the
                // productCode filled in by ProductToRevit.
                return airDevice.GetSelectedVariantProductCodeAll();
            }
            catch (Exception ex)
            {
                // The message names the add-on or Revit according to BelviLixLoaded at the moment
                // of the error.
                string insertTarget = BelviLixLoaded ? "BelviLix" : "Revit";
                MessageBox.Show("Cannot insert device to " + insertTarget + " project." + Environment.NewLine + ex.Message, "Air device insert operation", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                QPDManager.DeleteTempDatabase(airDevice.QpdTempFileName);
            }
            return null;
        }

        public override string InsertAirDevice(AirDevice airDevice)
        {
            return this.InsertAirDevice(airDevice, true);
        }

        public void Initialize(Autodesk.Revit.ApplicationServices.Application revitApplication, UIDocument revitUiDocument)
        {
            RevitApp = revitApplication;
            revitUiDoc = revitUiDocument;
        }

        /// <summary>
        /// Adds the product to the companion add-on's dataset and starts installation only when the
        /// add ended in Success; a Cancel in either step returns false.
        /// </summary>
        private bool ProductToBelviLix(AirDevice airDevice, bool allVariants = false)
        {
            // Maps the device class to the add-on's numeric class id, used both to add the product
            // and to install it.
            int belviLixClassID = QPDManager.MagiQpdSrvClassId(airDevice.Class);
            if (MagiRevClient is IApiAccess api)
            {
                string variantID = airDevice.GetSelectedVariantId();
                // With allVariants, the whole device ID is sent; otherwise the selected variant's
                // ID is sent. The ID goes by ref into the add call, while installation always
                // starts with the variant ID.
                string productID = allVariants ? airDevice.ID : variantID;
                ApiStatusCode result = api.Api.ProductManagement.AddProductToDataset(airDevice.QpdMemoryStream, belviLixClassID, airDevice.DeviceType, ref productID);
                if (VerifyBelviLixApiResult(result))
                {
                    // Installation starts only after the add returned Success. Cancel from either
                    // call returns false, and any other status throws inside
                    // VerifyBelviLixApiResult.
                    return VerifyBelviLixApiResult(api.Api.ProductManagement.StartProductInstallation(belviLixClassID, variantID));
                }

                return false;
            }
            else
            {
                // InsertAirDevice catches this and shows it in its error dialog.
                throw new Exception("The action was canceled. Cannot access to BelviLix for Revit API.");
            }
        }

        /// <summary>
        /// Opens a temporary database for the device. It creates fresh records when
        /// DatabaseExistent is null or false, and copies existing ones otherwise. It then loads the
        /// database stream and QModel onto the device and closes the database.
        /// </summary>
        private void CreateTempDatabase(ref AirDevice airDevice)
        {
            qpdManager = new QPDManager();
            qpdManager.OpenTempDb<AirDevice>(ref airDevice);
            if (airDevice.DatabaseExistent == null || airDevice.DatabaseExistent == false)
            {
                qpdManager.CreateAirDeviceRecords(airDevice);
            }
            else
            {
                qpdManager.CopyAirDeviceRecords(ref airDevice, string.Empty);
            }

            qpdManager.GetDatabaseStream(ref airDevice);
            qpdManager.SetQModel(ref airDevice);
            qpdManager.CloseDB();
        }

        private void DeleteTempDatabase(AirDevice airDevice)
        {
            qpdManager.DeleteDB(airDevice.QpdTempFileName);
        }

        /// <summary>
        /// Success gives true and Cancel gives false. UnsupportedProductClass, and any other
        /// status, throws with a message.
        /// </summary>
        private bool VerifyBelviLixApiResult(ApiStatusCode magiResult)
        {
            switch (magiResult)
            {
                case ApiStatusCode.UnsupportedProductClass:
                    throw new Exception("The action was canceled. Product class not supported by BelviLix.");

                case ApiStatusCode.Cancel:
                    return false;

                case ApiStatusCode.Success:
                    break;

                default:
                    throw new Exception("The action was canceled. Unknown status from BelviLix.");
            }
            return true;
        }

    }
}
