/*
 * Builds Revit content for a ventilation product. It generates a family from a product data stream
 * and an air-device model, can add flow, pressure-drop and text parameters to that family, places
 * instances, sets their elevation, flow and stored metadata, and attaches their connectors to
 * existing duct or piping systems. Each public Add method opens a transaction group and a "Create
 * family" transaction kept in a field. RenameRfa runs first so that newRfaName is settled before
 * CreateFamily or CreateFamilyWithAllVariants hands it to the family creator. Those fill the
 * familySymbol fields, which CreateFamilyInstance then places. An exception inside an Add method
 * rolls the whole group back.
 */
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.CustomerData;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Revit.Plugins.Dalvivia;
using BelviLix.Plugins.UI.Dalvivia;
using BelviLix.Plugins.UI.Dalvivia.Importing;
using BelviLix.Plugins.UI.ProgressBar;
using Welvidor.RevitCommonUtils;
using Ribbon = BelviLix.Plugins.Revit.Plugins.Dalvivia.Ribbon;

namespace BelviLix.Plugins.Revit
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.ExternalService;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Structure;
    using Autodesk.Revit.UI.Selection;
    using Common;
    using Welvidor.RevitAPI.Element;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using TransactionGroup = Autodesk.Revit.DB.TransactionGroup;

    /// <summary>
    /// Holds the settings for one product insertion. Build one object per insertion: its fields
    /// carry state from family creation to instance placement, and the "Create family" transaction
    /// and the multiple-variant flag are left set after a call.
    /// </summary>
    public class ProductToRevit
    {
        /// <summary>
        /// Name of the family flow parameter. HandleDpAndFlowParams creates it and binds it to the
        /// connectors' duct flow, and ValidateWorkingPoint reads it back from the instance.
        /// </summary>
        public const string AirflowParamName = "Flow";
        /// <summary>
        /// Name of the family pressure-drop parameter. It is created and bound only while API
        /// access is not granted, and ValidateWorkingPoint reads it with pascals as the unit.
        /// </summary>
        public const string DpParamName = "Ventilation Pressure Drop";
        /// <summary>
        /// Name of the text parameter that carries the flow warning resource text.
        /// AddAdditionalParameters writes it only when API access is not granted.
        /// </summary>
        public const string FlowWarningName = "Flow WARNING";
        /// <summary>
        /// Name of the text parameter that AddDataConnectionDescriptionParam binds to the nominal
        /// diameter of piping-type connectors.
        /// </summary>
        public const string DataConnectorDesc = "Data Connector Description";

        /// <summary>
        /// HandleDpAndFlowParams and AddDataConnectionDescriptionParam pass it to
        /// ElementIter.Elements and cast every result to ConnectorElement, so it has to pick out
        /// only connector elements in a family document.
        /// </summary>
        private const BuiltInCategory ConnectorElementCategory = BuiltInCategory.OST_ConnectorElem;

        private string appName;
        private global::Autodesk.Revit.ApplicationServices.Application app;
        private UIDocument uiDoc;
        /// <summary>
        /// Product code after RemoveIllegalRfaCharacters has run. It names the transaction groups
        /// and is the base name for RenameRfa and ValidateRfaFileName.
        /// </summary>
        private string rfaName;
        /// <summary>
        /// Name actually passed to the family creator. It starts equal to rfaName, and RenameRfa
        /// replaces it with a suffixed name when a same-named family of another part class exists.
        /// </summary>
        private string newRfaName;
        private string variantId;
        private short sizingMode;
        /// <summary>
        /// Numeric part class derived from the class name. It is compared with the
        /// EC_UNIV_COMP_TYPE value of existing family types to decide whether a family with the
        /// same name can be reused.
        /// </summary>
        private uint partClassId;
        private string qpdClassName;
        /// <summary>
        /// Product data stream handed to the creator as SourceQb for each family or variant
        /// created. This class never disposes it.
        /// </summary>
        private MemoryStream qpdMemoryStream;
        /// <summary>
        /// Elevation in millimetres. SetInstanceParams writes it only to instances whose duct
        /// connectors are all unconnected.
        /// </summary>
        private float offset;
        /// <summary>
        /// Design airflow. It is written to instances with cubic metres per second as the unit and
        /// compared, rounded, in ValidateWorkingPoint.
        /// </summary>
        private float airFlow;
        /// <summary>
        /// UniqueId of the target mechanical system. When it is empty, CreateFamilyInstance skips
        /// system assignment entirely.
        /// </summary>
        private string systemId;
        /// <summary>
        /// Source air-device model. It may be null when the first constructor is used, and then
        /// AddProduct adds no extra parameters and SetInstanceParams stores no metadata.
        /// </summary>
        private AirDevice device;

        /// <summary>
        /// Set through a ref argument by CFamilyCreator.CreateFamily. After
        /// CreateFamilyWithAllVariants it holds the symbol from the last creator call.
        /// </summary>
        private FamilySymbol familySymbol;
        /// <summary>
        /// Symbol of the variant whose Selected is "1". It stays null if no variant is marked, and
        /// it is placed instead of familySymbol whenever usesMultipleVariants is true.
        /// </summary>
        private FamilySymbol familySymbolOfSelectedVariant;
        private FamilyInstance mainDeviceInstance;

        /// <summary>
        /// Set only by AddProductWithAllVariants and never cleared, so later insertions on the same
        /// object also place familySymbolOfSelectedVariant.
        /// </summary>
        private bool usesMultipleVariants;
        /// <summary>
        /// Shared "Create family" transaction. The public entry points create and start it, and
        /// CreateFamily hands it to the creator. On a fatal result CreateFamily or
        /// CreateFamilyWithAllVariants rolls it back itself, so callers must not finish it again.
        /// </summary>
        private Transaction transaction;

        /// <summary>
        /// Takes every value explicitly. airDevice may be omitted, which leaves device null and
        /// skips the steps that read its selected variant.
        /// </summary>
        public ProductToRevit(string appName, global::Autodesk.Revit.ApplicationServices.Application revitApp,
                              UIDocument revitDoc, string productCodeAll, string variantId, short sizingMode,
                              string qpdClassName, MemoryStream qpdStream, float offset, float airFlow, string sysId = "",
                              AirDevice airDevice = null)
        {
            this.appName = appName;

            this.app = revitApp;
            this.uiDoc = revitDoc;
            this.rfaName = productCodeAll;
            this.variantId = variantId;
            this.sizingMode = sizingMode;
            // The class name is mapped to its numeric part class and narrowed to uint, so it can
            // be compared with the values read in ValidateRfaFileName and RenameRfa.
            this.partClassId = (uint)QpdUtils.partClassNameToId(qpdClassName);
            this.qpdClassName = qpdClassName;
            this.qpdMemoryStream = qpdStream;
            this.offset = offset;
            this.airFlow = airFlow;
            // The product code is cleaned before newRfaName is copied from it, so both names start
            // out identical.
            StaticUtils.RemoveIllegalRfaCharacters(ref this.rfaName);
            this.newRfaName = this.rfaName;
            this.systemId = sysId;
            device = airDevice;
        }

        /// <summary>
        /// Reads the name, class, offset, flow and system from the device's selected variant.
        /// airDevice must not be null, and GetSelectedVariantIndex must be a valid index into
        /// Variants.
        /// </summary>
        public ProductToRevit(string appName, global::Autodesk.Revit.ApplicationServices.Application revitApp,
                              UIDocument revitDoc, MemoryStream qpdStream, AirDevice airDevice)
        {
            this.appName = appName;

            this.app = revitApp;
            this.uiDoc = revitDoc;
            this.rfaName = airDevice.GetAirDeviceProductCodeAll();
            this.variantId = airDevice.GetSelectedVariantId();
            this.sizingMode = airDevice.SizingMode;
            this.partClassId = (uint)QpdUtils.partClassNameToId(airDevice.Class);
            this.qpdClassName = airDevice.Class;
            this.qpdMemoryStream = qpdStream;
            this.offset = airDevice.Variants[airDevice.GetSelectedVariantIndex()].Offset;
            this.airFlow = airDevice.Variants[airDevice.GetSelectedVariantIndex()].AirFlow;
            StaticUtils.RemoveIllegalRfaCharacters(ref this.rfaName);
            this.newRfaName = this.rfaName;
            this.systemId = airDevice.Variants[airDevice.GetSelectedVariantIndex()].SystemId;
            device = airDevice;
        }

        /// <summary>
        /// Builds the settings from a placed device instance. The offset comes from the position's
        /// Z value and the flow from the instance. The name fields and the data stream keep their
        /// default values.
        /// </summary>
        public ProductToRevit(string appName, global::Autodesk.Revit.ApplicationServices.Application revitApp,
                              UIDocument revitDoc, AirDevice airDevice, Models.Spaces.AirDeviceInstance instance)
        {
            this.uiDoc = revitDoc;
            this.appName = appName;
            this.app = revitApp;
            this.device = airDevice;
            this.systemId = instance.SystemId;
            // Both values arrive as doubles and are narrowed to float to match the fields.
            this.offset = (float)instance.Position.Z;
            this.airFlow = (float)instance.AirFlow;
            this.variantId = instance.VariantId;
            this.sizingMode = airDevice.SizingMode;
            this.partClassId = (uint)QpdUtils.partClassNameToId(airDevice.Class);
            this.qpdClassName = airDevice.Class;
        }

        /// <summary>
        /// Creates only the family, with no instances, in its own transaction. It returns
        /// familySymbol, which keeps its earlier value (null on a fresh object) if creation reports
        /// a fatal result or throws.
        /// </summary>
        public FamilySymbol GetFamilySymbol(ref string statusMsg)
        {
            transaction = new Transaction(uiDoc.Document, "Create family");

            try
            {
                transaction.Start();
                try
                {
                    // Must come before CreateFamily, because the creator reads newRfaName, which
                    // this sets.
                    RenameRfa();
                    if (!CreateFamily(ref statusMsg))
                    {
                        // CreateFamily has already rolled the transaction back and written the
                        // message to statusMsg, so the rollback below is not run again.
                        return familySymbol;
                    }
                    transaction.Commit();
                }
                catch (Exception)
                {
                    // Reached only by exceptions from renaming or creation. A fatal result was
                    // already rolled back inside CreateFamily and returns earlier.
                    transaction.RollBack();
                }
            }
            finally
            {
                transaction?.Dispose();
            }

            return familySymbol;
        }

        /// <summary>
        /// Creates the family, optionally edits its parameters, then places and configures
        /// instances, all inside one transaction group. It returns true only when instance creation
        /// succeeds.
        /// </summary>
        public bool AddProduct(ref string statusMsg)
        {
            var success = false;
            // Grouping every transaction under one name gives the user a single undo step for the
            // insertion.
            using (var group = new TransactionGroup(uiDoc.Document, "Insert " + rfaName))
            {
                group.Start();
                // Kept in a field because CreateFamily passes it on to the creator and rolls it
                // back on failure.
                transaction = new Transaction(uiDoc.Document, "Create family");
                transaction.Start();
                // ShowDialog blocks its thread until the form closes, so the progress form runs on
                // its own thread while family generation proceeds here. Abort is how the code
                // closes it.
                var progressThread = new Thread(() =>
                {
                    var progressBar = new PluginProgressBarForm();
                    progressBar.ShowDialog();
                });

                try
                {
                    RenameRfa();
                    progressThread.Start();

                    if (CreateFamily(ref statusMsg))
                    {
                        // The family transaction must be closed before AddAdditionalParameters.
                        // The Revit API does not allow EditFamily while the project document has
                        // an open transaction, and the later steps open transactions of their own.
                        transaction.Commit();
                        // Evaluates to null when no device was supplied, which skips the parameter
                        // step.
                        var variant = this.device?.Variants[this.device.GetSelectedVariantIndex()];
                        // The parameter step runs only for a positive pressure drop. A variant
                        // with flow but no pressure drop gets no flow parameter here.
                        if (variant != null && variant.PressureDrop > 0)
                        {
                            AddAdditionalParameters(familySymbol.Family, variant.AdditionalProperties,
                                                    airFlow, variant.PressureDrop);
                        }
                        progressThread.Abort();
                        // CreateFamilyInstance catches its own exceptions and returns false, so a
                        // failed placement still reaches Assimilate, and the created family stays
                        // in the model.
                        success = CreateFamilyInstance(ref statusMsg);
                    }
                    else
                    {
                        // Turns a false result into the catch path so the group is rolled back.
                        // The transaction itself was already rolled back inside CreateFamily.
                        throw new Exception();
                    }
                    // Merges the committed transactions into one undo entry.
                    group.Assimilate();
                }

                catch (Exception)
                {
                    if (progressThread.IsAlive)
                    {
                        progressThread.Abort();
                    }
                    // Undoes everything in the group, including the already committed family
                    // creation. statusMsg keeps whatever the failing step wrote.
                    group.RollBack();
                }
            }
            return success;
        }

        /// <summary>
        /// Follows the same sequence as AddProduct, but creates one family type per variant of the
        /// field device and places the selected variant's symbol. It does not add the extra
        /// pressure-drop parameters.
        /// </summary>
        public bool AddProductWithAllVariants(AirDevice device, ref string statusMsg)
        {
            // Switches CreateFamilyInstance over to familySymbolOfSelectedVariant. It stays set
            // for any later call on this object.
            usesMultipleVariants = true;
            var success = false;
            using (var group = new TransactionGroup(uiDoc.Document, "Insert " + rfaName))
            {
                group.Start();
                transaction = new Transaction(uiDoc.Document, "Create family");
                transaction.Start();
                var progressThread = new Thread(() =>
                {
                    var progressBar = new PluginProgressBarForm();
                    progressBar.ShowDialog();
                });

                try
                {
                    RenameRfa();
                    progressThread.Start();

                    if (CreateFamilyWithAllVariants(ref statusMsg))
                    {
                        transaction.Commit();
                        progressThread.Abort();
                        success = CreateFamilyInstance(ref statusMsg);
                    }
                    else
                    {
                        throw new Exception();
                    }
                    group.Assimilate();
                }

                catch (Exception)
                {
                    if (progressThread.IsAlive)
                    {
                        progressThread.Abort();
                    }

                    group.RollBack();
                }
            }
            return success;
        }

        /// <summary>
        /// Creates the main family, loads a connection-node family, places both for each instance
        /// and groups each pair into an assembly. Only connection ports with IDs strictly between
        /// minId and maxId position the node.
        /// </summary>
        public bool AddProductWithExtraDevice(AirDevice mainDevice,
                                              AdditionalVentilationDevice extraDevice,
                                              int minId, int maxId, ref string statusMsg)
        {
            var success = false;
            using (var group = new TransactionGroup(uiDoc.Document, "Insert " + rfaName))
            {
                group.Start();
                transaction = new Transaction(uiDoc.Document, "Create family");
                transaction.Start();
                var progressThread = new Thread(() =>
                {
                    var progressBar = new PluginProgressBarForm();
                    progressBar.ShowDialog();
                });

                try
                {
                    RenameRfa();
                    Family extraDeviceFamily = null;
                    progressThread.Start();

                    if (CreateFamily(ref statusMsg))
                    {
                        transaction.Commit();
                        progressThread.Abort();

                        // A separate transaction is needed because the "Create family" one has
                        // already been committed. Loading the family needs an open transaction.
                        using (var loadFamilyTransaction = new Transaction(uiDoc.Document, "Load from disk"))
                        {
                            try
                            {
                                loadFamilyTransaction.Start();
                                if (!LoadExtraDeviceFamilyFromDisk(extraDevice, ref extraDeviceFamily))
                                {
                                    statusMsg = "Could not load connection node rfa.";
                                    // The exception is rethrown after the rollback and reaches the
                                    // outer catch, which rolls back the group, including the
                                    // created family.
                                    throw new Exception();
                                }
                                loadFamilyTransaction.Commit();
                            } catch (Exception)
                            {
                                loadFamilyTransaction.RollBack();
                                throw;
                            }
                        }

                        success = CreateFamilyInstanceWithExtraDevice(mainDevice, extraDevice, extraDeviceFamily, minId, maxId, ref statusMsg);
                    }
                    else
                    {
                        throw new Exception();
                    }
                    group.Assimilate();
                }

                catch (Exception)
                {
                    if (progressThread.IsAlive)
                    {
                        progressThread.Abort();
                    }

                    group.RollBack();
                }
            }
            return success;
        }

        /// <summary>
        /// Chooses the connection-node file from the device class and shape. A D2 of zero counts as
        /// round. For example, "dExtractType" with D2 = 0 gives
        /// "MC_ConnectionNode_Return_Air_Round.rfa".
        /// </summary>
        public string GetExtraDeviceRfaFileName(AdditionalVentilationDevice device)
        {
            var rfaName = "";
            var isRoundConnectorDevice = false;

            if (device.AirDeviceDimData.D2 == 0)
            {
                isRoundConnectorDevice = true;
            }

            var type = device.Class;
            // Only the supply and extract classes are mapped. Any other class returns an empty
            // name, on which the Substring in LoadExtraDeviceFamilyFromDisk throws.
            switch (type)
            {
                case "dSupplyType":
                    rfaName = isRoundConnectorDevice ? "MC_ConnectionNode_Supply_Air_Round.rfa" : "MC_ConnectionNode_Supply_Air_Rectangular.rfa";
                    break;
                case "dExtractType":
                    rfaName = isRoundConnectorDevice ? "MC_ConnectionNode_Return_Air_Round.rfa" : "MC_ConnectionNode_Return_Air_Rectangular.rfa";
                    break;
            }
            return rfaName;
        }

        /// <summary>
        /// Opens the family for editing, writes the visible extra properties as text parameters,
        /// sets the flow and pressure drop and wires them to the connectors. It then loads the
        /// family back, replacing the one in the project. Any exception goes on to the caller, so a
        /// failed edit is not reported as success.
        /// </summary>
        public void AddAdditionalParameters(Family family, List<KeyValueItem> additionalProperties, double airflow,
                                            double pressureDrop)
        {
            try
            {
                // EditFamily returns a separate family document. Nothing done in it reaches the
                // project until LoadFamily runs below.
                var effectiveDocument = uiDoc.Document.EditFamily(family);
                using (Transaction tx = new Transaction(effectiveDocument, "Set additional params for family " + family.Name))
                {
                    tx.Start();
                    if (additionalProperties != null)
                    {
                        foreach (var keyValue in additionalProperties)
                        {
                            // Only visible items become parameters. Hidden items are skipped, not
                            // removed.
                            if (keyValue.Visible)
                            {
                                // An existing parameter of that name is reused. Otherwise a text
                                // parameter is added with no group, and the true argument makes it
                                // an instance parameter.
                                var parameter = effectiveDocument.FamilyManager.get_Parameter(keyValue.Item) ??
                                    effectiveDocument.FamilyManager.AddParameter(keyValue.Item,
                                                        BuiltInParameterGroup.INVALID,
                                                        ParameterType.Text,
                                                        true);
                                effectiveDocument.FamilyManager.Set(parameter, keyValue.Value);
                            }
                        }
                    }
                    // When both values are zero, the flow and pressure-drop parameters are neither
                    // created nor bound.
                    if (pressureDrop > 0 || airflow > 0)
                    {
                        HandleDpAndFlowParams(effectiveDocument, airflow, pressureDrop);
                        if (!McRevClient.McRevApiClient.ApiAccessGranted)
                        {
                            var flowWarningParam = effectiveDocument.FamilyManager.get_Parameter(FlowWarningName) ??
                                effectiveDocument.FamilyManager.AddParameter(FlowWarningName, BuiltInParameterGroup.PG_SEGMENTS_FITTINGS, ParameterType.Text, true);
                            effectiveDocument.FamilyManager.Set(flowWarningParam, Properties.Resources.FlowWarning);
                        }
                    }
                    // The description comes from the field device's selected variant, not from the
                    // arguments, so it is skipped when no device was supplied.
                    if (this.device != null)
                    {
                        var dataConnectionDescription = this.device.Variants[this.device.GetSelectedVariantIndex()].DataConnectorDescription;
                        if (!string.IsNullOrEmpty(dataConnectionDescription))
                        {
                            AddDataConnectionDescriptionParam(effectiveDocument, dataConnectionDescription);
                        }
                    }
                    tx.Commit();
                }

                // Runs after the transaction is committed. FamilyLoadOptions decides how the
                // edited family replaces the copy already in the project.
                effectiveDocument.LoadFamily(uiDoc.Document, new FamilyLoadOptions());
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// For each property, sets the first instance parameter with that name and skips names that
        /// have none. Any exception, including a null list, is swallowed and reported with a
        /// message box. Because the transaction is then disposed uncommitted, its changes are
        /// discarded.
        /// </summary>
        public void UpdateAdditionalParamsToInstance(FamilyInstance instance, List<KeyValueItem> additionalProperties)
        {
            try
            {
                using (Transaction tx = new Transaction(uiDoc.Document, "update additional parameters"))
                {
                    tx.Start();

                    foreach (var prop in additionalProperties)
                    {
                        var parameters = instance.GetParameters(prop.Item);
                        if (parameters.Count > 0)
                        {
                            parameters[0].Set(prop.Value);
                        }
                    }
                    tx.Commit();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to update additional instance parameters.", CustomerSpecificData.ApplicationName);
            }
        }

        public bool CreateFamily(ref string statusMsg)
        {
            var success = false;

            // The family templates are read from a FamilyTemplates folder next to the executing
            // assembly.
            var templatePath = $"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\\FamilyTemplates";

            var creator = new CFamilyCreator(this.app, this.uiDoc.Document, templatePath);
            // The single variant ID serves as both the product ID and the variant ID.
            var productData = new CProductDataSettings()
            {
                SourceQb = qpdMemoryStream,
                ProductID = variantId,
                VariantID = variantId,
                SizingMode = sizingMode,
                RfaName = newRfaName
            };

            var result = creator.CreateFamily(productData, transaction, ref familySymbol);
            // Only a Fatal result counts as a failure. Any other result type is treated as
            // success.
            if (result.result == COperationResult.ResultType.Fatal)
            {
                // The rollback happens here, so callers must not commit or roll back the shared
                // transaction again after a false return.
                transaction.RollBack();
                foreach (var message in result)
                {
                    // Appends one line per message in the form "objectId: description", after any
                    // text already in statusMsg.
                    statusMsg += message.objectId + ": " + message.description + Environment.NewLine;
                }
            }
            else
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Returns a connection-node family, reusing one already in the project before loading the
        /// file from disk. It returns false only when both ways yield null.
        /// </summary>
        public bool LoadExtraDeviceFamilyFromDisk(AdditionalVentilationDevice extraDevice, ref Family additionalDeviceFamily)
        {
            var success = false;
            var additionalDeviceRfaName = GetExtraDeviceRfaFileName(extraDevice);
            // Strips the four-character ".rfa" extension, so
            // "MC_ConnectionNode_Supply_Air_Round.rfa" becomes
            // "MC_ConnectionNode_Supply_Air_Round", which is compared with family names.
            var additionalDeviceRfaNameWithoutExtension = additionalDeviceRfaName.Substring(0, additionalDeviceRfaName.Length - 4);
            var pathToFile = String.Join("\\",
                                         Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                         + "\\ConnectionNodes",
                                         additionalDeviceRfaName);

            // The name match is case-insensitive, so a family that is already loaded is reused
            // instead of being loaded a second time.
            var foundFamilies = new FilteredElementCollector(uiDoc.Document)
                                 .WherePasses(
                                     new ElementClassFilter(
                                         typeof(Family))).Cast<Family>().Where(family => family.Name.ToLower().Equals(additionalDeviceRfaNameWithoutExtension.ToLower())).ToList();
            if (foundFamilies.Any())
            {
                additionalDeviceFamily = foundFamilies.First();
            }
            else
            {
                // Loads from disk as a duct terminal family. A null result makes the method return
                // false.
                additionalDeviceFamily = StaticUtils.loadFamilyFromDisk(uiDoc.Document, BuiltInCategory.OST_DuctTerminal, pathToFile);
            }

            if (additionalDeviceFamily != null)
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Calls the creator once per variant with the same RfaName and the shared transaction. It
        /// stops at the first Fatal result and rolls back, and it records the symbol of the variant
        /// marked Selected as the one to place.
        /// </summary>
        public bool CreateFamilyWithAllVariants(ref string statusMsg)
        {
            var success = false;

            var templatePath = $"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\\FamilyTemplates";

            var creator = new CFamilyCreator(this.app, this.uiDoc.Document, templatePath);
            COperationResult result = null;
            foreach (var model in device.Variants)
            {
                var productData = new CProductDataSettings()
                {
                    SourceQb = qpdMemoryStream,
                    ProductID = model.ID,
                    VariantID = model.ID,
                    SizingMode = sizingMode,
                    RfaName = newRfaName
                };

                // Each call overwrites familySymbol, so after the loop it holds the symbol of the
                // last variant processed.
                result = creator.CreateFamily(productData, transaction, ref familySymbol);
                if (result.result == COperationResult.ResultType.Fatal)
                {
                    break;
                }
                else if (model.Selected.Equals("1"))
                {
                    familySymbolOfSelectedVariant = familySymbol;
                }
            }

            // When Variants is empty, result stays null and this check throws.
            if (result.result == COperationResult.ResultType.Fatal)
            {
                transaction.RollBack();
                foreach (var message in result)
                {
                    statusMsg += message.objectId + ": " + message.description + Environment.NewLine;
                }
            }
            else
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Configures all placed instances in one transaction. Elements that are not family
        /// instances are skipped. Any exception thrown here leaves the transaction uncommitted, so
        /// disposal rolls back every instance's changes and the exception reaches the caller.
        /// </summary>
        public void SetInstanceParams(List<Element> instances, AirDevice device)
        {
            using (var transaction = new Transaction(uiDoc.Document, "Set instance parameters"))
            {
                transaction.Start();

                var instanceIter = instances.Where(e => e is FamilyInstance).Cast<FamilyInstance>();
                foreach (var instance in instanceIter)
                {
                    var instParams = new CElementParameters(instance);
                    // Revit device parameters for the instance.
                    if (instance != null)
                    {

                        // Counts every HVAC connector, but collects only the duct connectors of
                        // supply, undefined, return or exhaust type for the connection checks
                        // below.
                        int numberOfConnectors = 0;
                        var ductSystemConnectorIter = new List<Connector>();
                        foreach (Connector connector in instance.MEPModel.ConnectorManager.Connectors)
                        {
                            if (connector.Domain == Domain.DomainHvac)
                            {
                                numberOfConnectors += 1;
                                if (connector.DuctSystemType == DuctSystemType.SupplyAir
                                    || connector.DuctSystemType == DuctSystemType.UndefinedSystemType
                                    || connector.DuctSystemType == DuctSystemType.ReturnAir
                                    || connector.DuctSystemType == DuctSystemType.ExhaustAir)
                                {
                                    ductSystemConnectorIter.Add(connector);
                                }
                            }
                        }

                        // TrueForAll is true on an empty list, so an instance with no such duct
                        // connectors also gets the elevation. A connected instance keeps its
                        // height, so it is not moved off its ducts.
                        if (ductSystemConnectorIter.TrueForAll(c => !c.IsConnected))
                        {
                            if (!instParams.setValue(BuiltInParameter.INSTANCE_ELEVATION_PARAM, offset,
                                                     DisplayUnitType.DUT_MILLIMETERS))
                            {
                                throw new Exception();
                            }
                        }

                        // One HVAC connector means the flow goes to the built-in duct flow.
                        // Several mean a shared flow-rate parameter plus a loss method. Zero is an
                        // error that rolls back the whole batch.
                        if (numberOfConnectors > 0)
                        {
                            if (numberOfConnectors == 1)
                            {
                                // Mechanical equipment passes without a flow being written. The
                                // empty branch means success, and only a failed set reaches the
                                // throw.
                                if (((BuiltInCategory)instance.Category.Id.IntegerValue).Equals(BuiltInCategory.OST_MechanicalEquipment)
                                    || instParams.setValue(BuiltInParameter.RBS_DUCT_FLOW_PARAM, airFlow, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND))
                                {
                                }
                                else
                                {
                                    throw new Exception();
                                }
                            }
                            else
                            {
                                if (!instParams.setValue(new CSharedParamId(CSharedParams.FGParam.FGP_CGS_FLOW_RATE), airFlow, 
                                                         DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND))
                                {
                                    throw new Exception();
                                };

                                List<LossMethod> ductFittingLossMethods = RevitUtils.GetLossMethods(ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService);
                                // Uses the entry at index 3 of the returned loss-method list, by
                                // its ID string. The list must hold at least four entries, or this
                                // throws.
                                if (!instParams.setValue(BuiltInParameter.RBS_CAL_DUCT_LOSS_METHOD, ductFittingLossMethods[3].id.ToString()))
                                {
                                    throw new Exception();
                                }
                                // The working point is checked only when every collected duct
                                // connector is connected.
                                if (ductSystemConnectorIter.TrueForAll(c => c.IsConnected) == true)
                                {
                                    ValidateWorkingPoint(instParams);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception();
                        }
                        if (device != null && device.Class.Equals("CoolingBeamType"))
                        {
                            HandlePowerAndPipeFlowParams(instance, device);
                        }
                    }
                    else
                    {
                        throw new Exception();
                    }

                    if (device != null)
                    {
                        var airDeviceSerialized = String.Empty;

                        // Each class is serialized through a cast to its model type, so a device
                        // whose Class does not match its runtime type throws InvalidCastException.
                        // An unlisted class stores an empty string.
                        switch (device.Class)
                        {
                            case "dSupplyType":
                            case "dExtractType":
                            case "dExhaustType":
                            case "dOutdoorType":
                                airDeviceSerialized = device.SerializeObject();
                                break;
                            case "dFlowDamperType":
                                airDeviceSerialized = ((FlowDamper)device).SerializeObject();
                                break;
                            case "dFireDamperType":
                                airDeviceSerialized = ((FireDamper)device).SerializeObject();
                                break;
                            case "dSilencerType":
                                airDeviceSerialized = ((Silencer)device).SerializeObject();
                                break;
                            case "CoolingBeamType":
                                airDeviceSerialized = ((Models.Ventilation.ClimateBeam)device).SerializeObject();
                                break;
                            default: break;
                        }

                        // The data is stored on the family, not the instance, so all instances of
                        // the family share it, and the last write wins.
                        RevitUtils.SetElementMetaData(instance.Symbol.Family, CustomerSpecificData.XRecordVariableName,
                                                       airDeviceSerialized);
                        // The selected variant's additional properties are stored under a separate
                        // key on the same family.
                        var serializedParams = device.Variants[device.GetSelectedVariantIndex()].AdditionalProperties.SerializeObject();
                        var key = RevitUtils.GetElementDataKeyForAdditionalParams();
                        RevitUtils.SetElementMetaData(instance.Symbol.Family, key, serializedParams);
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Stores the serialized device on each instance's family inside one transaction. Only the
        /// four air classes are serialized, so any other class stores an empty string, and a null
        /// device writes nothing.
        /// </summary>
        public void SetExtraDeviceInstanceParams(List<FamilyInstance> instances, AdditionalVentilationDevice device)
        {
            using (var transaction = new Transaction(uiDoc.Document, "Set instance parameters"))
            {
                transaction.Start();
                foreach (var instance in instances)
                {
                    if (device != null)
                    {
                        var airDeviceSerialized = String.Empty;

                        switch (device.Class)
                        {
                            case "dSupplyType":
                            case "dExtractType":
                            case "dExhaustType":
                            case "dOutdoorType":
                                airDeviceSerialized = device.SerializeObject();
                                break;
                        }

                        RevitUtils.SetElementMetaData(instance.Symbol.Family, CustomerSpecificData.XRecordVariableName,
                                                      airDeviceSerialized);
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Must run inside an open transaction on the family document. It creates the family
        /// parameters if missing, binds them to the air connectors' built-in parameters, then
        /// writes the values in internal units.
        /// </summary>
        private void HandleDpAndFlowParams(Document familyDocument, double airflow, double pressureDrop)
        {
            var DpParameter = familyDocument.FamilyManager.get_Parameter(DpParamName);
            var FlowParameter = familyDocument.FamilyManager.get_Parameter(AirflowParamName);

            // The pressure-drop parameter is created only while API access is not granted.
            // Otherwise it may stay null, and every use of it below is guarded by the same check.
            if (!McRevClient.McRevApiClient.ApiAccessGranted && DpParameter == null)
            {
                DpParameter = familyDocument.FamilyManager.AddParameter(DpParamName,
                                BuiltInParameterGroup.PG_SEGMENTS_FITTINGS,
                                ParameterType.HVACPressure,
                                true);
            }
            if (FlowParameter == null)
            {
                FlowParameter = familyDocument.FamilyManager.AddParameter(AirflowParamName,
                                BuiltInParameterGroup.PG_SEGMENTS_FITTINGS,
                                ParameterType.HVACAirflow,
                                true);
            }

            var connectorElements = ElementIter.Elements(familyDocument, ConnectorElementCategory);
            foreach (ConnectorElement connector in connectorElements)
            {
                // Only connectors with these classifications, one of them given by its numeric
                // value, receive the loss method and the parameter bindings. All other connectors
                // are left unchanged.
                if (connector.SystemClassification == MEPSystemClassification.SupplyAir
                    || connector.SystemClassification == MEPSystemClassification.ExhaustAir
                    || connector.SystemClassification == MEPSystemClassification.ReturnAir
                    || connector.SystemClassification == (MEPSystemClassification)29
                    || connector.SystemClassification == MEPSystemClassification.UndefinedSystemClassification)
                {
                    connector.get_Parameter(BuiltInParameter.CONNECTOR_CALCULATED_LOSS_METHOD).Set(4);
                    if (!McRevClient.McRevApiClient.ApiAccessGranted)
                    {
                        Parameter lossCoefficientParam = connector.get_Parameter(BuiltInParameter.RBS_DUCT_LOSS_COEFFICIENT_PARAM);
                        // Binding the connector's loss coefficient to the family parameter lets
                        // the one family value drive every matching connector.
                        familyDocument.FamilyManager.AssociateElementParameterToFamilyParameter(lossCoefficientParam, DpParameter);
                    }

                    var flowParam = connector.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                    familyDocument.FamilyManager.AssociateElementParameterToFamilyParameter(flowParam, FlowParameter);
                }
            }

            if (!McRevClient.McRevApiClient.ApiAccessGranted)
            {
                // The pressure drop is taken as pascals and converted to Revit internal units
                // before it is stored.
                double pressureDropInternal = UnitUtils.ConvertToInternalUnits(pressureDrop, DisplayUnitType.DUT_PASCALS);
                familyDocument.FamilyManager.Set(DpParameter, pressureDropInternal);
            }

            // The airflow is taken as cubic metres per second. For example, 1 m³/s is stored as
            // about 35.31 in Revit's internal ft³/s.
            var airflowInternal = UnitUtils.ConvertToInternalUnits(airflow, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND);
            familyDocument.FamilyManager.Set(FlowParameter, airflowInternal);
        }

        /// <summary>
        /// Writes the cooling and heating water flows and loads of a climate beam. The variant is
        /// taken from the device field at the argument's selected index. Each flow stays 0 unless
        /// both its supply and return systems are set, and the results of the four sets are not
        /// checked.
        /// </summary>
        private void HandlePowerAndPipeFlowParams(FamilyInstance familyInstance, AirDevice airDevice)
        {
            var climateBeamVariant = (ClimateBeamVariant)device?.Variants[airDevice.GetSelectedVariantIndex()];

            var coolingFlow = 0.0;
            var heatingFlow = 0.0;

            if (climateBeamVariant.CoolingSystem != null && climateBeamVariant.CoolingRetSystem != null)
            {
                var density = climateBeamVariant.CoolingSystem.FluidDensity;
                coolingFlow = CalculateFlowFromPowerAndTemperaturesForWaterSystem(climateBeamVariant.CoolingPower,
                                                                          density,
                                                                          climateBeamVariant.CoolingSystem.Temp1,
                                                                          climateBeamVariant.CoolingRetSystem.Temp1);
            }
            if (climateBeamVariant.HeatingSystem != null && climateBeamVariant.HeatingRetSystem != null)
            {
                var density = climateBeamVariant.HeatingSystem.FluidDensity;
                heatingFlow = CalculateFlowFromPowerAndTemperaturesForWaterSystem(climateBeamVariant.HeatingPower,
                                                                                  density,
                                                                                  climateBeamVariant.HeatingSystem.Temp1,
                                                                                  climateBeamVariant.HeatingRetSystem.Temp1);
            }

            var instParams = new CElementParameters(familyInstance);
            instParams.setValue(new CSharedParamId(CSharedParams.FGParam.FGP_COOLING_FLOW_RATE), coolingFlow,
                                                   DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND);
            instParams.setValue(new CSharedParamId(CSharedParams.FGParam.FGP_HEATING_FLOW_RATE), heatingFlow,
                                                   DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND);
            instParams.setValue(new CSharedParamId(CSharedParams.FGParam.FGP_COOLING_LOAD), climateBeamVariant.CoolingPower, 
                                                   DisplayUnitType.DUT_WATTS);
            instParams.setValue(new CSharedParamId(CSharedParams.FGParam.FGP_HEATING_LOAD), climateBeamVariant.HeatingPower, 
                                                   DisplayUnitType.DUT_WATTS);
        }

        /// <summary>
        /// Must run inside an open transaction on the family document. It creates the Data-group
        /// text parameter if missing, binds it to the nominal diameter of connectors with the
        /// listed classifications (two given by numeric value), and then sets the description.
        /// </summary>
        public void AddDataConnectionDescriptionParam(Document familyDocument, string description)
        {
            var dataConnectionDescriptionParam = familyDocument.FamilyManager.get_Parameter(DataConnectorDesc);
            if (dataConnectionDescriptionParam == null)
            {
                dataConnectionDescriptionParam = familyDocument.FamilyManager.AddParameter(DataConnectorDesc,
                                BuiltInParameterGroup.PG_DATA,
                                ParameterType.Text,
                                true);
            }

            var connectorElements = ElementIter.Elements(familyDocument, ConnectorElementCategory);
            foreach (ConnectorElement connector in connectorElements)
            {
                if (connector.SystemClassification == (MEPSystemClassification)5
                    || connector.SystemClassification == MEPSystemClassification.Storm
                    || connector.SystemClassification == MEPSystemClassification.DomesticHotWater
                    || connector.SystemClassification == MEPSystemClassification.DomesticColdWater
                    || connector.SystemClassification == (MEPSystemClassification)14
                    || connector.SystemClassification == MEPSystemClassification.Vent
                    || connector.SystemClassification == MEPSystemClassification.Sanitary)
                {
                    var nominalDiameterParam = connector.get_Parameter(BuiltInParameter.RBS_CONDUIT_NOMINAL_DIAMETER_PARAM);
                    familyDocument.FamilyManager.AssociateElementParameterToFamilyParameter(nominalDiameterParam, dataConnectionDescriptionParam);
                }
            }

            familyDocument.FamilyManager.Set(dataConnectionDescriptionParam, description);
        }

        /// <summary>
        /// Warns when the instance's flow differs from the design flow after both are rounded to
        /// whole numbers. For example, 0.4 rounds to 0 and 0.6 rounds to 1, which gives a warning.
        /// Math.Round rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        private void ValidateWorkingPoint(CElementParameters elementParams)
        {
            var instanceAirflow = 0.0;
            var instanceDp = 0.0;

            // When the pressure-drop parameter cannot be read, the check ends silently.
            if (!elementParams.tryGetValue(ProductToRevit.DpParamName, ref instanceDp, DisplayUnitType.DUT_PASCALS))
            {
                return;
            }

            if (instanceDp > 0.0 && elementParams.tryGetValue(AirflowParamName, ref instanceAirflow, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND))
            {
                var instanceAirflowRounded = (int)Math.Round(instanceAirflow, 0);
                var airflowRounded = (int)Math.Round(airFlow, 0);

                if (instanceAirflowRounded != airflowRounded)
                {
                    MessageBox.Show(Properties.Resources.WorkingPointWarning, Properties.Resources.WarningText, 
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
                }
            }
        }

        /// <summary>
        /// Places the chosen symbol, sets the instance parameters, joins the target duct system
        /// and, for climate beams, the piping systems. Exceptions become a status message and
        /// false. A null instance list still counts as success.
        /// </summary>
        private bool CreateFamilyInstance(ref string statusMsg)
        {
            var success = false;
            try
            {
                if (familySymbol != null)
                {
                    List<Element> instances;
                    // With multiple variants, the selected variant's symbol is placed even though
                    // the null check above is on familySymbol.
                    if (!usesMultipleVariants)
                    {
                        instances = new CInstanceCreator(this.app, this.uiDoc, familySymbol).placeInstances();
                    }
                    else
                    {
                        instances = new CInstanceCreator(this.app, this.uiDoc, familySymbolOfSelectedVariant).placeInstances();
                    }

                    if (instances != null)
                    {
                        SetInstanceParams(instances, device);

                        if (!String.IsNullOrEmpty(systemId))
                        {
                            FlowDirectionType flowDirectionType = FlowDirectionType.Bidirectional;
                            DuctSystemType ductSystemType = DuctSystemType.UndefinedSystemType;
                            // Extract and exhaust connectors are matched as outgoing return air.
                            // Supply, outdoor and cooling-beam connectors are matched as incoming
                            // supply air. Any other class keeps Bidirectional and undefined, so
                            // only connectors of that kind are moved.
                            switch (qpdClassName)
                            {
                                case "dExtractType":
                                case "dExhaustType":
                                    flowDirectionType = FlowDirectionType.Out;
                                    ductSystemType = DuctSystemType.ReturnAir;
                                    break;
                                case "dSupplyType":
                                case "dOutdoorType":
                                    flowDirectionType = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                                case "CoolingBeamType":
                                    flowDirectionType = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                            }
                            SetSystems(instances, ductSystemType, flowDirectionType);

                        }

                        if (qpdClassName == "CoolingBeamType")
                        {
                            SetClimateBeamPipingSystems(instances, (Models.Ventilation.ClimateBeam)device);
                        }
                    }

                    success = true;
                }
                else
                {
                    statusMsg = "Family symbol is null.";
                }
            }
            catch (Exception)
            {
                statusMsg = "Family instance creation failed.";
            }
            return success;
        }

        /// <summary>
        /// Places the main instances. For each one it then places a connection node at the matching
        /// port, rotates it, sets its flow and makes an assembly of the pair. After that it
        /// configures both sets as CreateFamilyInstance does. Failures inside a pair only set
        /// statusMsg and do not stop the loop.
        /// </summary>
        private bool CreateFamilyInstanceWithExtraDevice(AirDevice mainDevice,
                                                         AdditionalVentilationDevice extraDevice,
                                                         Family extraDeviceFamily, int minId, int maxId, ref string statusMsg)
        {
            var success = false;
            try
            {
                if (familySymbol != null)
                {
                    List<Element> instances;
                    if (!usesMultipleVariants)
                    {
                        instances = new CInstanceCreator(this.app, this.uiDoc, familySymbol).placeInstances();
                    }
                    else
                    {
                        instances = new CInstanceCreator(this.app, this.uiDoc, familySymbolOfSelectedVariant).placeInstances();
                    }

                    var selectedVariantIndex = mainDevice.GetSelectedVariantIndex();
                    var geometryModelParams = mainDevice.Variants[selectedVariantIndex].GeometryModelParams;
                    List<QPD.ConnectionPort> connectionPorts;
                    var connectionStub = new BelviLixConnectionStub()
                    {
                    };
                    // The port geometry is read from the main device's QModel bytes, using the
                    // selected variant's geometry parameters.
                    using (var dataStream = new MemoryStream(mainDevice.QModel))
                    {
                        var qmodelService = new QPD.QmodelService(dataStream, geometryModelParams);
                        connectionPorts = qmodelService.GetConnectionPorts();
                    }
                    // Every port with an ID strictly between minId and maxId overwrites the stub,
                    // so the last match wins. If none matches, the stub keeps its initial values.
                    foreach (var connectionPort in connectionPorts)
                    {
                        if (connectionPort.ID > minId && connectionPort.ID < maxId)
                        {
                            // copy connection details to Stub object...
                            connectionStub.Position = connectionPort.Position;
                            connectionStub.Direction = connectionPort.Direction;
                            connectionStub.Normal = connectionPort.Normal;
                        }
                    }
                    var additionalDeviceSymbol = extraDeviceFamily.LookupSymbol();
                    var additionalDeviceFamilyInstances = new List<FamilyInstance>();
                    // A null instance list becomes an empty loop. Each element is cast to
                    // FamilyInstance, which throws for any other element type.
                    foreach (FamilyInstance instance in instances ?? new List<Element>())
                    {
                        var assemblyIds = new List<ElementId>();
                        assemblyIds.Add(instance.Id);

                        FamilyInstance additionalDeviceInstance = null;
                        using (Transaction tx = new Transaction(uiDoc.Document, "Add connection"))
                        {
                            tx.Start();
                            try
                            {
                                // The port position is in millimetres and is converted to internal
                                // feet before it is added to the main instance's location. For
                                // example, X = 500 mm adds about 1.64 ft.
                                var instanceLocationPoint = (instance.Location as LocationPoint).Point;
                                var extraDeviceConnectionLocation = new XYZ(
                                                                            UnitUtils.ConvertToInternalUnits(connectionStub
                                                                                                             .Position.X,
                                                                                                             DisplayUnitType
                                                                                                                 .DUT_MILLIMETERS),
                                                                            UnitUtils.ConvertToInternalUnits(connectionStub
                                                                                                             .Position.Y,
                                                                                                             DisplayUnitType
                                                                                                                 .DUT_MILLIMETERS),
                                                                            UnitUtils.ConvertToInternalUnits(connectionStub
                                                                                                             .Position.Z,
                                                                                                             DisplayUnitType
                                                                                                                 .DUT_MILLIMETERS)
                                                                            );
                                var locationForInstance = new XYZ(instanceLocationPoint.X + extraDeviceConnectionLocation.X, instanceLocationPoint.Y + extraDeviceConnectionLocation.Y, instanceLocationPoint.Z + extraDeviceConnectionLocation.Z);

                                // The node is placed on the same level as its main instance.
                                var level = uiDoc.Document.GetElement(instance.LevelId) as Level;
                                additionalDeviceInstance = uiDoc.Document.NewFamilyInstance(locationForInstance, additionalDeviceSymbol, level, StructuralType.NonStructural);

                                // The main instance's ID is first in the list, so the assembly
                                // below takes its category.
                                assemblyIds.Add(additionalDeviceInstance.Id);
                                additionalDeviceFamilyInstances.Add(additionalDeviceInstance);
                                tx.Commit();
                            }
                            catch
                            {
                                // A failed placement leaves additionalDeviceInstance null, which
                                // skips rotation, flow and assembly for this main instance only.
                                tx.RollBack();
                                statusMsg = "Extra connection creation failed.";
                            }
                        }

                        if (additionalDeviceInstance != null)
                        {
                            var instanceLocationPoint = (instance.Location as LocationPoint);
                            using (Transaction tx = new Transaction(uiDoc.Document, "Rotate extra connection"))
                            {
                                try
                                {
                                    tx.Start();
                                    // First turns the node about Z by the angle between the port
                                    // direction and negative X. AngleTo gives a value from 0 to π
                                    // with no sign. The node is then turned about the main
                                    // instance's vertical axis by that instance's own rotation.
                                    var angle = connectionStub.Direction.ToXYZ().AngleTo(XYZ.BasisX * -1);
                                    CInstanceCreator.rotateInstance(additionalDeviceInstance, XYZ.BasisZ, angle);

                                    var axis = Line.CreateUnbound(new XYZ(instanceLocationPoint.Point.X, instanceLocationPoint.Point.Y, instanceLocationPoint.Point.Z), XYZ.BasisZ);
                                    ElementTransformUtils.RotateElement(additionalDeviceInstance.Document, additionalDeviceInstance.Id, axis, instanceLocationPoint.Rotation);
                                    tx.Commit();
                                }
                                catch (Exception)
                                {
                                    tx.RollBack();
                                    statusMsg = "Rotation failed.";
                                }
                            }

                            FlowDirectionType flowDirectionType = FlowDirectionType.Bidirectional;
                            DuctSystemType ductSystemType = DuctSystemType.UndefinedSystemType;
                            // Only the extract and supply classes get a flow direction and system
                            // type. Other classes keep Bidirectional and undefined for the flow
                            // matching.
                            switch (extraDevice.Class)
                            {
                                case "dExtractType":
                                    flowDirectionType = FlowDirectionType.Out;
                                    ductSystemType = DuctSystemType.ReturnAir;
                                    break;
                                case "dSupplyType":
                                    flowDirectionType = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                            }

                            if (!SetExtraDeviceInstanceFlowAndSystem(additionalDeviceInstance, flowDirectionType,
                                                                     ductSystemType, extraDevice))
                            {
                                statusMsg = "Extra connection flow setting failed.";
                            }

                            // Each main instance and its node become one assembly, in a
                            // transaction of their own.
                            using (Transaction tx = new Transaction(uiDoc.Document, "Create assembly"))
                            {
                                try
                                {
                                    tx.Start();
                                    var category = uiDoc.Document.GetElement(assemblyIds.First()).Category.Id;
                                    AssemblyInstance.Create(uiDoc.Document, assemblyIds, category);
                                    tx.Commit();
                                }
                                catch (Exception)
                                {
                                    tx.RollBack();
                                    statusMsg = "Assembly creation failed.";
                                }
                            }
                        }
                    }

                    // Repeats the parameter, duct-system and piping-system steps of
                    // CreateFamilyInstance for the main instances.
                    if (instances != null)
                    {
                        SetInstanceParams(instances, device);

                        if (!String.IsNullOrEmpty(systemId))
                        {
                            FlowDirectionType flowDirectionType = FlowDirectionType.Bidirectional;
                            DuctSystemType ductSystemType = DuctSystemType.UndefinedSystemType;
                            switch (qpdClassName)
                            {
                                case "dExtractType":
                                case "dExhaustType":
                                    flowDirectionType = FlowDirectionType.Out;
                                    ductSystemType = DuctSystemType.ReturnAir;
                                    break;
                                case "dSupplyType":
                                case "dOutdoorType":
                                    flowDirectionType = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                                case "CoolingBeamType":
                                    flowDirectionType = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                            }
                            SetSystems(instances, ductSystemType, flowDirectionType);

                        }

                        if (qpdClassName == "CoolingBeamType")
                        {
                            SetClimateBeamPipingSystems(instances, (Models.Ventilation.ClimateBeam)mainDevice);
                        }
                    }

                    // The nodes go into the same systemId, with the direction and type taken from
                    // the main device's class, not the extra device's class.
                    if (additionalDeviceFamilyInstances != null)
                    {
                        SetExtraDeviceInstanceParams(additionalDeviceFamilyInstances, extraDevice);

                        if (!String.IsNullOrEmpty(systemId))
                        {
                            FlowDirectionType flowDirectionType = FlowDirectionType.Bidirectional;
                            DuctSystemType ductSystemType = DuctSystemType.UndefinedSystemType;
                            switch (qpdClassName)
                            {
                                case "dExtractType":
                                case "dExhaustType":
                                    flowDirectionType = FlowDirectionType.Out;
                                    ductSystemType = DuctSystemType.ReturnAir;
                                    break;
                                case "dSupplyType":
                                case "dOutdoorType":
                                    flowDirectionType = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                                case "CoolingBeamType":
                                    flowDirectionType = FlowDirectionType.In;
                                    ductSystemType = DuctSystemType.SupplyAir;
                                    break;
                            }
                            List<Element> elements = new List<Element>();
                            foreach (var e in additionalDeviceFamilyInstances)
                            {
                                elements.Add(e);
                            }
                            SetSystems(elements, ductSystemType, flowDirectionType);

                        }
                    }

                    success = true;
                }
                else
                {
                    statusMsg = "Family symbol is null.";
                }
            }
            catch (Exception)
            {
                statusMsg = "Family instance creation failed.";
            }
            return success;
        }
        
        /// <summary>
        /// Moves every HVAC connector that matches the direction and system type out of its current
        /// system and into the system whose UniqueId is systemId. All instances share one
        /// transaction, so a failed lookup undoes the whole batch.
        /// </summary>
        public void SetSystems(IEnumerable<Element> instances, DuctSystemType sysType, FlowDirectionType flowDirection)
        {
            using (var transaction = new Transaction(uiDoc.Document, "Set Systems"))
            {
                transaction.Start();

                foreach (var instance in instances.Where(i => i is FamilyInstance).Cast<FamilyInstance>())
                {
                    instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
                            .Where(connector => connector.Domain == Domain.DomainHvac
                                                && connector.Direction == flowDirection
                                                && connector.DuctSystemType == sysType)
                            .ToList().ForEach(connector =>
                            {
                                // A single-connector set is built because system Add and Remove
                                // take connector sets.
                                var connectorSet = new ConnectorSet();
                                connectorSet.Insert(connector);
                                if (connector.MEPSystem != null        // Check for disconnected connectors.
                                    && connector.MEPSystem.UniqueId != string.Empty)
                                {
                                    GetSystem(connector.MEPSystem.UniqueId).Remove(connectorSet);
                                }
                                // Throws when no mechanical system, or more than one, has the
                                // UniqueId in systemId.
                                GetSystem(systemId).Add(connectorSet);
                            });
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Assigns each piping connector of a climate beam to a heating or cooling system chosen by
        /// its description. The variant index comes from the device field. Connectors with other
        /// descriptions are left alone, and all instances share one transaction.
        /// </summary>
        public void SetClimateBeamPipingSystems(IEnumerable<Element> instances, Models.Ventilation.ClimateBeam climateBeamDevice)
        {
            var climateBeamVariant = (ClimateBeamVariant)climateBeamDevice?.Variants[device.GetSelectedVariantIndex()];
            if (climateBeamVariant == null)
            {
                return;
            }

            using (var transaction = new Transaction(uiDoc.Document, "Set piping Systems"))
            {
                transaction.Start();

                foreach (var instance in instances.Where(i => i is FamilyInstance).Cast<FamilyInstance>())
                {
                    instance.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
                            .Where(connector => connector.Domain == Domain.DomainPiping)
                            .ToList().ForEach(connector =>
                            {
                                var description = connector.Description;
                                var systemId = string.Empty;
                                // Descriptions are matched as exact strings. A listed description
                                // whose variant system is null throws and rolls back the whole
                                // batch.
                                switch (description)
                                {
                                    case "331":
                                        systemId = climateBeamVariant.HeatingSystem.ID;
                                        break;
                                    case "341":
                                        systemId = climateBeamVariant.CoolingSystem.ID;
                                        break;
                                    case "361":
                                        systemId = climateBeamVariant.HeatingRetSystem.ID;
                                        break;
                                    case "371":
                                        systemId = climateBeamVariant.CoolingRetSystem.ID;
                                        break;
                                }
                                if (systemId != string.Empty)
                                {
                                    var connectorSet = new ConnectorSet();
                                    connectorSet.Insert(connector);
                                    if (connector.MEPSystem != null        // Check for disconnected connectors.
                                        && connector.MEPSystem.UniqueId != string.Empty)
                                    {
                                        // The current system is looked up by its element ID
                                        // string, while the target ID from the variant is compared
                                        // in the same form in GetMepSystem.
                                        GetMepSystem(connector.MEPSystem.Id.ToString()).Remove(connectorSet);
                                    }
                                    GetMepSystem(systemId).Add(connectorSet);
                                }
                            });
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Finds the mechanical system by UniqueId. Single throws InvalidOperationException when
        /// there is no match or more than one.
        /// </summary>
        private MechanicalSystem GetSystem(string sysId)
        {
            return new FilteredElementCollector(uiDoc.Document)
                   .WherePasses(new ElementClassFilter(
                                    typeof(MechanicalSystem)))
                   .ToElements().Cast<MechanicalSystem>()
                   .Single(system => system.UniqueId == sysId);
        }

        /// <summary>
        /// Finds an MEP system by its ElementId as a string. Single throws when there is no match
        /// or more than one.
        /// </summary>
        private MEPSystem GetMepSystem(string sysId)
        {
            return new FilteredElementCollector(uiDoc.Document)
                   .WherePasses(new ElementClassFilter(
                                    typeof(MEPSystem)))
                   .ToElements().Cast<MEPSystem>()
                   .Single(system => system.Id.ToString() == sysId);
        }

        /// <summary>
        /// Runs only when ValidateRfaFileName rejects the base name. It then tries base_0001,
        /// base_0002 and so on until a name is free or belongs to a family with a type of this part
        /// class. For example, "ABC" and "ABC_" both first try "ABC_0001". rfaName must not be
        /// empty.
        /// </summary>
        private void RenameRfa()
        {
            if (!ValidateRfaFileName())
            {
                var found = true;
                // ToString("0000") pads the counter to four digits, so 7 becomes "0007". Larger
                // counts simply grow longer.
                var count = 1;
                while (found)
                {
                    // The trailing-underscore rule comes from the base name.
                    if (rfaName.Substring(rfaName.Length - 1) == "_")
                    {
                        newRfaName = string.Format("{0}{1}", rfaName, count.ToString("0000"));
                    }
                    else
                    {
                        newRfaName = string.Format("{0}_{1}", rfaName, count.ToString("0000"));
                    }
                    count++;

                    var foundFamilies = new FilteredElementCollector(uiDoc.Document)
                                 .WherePasses(
                                     new ElementClassFilter(
                                         typeof(Family))).Cast<Family>().Where(family => family.Name.ToLower().Equals(newRfaName.ToLower()));

                    if (foundFamilies != null && foundFamilies.Any())
                    {
                        foreach (Family f in foundFamilies)
                        {
                            foreach (ElementId id in f.GetFamilySymbolIds())
                            {
                                var param = new CElementParameters(uiDoc.Document.GetElement(id));
                                var foundPartClassId = 0;
                                param.tryGetValue(CParamId.EC_UNIV_COMP_TYPE, ref foundPartClassId);
                                // One matching type is enough to reuse this suffixed name.
                                // ValidateRfaFileName, by contrast, requires every type of the
                                // base name to match.
                                if (foundPartClassId == partClassId)
                                {
                                    found = false;
                                }
                            }
                        }         
                    }
                    else
                    {
                        // No family has this name, so it is free and the loop ends.
                        found = false;
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when no family has rfaName, or when every type of such families has this
        /// part class. A type whose class value cannot be read counts as 0.
        /// </summary>
        private bool ValidateRfaFileName()
        {
            var foundFamilies = new FilteredElementCollector(uiDoc.Document)
                                 .WherePasses(
                                     new ElementClassFilter(
                                         typeof(Family))).Cast<Family>().Where(family => family.Name.ToLower().Equals(rfaName.ToLower()));

            if (foundFamilies != null && foundFamilies.Any())
            {
                foreach (Family f in foundFamilies)
                {
                    foreach (ElementId id in f.GetFamilySymbolIds())
                    {
                        var param = new CElementParameters(uiDoc.Document.GetElement(id));
                        var foundPartClassId = 0;
                        param.tryGetValue(CParamId.EC_UNIV_COMP_TYPE, ref foundPartClassId);
                        if (foundPartClassId != partClassId)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the extra device's flow to every HVAC connector that matches the direction and
        /// system type and has a preset flow configuration. It returns false, with the changes
        /// discarded, on any failure.
        /// </summary>
        private bool SetExtraDeviceInstanceFlowAndSystem(FamilyInstance instance,
                                                             FlowDirectionType flowDirectionType,
                                                             DuctSystemType ductSystemType,
                                                             AdditionalVentilationDevice extraDevice)
        {
            using (var transaction = new Transaction(uiDoc.Document, "Set flow"))
            {
                try
                {
                    transaction.Start();

                    // A missing connector manager leaves nothing to set, and the method still
                    // commits and returns true.
                    if (instance.MEPModel.ConnectorManager != null)
                    {
                        foreach (Connector connector in instance.MEPModel.ConnectorManager.Connectors)
                        {
                            if ((connector.Domain == Domain.DomainHvac)
                                && (connector.Direction == flowDirectionType)
                                && (connector.DuctSystemType == ductSystemType)
                                && (connector.AssignedDuctFlowConfiguration == DuctFlowConfigurationType.Preset))
                            {
                                var currentThread = Thread.CurrentThread;
                                var savedCulture = currentThread.CurrentCulture;
                                // The thread culture is set to en-US only for the flow assignment
                                // and is restored in the finally block, even when the assignment
                                // throws.
                                currentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                                try
                                {
                                    connector.AssignedFlow = UnitUtils.ConvertToInternalUnits(extraDevice.AirFlow, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND);
                                }
                                catch (InvalidOperationException)
                                {
                                    // Returning inside the using block disposes the transaction
                                    // uncommitted, which discards any flows already set.
                                    return false;
                                }
                                finally
                                {
                                    currentThread.CurrentCulture = savedCulture;
                                }
                            }
                        }
                    }
                    transaction.Commit();
                    return true;
                }
                catch
                {
                    transaction.RollBack();
                    return false;
                }
            }
        }

        private double CalculateFlowFromPowerAndTemperaturesForWaterSystem(double power, double density,
                                                                double temperatureIn, double temperatureOut)
        {
            // The sign of the difference does not matter because of the absolute value below.
            // Supply at 16 and return at 18 gives deltaT = -2, with the same flow as +2.
            var deltaT = temperatureIn - temperatureOut;
            // A fixed specific heat for water, in J/(kg·K). The flow is power / (density * c * deltaT):
            // W, kg/m³ and K give m³/s, as the callers store it. Example: 1000 / (1000 * 4200 * 2) ≈ 0.000119.
            var heatCapacityK = 4200;
            // Equal temperatures make deltaT zero. Double division then gives infinity, or NaN
            // when the power is also zero, and no exception is thrown.
            return Math.Abs(power / (density * heatCapacityK * deltaT));

        }
    }
}
