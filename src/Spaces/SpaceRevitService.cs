/*
 * Connects the plugin's space and air-device model to a Revit document: it reads selected MEP
 * spaces and the duct terminals and accessories located inside them, and writes devices back by
 * placing, updating, replacing or deleting family instances. Initialize stores the Revit
 * application, UI document and plugin application that the public operations then use. For one
 * selected space, SpaceSelection gathers the family instances in it, deserializes each family's
 * stored metadata into an AirDevice, matches the instance name to a variant and builds an
 * AirDeviceInstance with a level-relative millimetre position, flow, pressure drop, additional
 * properties and system id. PlaceAirDevice goes the other way: it turns a millimetre position back
 * to feet, places and rotates the family symbol inside a transaction group and attaches it to a
 * duct system chosen by device class. ReplaceDevice chains DeleteDevice and PlaceAirDevice.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.CustomerData;
using BelviLix.Plugins.Models.Spaces;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Revit.Selections;
using BelviLix.Plugins.Revit.Ventilation;
using BelviLix.Plugins.UI.Ventilation;
using BelviLix.Plugins.UI.ViewModels;
using Welvidor.RevitAPI.Element;
using Welvidor.RevitCommonUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Space = BelviLix.Plugins.Models.Spaces.Space;

namespace BelviLix.Plugins.Revit.Spaces
{
    public class SpaceRevitService : SpaceService
    {
        /// <summary>
        /// Every public operation reads this document, so Initialize has to run before any of them.
        /// </summary>
        private UIDocument uiDoc;

        protected Application RevitApp { get; set; }

        protected BasePluginApplication PluginApplication { get; set; }

        /// <summary>
        /// Only stores the references; it opens no transaction and does not touch the model.
        /// </summary>
        public void Initialize(Application revitApplication, UIDocument revitUiDocument, BasePluginApplication pluginApplication)
        {
            RevitApp = revitApplication;
            uiDoc = revitUiDocument;
            PluginApplication = pluginApplication;
        }

        /// <summary>
        /// Returns an empty SpaceProject when nothing is picked. A multiple selection gives only
        /// the converted spaces with an empty device list, while a single selection also scans that
        /// space for devices and fills both the space's ProductInstances and the project's
        /// AirDevices.
        /// </summary>
        public override SpaceProject SpaceSelection(string prompt, bool singleOnly = false, RoomSelectionType selType = RoomSelectionType.Both)
        {
            SpaceSelection selection = new SpaceSelection(uiDoc);
            List<Element> spaceElements = new List<Element>();
            if (singleOnly)
            {
                spaceElements.Add(selection.SelectSingle(CustomerSpecificData.ApplicationName, prompt));
            }
            else
            {
                spaceElements = selection.SelectMultiple(CustomerSpecificData.ApplicationName, prompt);
            }
            // A single pick that was cancelled still adds one entry to the list, so the first
            // element is checked for null as well as the count.
            if (spaceElements == null || spaceElements.Count == 0 || spaceElements.ElementAt(0) == null)
            {
                return new SpaceProject();
            }
            var airDevices = new List<AirDevice>();
            var spaceList = ConvertMechanicalSpacesToPluginSpaces(spaceElements);
            if (singleOnly == false)
            {
                return new SpaceProject { SpaceList = spaceList, AirDevices = airDevices };
            }
            // Only the single-selection path gets here, so the list holds exactly one element and
            // spaceList has one matching entry at index 0.
            var mechanicalSpace = (Autodesk.Revit.DB.Mechanical.Space)spaceElements[0];

            var tempTerminals = FetchContainingFamilyInstances(mechanicalSpace);
            foreach (var terminal in tempTerminals)
            {
                // The device description is stored as metadata on the family, not on the instance,
                // so all instances of one family read the same text.
                var basicTerminalData = RevitUtils.GetElementMetaData(((FamilyInstance)terminal).Symbol.Family, CustomerSpecificData.XRecordVariableName);
                var airDevice = new AirDevice();
                // The class markers are tested in order, so text holding both an air-device marker
                // and a damper marker is read as an AirDevice. Text with no marker leaves the
                // freshly created AirDevice in place.
                if (basicTerminalData.Contains("dSupplyType") || basicTerminalData.Contains("dExtractType") || basicTerminalData.Contains("dExhaustType") || basicTerminalData.Contains("dOutdoorType"))
                {
                    airDevice = XmlSerializeUtils.DeserializeObject<AirDevice>(basicTerminalData, null);
                }
                else if (basicTerminalData.Contains("dFlowDamperType"))
                {
                    airDevice = XmlSerializeUtils.DeserializeObject<FlowDamper>(basicTerminalData, null);
                }
                else if (basicTerminalData.Contains("dFireDamperType"))
                {
                    airDevice = XmlSerializeUtils.DeserializeObject<FireDamper>(basicTerminalData, null);
                }
                var variant = FindMatchingVariant(airDevice, terminal);
                // A device is kept only when it has an ID and one of its variants matches the
                // instance name; anything else found in the space is dropped from the result.
                if (airDevice.ID != null && variant != null && variant.ID != null)
                {
                    var productInstance = CreateProductInstance(terminal, airDevice, variant, mechanicalSpace);
                    if (spaceList[0].ProductInstances == null)
                    {
                        spaceList[0].ProductInstances = new List<ProductInstance>();
                    }
                    spaceList[0].ProductInstances.Add(productInstance);
                    // Devices are merged by ID, so two instances of the same family give one
                    // AirDevice whose Variants list collects each variant actually used.
                    var existingAirDevice = airDevices.Find(av => av.ID == airDevice.ID);
                    if (existingAirDevice == null)
                    {
                        existingAirDevice = airDevice;
                        airDevices.Add(existingAirDevice);
                    }

                    var existingVariant = existingAirDevice.Variants.Find(v => v?.ID == productInstance.VariantId);
                    if (existingVariant == null)
                    {
                        existingAirDevice.Variants.Add(airDevice.Variants.FirstOrDefault(v => v.ID == productInstance.VariantId));
                    }
                }
            }

            return new SpaceProject { SpaceList = spaceList, AirDevices = airDevices };
        }

        /// <summary>
        /// Runs every model change inside one TransactionGroup, so a failure at any step undoes the
        /// whole placement. On success it returns the product code of the placed variant; on any
        /// error it shows the message, logs it and returns an empty string.
        /// </summary>
        public override string PlaceAirDevice(Space pluginSpace, AirDevice airDevice, ProductInstance productInstance, VentilationService ventilationService)
        {
            using (TransactionGroup tGroup = new TransactionGroup(uiDoc.Document, "Place air device"))
            {
                tGroup.Start();

                try
                {
                    Autodesk.Revit.DB.Mechanical.Space mechanicalSpace = pluginSpace.ToPluginSpace(uiDoc);

                    // A missing space is reported as an error through the catch block, while a
                    // ventilation service of another type rolls back quietly and returns an empty
                    // string.
                    if (mechanicalSpace == null || !(ventilationService is VentilationRevitService revitVentilationService))
                    {
                        tGroup.RollBack();
                        if (mechanicalSpace == null)
                        {
                            throw new Exception($"Cannot find the space ({pluginSpace.Name})");
                        }
                        return string.Empty;
                    }

                    // Prepare for device creation by adding temporary database to the device
                    revitVentilationService.CreateTempDatabase(ref airDevice);
                    // CreateTempDatabase may replace the airDevice reference, so the variant has
                    // to be looked up on the device it hands back, not on the one passed in.
                    AirDeviceVariant variant = airDevice.Variants.First(v => v.ID.Equals(productInstance.VariantId));
                    if (variant == null)
                    {
                        tGroup.RollBack();
                        throw new Exception($"Cannot find the variant ({productInstance.VariantId})");
                    }

                    // The constructor receives the variant's full product code, the sizing data
                    // and the instance's Z, flow and system id. Flow is taken from
                    // AirDeviceInstance only; other product instances pass 0.
                    ProductToRevit productToRevit = new ProductToRevit(CustomerSpecificData.ApplicationName, RevitApp, uiDoc,
                        variant.ProductCodes[variant.GetAirDeviceProductCodeAllIndex()].Value, productInstance.VariantId, airDevice.SizingMode, airDevice.Class, airDevice.QpdMemoryStream, 
                        (float)productInstance.Position.Z, productInstance is AirDeviceInstance ? (float)((AirDeviceInstance)productInstance).AirFlow : 0, productInstance.SystemId, airDevice);

                    var statusMsg = string.Empty;
                    // GetFamilySymbol resolves or loads the family type for the product code;
                    // statusMsg is filled by reference and is not read afterwards.
                    FamilySymbol fSymbol = productToRevit.GetFamilySymbol(ref statusMsg);

                    // Pressure drop, like flow, is sent only for an AirDeviceInstance and is 0 for
                    // any other product instance.
                    productToRevit.AddAdditionalParameters(fSymbol.Family, productInstance.AdditionalProperties,
                        productInstance is AirDeviceInstance ? (float)((AirDeviceInstance)productInstance).AirFlow : 0, productInstance is AirDeviceInstance ? (float)((AirDeviceInstance)productInstance).PressureDrop : 0);


                    // Prepare for device instance creation
                    // The position is in millimetres in the model and converted to feet, which are
                    // internal units, before placement.
                    XYZ placementPoint = new XYZ(productInstance.Position.X, productInstance.Position.Y, productInstance.Position.Z).ConvertMillimetersToFeet();
                    // The inner transaction covers only creation, rotation and the metadata write;
                    // the instance and system parameters are set after it commits but while the
                    // group is still open.
                    using (Transaction trans = new Transaction(uiDoc.Document))
                    {
                        trans.Start("Place the actual device");

                        // Activate the family if not active already
                        if (!fSymbol.IsActive)
                        {
                            // Revit refuses to create instances of an inactive symbol, and the
                            // regenerate makes the activation take effect before NewFamilyInstance
                            // runs.
                            fSymbol.Activate();
                            uiDoc.Document.Regenerate();
                        }

                        // The point's Z is level-relative (see CreateProductInstance), so the
                        // instance is hosted on the space's level to read it back against the same
                        // elevation.
                        FamilyInstance fInstance = uiDoc.Document.Create.NewFamilyInstance(
                            placementPoint, fSymbol, (Level)pluginSpace.Level, StructuralType.NonStructural);

                        if (fInstance == null)
                        {
                            trans.RollBack();
                            tGroup.RollBack();
                            throw new Exception($"Cannot create instance of variant ({productInstance.VariantId})");
                        }

                        // Regenerating before rotation makes the new instance's transform current,
                        // so the rotation starts from its placed orientation.
                        uiDoc.Document.Regenerate();

                        // Now set direction and normal
                        CInstanceCreator.rotateInstance(fInstance, productInstance.Direction.ToXYZ(), productInstance.Normal.ToXYZ());

                        // The additional properties are written to the family, so every instance
                        // of that family shares this data, and placing another instance of it
                        // overwrites it.
                        string newData = XmlSerializeUtils.SerializeObject(productInstance.AdditionalProperties, null);
                        var dataKey = RevitUtils.GetElementDataKeyForAdditionalParams();
                        RevitUtils.SetElementMetaData(fInstance.Symbol.Family, dataKey, newData);
                        trans.Commit();

                        var elements = new List<Element> { fInstance };

                        // Set instance parameters
                        productToRevit.SetInstanceParams(elements, airDevice);

                        // Without a system id the device is left unconnected. Supply and outdoor
                        // classes become supply-air inflow, extract and exhaust become return-air
                        // outflow, and any other class keeps the bidirectional, undefined
                        // defaults.
                        if (!string.IsNullOrEmpty(productInstance.SystemId))
                        {
                            var flowDirection = FlowDirectionType.Bidirectional;
                            var ductSystemType = DuctSystemType.UndefinedSystemType;
                            switch (airDevice.Class)
                            {
                                case "dSupplyType":
                                case "dOutdoorType":
                                    flowDirection = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                                case "dExtractType":
                                case "dExhaustType":
                                    flowDirection = FlowDirectionType.Out;
                                    ductSystemType = DuctSystemType.ReturnAir;
                                    break;
                            }

                            productToRevit.SetSystems(elements, ductSystemType, flowDirection);
                        }
                        // The group commits only after the system step, so an exception thrown by
                        // SetInstanceParams or SetSystems still undoes the placement in the catch
                        // block.
                        tGroup.Commit();
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message);
                    // The group is rolled back here unless an inner rollback has already ended it.
                    // This covers errors raised before any inner rollback.
                    if (tGroup.GetStatus() == TransactionStatus.Started)
                    {
                        tGroup.RollBack();
                    }
                    PluginApplication.WriteLogComment(exception, "SpaceRevitService/PlaceAirDevice");

                    return string.Empty;
                }
            }
            // Reached only after a committed placement, since every failure path returns from
            // inside the catch block.
            AirDeviceVariant placedVariant = airDevice.Variants.Single(v => v.ID == productInstance.VariantId);
            return placedVariant == null ? null : placedVariant.GetAirDeviceProductCodeAll();
        }

        /// <summary>
        /// Changes the existing element in place and opens no transaction here, so the caller or
        /// ProductToRevit has to supply one. The result is always an empty string, and a missing
        /// element only shows a message.
        /// </summary>
        public override string UpdateDevice(AirDeviceInstance origInst, AirDeviceInstance newInst, AirDevice newDevice, VentilationService ventilationService)
        {
            Element inst = uiDoc.Document.GetElement(origInst.Id);

            if (inst != null)
            {
                // The element is assumed to be a FamilyInstance; the cast below throws for any
                // other element type.
                ProductToRevit productToRevit = new ProductToRevit(CustomerSpecificData.ApplicationName, RevitApp, uiDoc, newDevice, newInst);

                // Fetch the family from instance
                FamilyInstance fInstance = (FamilyInstance)inst;
                productToRevit.AddAdditionalParameters(fInstance.Symbol.Family, newInst.AdditionalProperties, newInst.AirFlow, newInst.PressureDrop);
                // Additional parameters go first to the family definition and then to this
                // instance's values, before the ordinary instance parameters are set from the new
                // device.
                productToRevit.UpdateAdditionalParamsToInstance(fInstance, newInst.AdditionalProperties);
                var instList = new List<Element> { inst };
                productToRevit.SetInstanceParams(instList, newDevice);


                // Systems are reassigned only when a new, non-empty id differs from the old one.
                // Unlike PlaceAirDevice, the cooling beam class is handled too, and an unknown
                // class skips the step instead of using undefined defaults.
                if (!string.IsNullOrEmpty(newInst.SystemId) && newInst.SystemId != origInst.SystemId)
                {
                    var flowDirection = FlowDirectionType.Bidirectional;
                    var ductSystemType = DuctSystemType.UndefinedSystemType;
                    var proceed = true;
                    switch (newDevice.Class)
                    {
                        case "dExtractType":
                        case "dExhaustType":
                            flowDirection = FlowDirectionType.Out;
                            ductSystemType = DuctSystemType.ReturnAir;
                            break;
                        case "dSupplyType":
                        case "dOutdoorType":
                            flowDirection = FlowDirectionType.In;
                            ductSystemType = DuctSystemType.SupplyAir;
                            break;
                        case "CoolingBeamType":
                            flowDirection = FlowDirectionType.In;
                            ductSystemType = DuctSystemType.SupplyAir;
                            break;
                        default:
                            proceed = false;
                            break;
                    }
                    if (proceed)
                    {
                        productToRevit.SetSystems(instList, ductSystemType, flowDirection);
                    }
                }
            }
            else
            {
                MessageBox.Show("Could not find the device to be updated.");
            }
            return string.Empty;
        }

        /// <summary>
        /// The delete is committed on its own before placement starts, so a placement that fails
        /// afterwards does not bring the original device back. When the delete fails, nothing is
        /// placed and an empty string is returned.
        /// </summary>
        public override string ReplaceDevice(Space space, ProductInstance origInstance, ProductInstance newInstance, AirDevice newDevice, VentilationService ventilationService)
        {
            if (DeleteDevice(space, origInstance))
            {
                return PlaceAirDevice(space, newDevice, newInstance, ventilationService);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true only when the device's own id is among the removed elements. Other outcomes
        /// roll the transaction back, show a message and return false.
        /// </summary>
        public override bool DeleteDevice(Space space, ProductInstance productInstance)
        {
            bool result = true;
            using (Transaction trans = new Transaction(uiDoc.Document, "Delete instance"))
            {
                trans.Start();
                try
                {
                    // The lookup uses the stored UniqueId string. A device no longer in the
                    // document gives null, and the exception from reading its Id is handled by the
                    // catch block below.
                    Element inst = uiDoc.Document.GetElement(productInstance.Id);
                    ICollection<ElementId> deleted = uiDoc.Document.Delete(inst.Id);

                    // The device's dependents (a tag, for example) go with it, so the delete succeeded when the device is among the removed elements
                    if (deleted.Contains(inst.Id))
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.RollBack();
                        MessageBox.Show("Failed to delete the device.");
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    MessageBox.Show("Failed to delete the device: " + ex.Message);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the document's ventilation systems for the dialog. ShowDialog returns a nullable
        /// bool, so a closed or cancelled dialog returns false.
        /// </summary>
        public override bool ShowInsertProductsView(SpaceProject customerSpaceProject)
        {
            var systems = RevitSystemsService.GetVentilationSystems(uiDoc.Document);
            var viewModel = new InsertProductsViewModel(customerSpaceProject, systems, null, true);
            var view = new InsertProductsView(viewModel);

            return view.ShowDialog() == true;
        }

        /// <summary>
        /// Returns the UniqueId of the chosen connector's MEP system. A non-family element, no
        /// qualifying connector, an unconnected connector or any exception while reading connectors
        /// gives an empty string.
        /// </summary>
        private string GetSystemId(Element element)
        {
            var fi = element as FamilyInstance;
            try
            {
                // Only HVAC connectors that belong to supply or return systems and are not outflow,
                // unless on return air (where extract and exhaust are placed with outflow), are
                // considered. The first such connector's system gives the id.
                var connector = fi?.MEPModel.ConnectorManager?.Connectors.Cast<Connector>().Where(conn =>
                            conn.Domain == Domain.DomainHvac &&
                            (conn.Direction != FlowDirectionType.Out || conn.DuctSystemType == DuctSystemType.ReturnAir) &&
                            (conn.DuctSystemType == DuctSystemType.SupplyAir || conn.DuctSystemType == DuctSystemType.ReturnAir)).ToList()
                    .FirstOrDefault();
                if (connector?.MEPSystem != null)
                {
                    return connector.MEPSystem.UniqueId.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Find family instances inside space.
        /// </summary>
        private List<Element> FetchContainingFamilyInstances(Autodesk.Revit.DB.Mechanical.Space space)
        {
            // Only duct terminals and duct accessories are scanned, across the whole document;
            // whether each one lies in the space is tested below.
            var terminalElements = ElementIterGeneric.ElementsCollector<FamilyInstance>(uiDoc.Document).OfCategory(BuiltInCategory.OST_DuctTerminal).ToElements() as List<Element>;
            var damperElements = ElementIterGeneric.ElementsCollector<Autodesk.Revit.DB.FamilyInstance>(uiDoc.Document).OfCategory(BuiltInCategory.OST_DuctAccessory).ToElements() as List<Element>;

            // When the terminal result is not a List, an empty list is used so the dampers can
            // still be appended to it.
            if (terminalElements == null) terminalElements = new List<Element>();

            if (damperElements != null && damperElements.Count > 0)
            {
                terminalElements?.AddRange(damperElements);
            }

            var returnElements = new List<Element>();
            var spaceLevel = (Level)uiDoc.Document.GetElement(space.LevelId);

            // The elements are cast to FamilyInstance and read as point-located, so each collected
            // element must have a LocationPoint.
            foreach (var terminal in terminalElements)
            {
                LocationPoint locPoint = ((FamilyInstance)terminal).Location as LocationPoint;

                XYZ elemPoint = locPoint.Point;

                double elemElevation = elemPoint.Z;
                // Falls back to the raw elevation only when neither the element nor the space has
                // a level.
                double spaceLevelOffset = elemElevation; //Level of space

                Level currentLevel = (Level)uiDoc.Document.GetElement(terminal.LevelId);

                if (currentLevel != null)
                {
                    spaceLevelOffset = elemElevation - currentLevel.Elevation;
                }
                else if (spaceLevel != null)
                {
                    spaceLevelOffset = elemElevation - spaceLevel.Elevation;
                }

                // Both values are in internal units. Example: with LimitOffset 9.0, a device at
                // offset 10.5 gives 9.5, not below 9.0, so it is skipped, while one at 8.5 gives
                // 7.5 and is tested.
                if (spaceLevelOffset - 1.0 < space.LimitOffset)
                {
                    var point = new XYZ(locPoint.Point.X, locPoint.Point.Y, locPoint.Point.Z);
                    // A device within 1.64 of the upper limit is tested at a point lowered by
                    // 1.64. Example: LimitOffset 9.0 and offset 8.5 differ by 0.5, so the point
                    // drops, while an offset of 7.0 differs by 2.0 and keeps its own Z.
                    if (space.LimitOffset - spaceLevelOffset < 1.64)
                    {
                        double spaceFloorelevelRelativeToPlacedDevice = elemElevation - 1.64;

                        point = new XYZ(locPoint.Point.X, locPoint.Point.Y, spaceFloorelevelRelativeToPlacedDevice);
                    }
                    if (space.IsPointInSpace(point))
                    {
                        returnElements.Add(terminal);
                    }
                }
            }
            return returnElements;
        }

        /// <summary>
        /// Builds the plugin view of one placed element, read back in the same units and reference
        /// that PlaceAirDevice writes. Direction and normal first default to the X and Z axes and
        /// are then replaced from the instance's orientation.
        /// </summary>
        private AirDeviceInstance CreateProductInstance(Element element, AirDevice airDevice, AirDeviceVariant variant, Autodesk.Revit.DB.Mechanical.Space space)
        {
            var productInstance = new AirDeviceInstance
            {
                Id = element.UniqueId,
                FamilyId = airDevice.ID,
                Operation = ProductInstance.OperationType.None,
                Deleted = false,
                VariantId = variant.ID
            };

            XYZ origin = ((LocationPoint)element.Location).Point;

            Level elementLevel = (Level)uiDoc.Document.GetElement(element.LevelId) ?? (Level)uiDoc.Document.GetElement(space.LevelId);

            // The position is stored relative to the element's level, or to the space's level for an
            // element without one (as FetchContainingFamilyInstances measures it), which mirrors
            // placement on pluginSpace.Level.
            origin = new XYZ(origin.X, origin.Y, origin.Z - elementLevel.Elevation);

            origin = origin.ConvertFeetToMillimeters();
            productInstance.Position = new System.Windows.Media.Media3D.Point3D(origin.X, origin.Y, origin.Z);
            productInstance.Direction = new System.Windows.Media.Media3D.Point3D(1, 0, 0);
            productInstance.Normal = new System.Windows.Media.Media3D.Point3D(0, 0, 1);

            // Only the first parameter called Flow is read, converted from internal units to
            // litres per second; without one AirFlow keeps its default.
            var flowParams = element.GetParameters("Flow");

            if (flowParams != null && flowParams.Count > 0)
            {
                var internalFlow = flowParams[0].AsDouble();
                productInstance.AirFlow = UnitUtils.ConvertFromInternalUnits(internalFlow, DisplayUnitType.DUT_LITERS_PER_SECOND);
            }

            // Same pattern as flow: the first matching parameter, converted to pascals.
            var ventPressureDropParams = element.GetParameters("Ventilation Pressure Drop");

            if (ventPressureDropParams != null && ventPressureDropParams.Count > 0)
            {
                var pressureDrop = ventPressureDropParams[0].AsDouble();
                productInstance.PressureDrop = UnitUtils.ConvertFromInternalUnits(pressureDrop, DisplayUnitType.DUT_PASCALS);
            }

            var key = RevitUtils.GetElementDataKeyForAdditionalParams();
            // The additional properties come from the shared family metadata written by
            // PlaceAirDevice, so every instance of a family reports the same list.
            var additionalParams = RevitUtils.GetElementMetaData(((FamilyInstance)element).Symbol.Family, key);
            if (!string.IsNullOrEmpty(additionalParams))
            {
                var data = XmlSerializeUtils.DeserializeObject<List<KeyValueItem>>(additionalParams, null);
                productInstance.AdditionalProperties = data;
            }

            if (element is FamilyInstance fi)
            {
                productInstance.Direction = fi.HandOrientation.ToPoint3D();
                // The normal is hand orientation crossed with facing orientation, which gives the
                // Z axis for an unrotated instance with hand along X and facing along Y.
                productInstance.Normal = fi.HandOrientation.CrossProduct(fi.FacingOrientation).ToPoint3D();
            }

            productInstance.SystemId = GetSystemId(element);

            return productInstance;
        }

        /// <summary>
        /// Keeps the selection order. The cast expects each element to be a mechanical space and
        /// throws on any other type; the filter only drops null entries.
        /// </summary>
        private BelviLix.Plugins.Models.Spaces.Spaces ConvertMechanicalSpacesToPluginSpaces(List<Element> elements)
        {
            var spaces = new BelviLix.Plugins.Models.Spaces.Spaces();
            spaces.AddRange(elements.Cast<Autodesk.Revit.DB.Mechanical.Space>()
                .Where(mechanicalSpace => (mechanicalSpace != null))
                .Select(mechanicalSpace => mechanicalSpace.ToPluginSpace()));

            return spaces;
        }

        private void AddTestAdditionalProperties(AirDevice product)
        {
            var variant = product.Variants[product.GetSelectedVariantIndex()];
            if (variant == null)
            {
                return;
            }

            var variantAdditionalProperties = new List<KeyValueItem>();
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Pressure drop (pa)", Value = "10.2 pa", Visible = true });
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Sound Power Level", Value = "48.2", Visible = true });
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Sound Power Level (A-weighted)", Value = "48.2", Visible = true });
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Sound Level by octave band", Value = "48 33 28 28 26 20 13 16", Visible = true });
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Throw Length", Value = "0.2", Visible = true });
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Terminal air velocity", Value = "0.2", Visible = false });
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Room temp", Value = "20", Visible = false });
            variantAdditionalProperties.Add(new KeyValueItem() { Item = "Supply temp", Value = "20", Visible = false });
            variant.AdditionalProperties = variantAdditionalProperties;

            ElectConnDimData ecData = new ElectConnDimData();
            ecData.ConnId = 701;
            ecData.Voltage = 230;
            ecData.Phases = 1;
            ecData.Power = 100;
            ecData.Current = 10;
            ecData.CosPhi = 0.9f;

            var pr = product.Variants[product.GetSelectedVariantIndex()];
            pr.ElectConnData = ecData;

            XmlSerializeUtils.SerializeObject(product, null);
        }

        /// <summary>
        /// Returns the first variant whose full product code equals the instance name, or equals
        /// the name up to its last hyphen. Example: code ABC-100 matches name ABC-100 and name
        /// ABC-100-2 (cut at the last hyphen), but not ABC-100-X-2, whose cut gives ABC-100-X.
        /// Returns null when no variant matches.
        /// </summary>
        private AirDeviceVariant FindMatchingVariant(AirDevice airDevice, Element terminal)
        {
            foreach (var variant in airDevice.Variants)
            {
                var productCode = variant.GetAirDeviceProductCodeAll();
                if (terminal.Name == productCode)
                {
                    return variant;
                }
                if (terminal.Name.Contains(productCode) && terminal.Name.Length > productCode.Length)
                {
                    int lastIndex = terminal.Name.LastIndexOf('-');
                    if (lastIndex >= 0 && terminal.Name.Substring(0, lastIndex) == productCode)
                    {
                        return variant;
                    }
                }
            }
            return null;
        }
    }
}
