/*
 * Links shunt unit models to a Revit document. It reads shunt data back from placed family
 * instances and from pipes the user picks, and it writes new or changed units into the model.
 * Insertion runs through AddShuntToBelviLixProject, which builds a temporary QPD database for the
 * shunt. CFamilyCreator then builds a family from that database's stream, instances are placed,
 * and type, instance, XML and piping-system data are written onto them before the database is
 * deleted. The fields transaction, familySymbol and newRfaName carry state from ProductToBelviLix
 * into CreateFamily, so those steps must run in that order within one call. Initialize must supply
 * the application and UI document before any member that uses revitDoc or RevitApp.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BelviLix.Plugins.McRevClient;
using BelviLix.Plugins.Models.Shunt;
using BelviLix.Plugins.QPD;
using BelviLix.Plugins.Revit.Filters;
using BelviLix.Plugins.Revit.Selections;
using BelviLix.Plugins.Revit.Utils;
using BelviLix.Plugins.UI.ProgressBar;
using Welvidor.RevitAPI.ExtStorage;
using Welvidor.RevitCommonUtils;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Document = Autodesk.Revit.DB.Document;
using Application = Autodesk.Revit.ApplicationServices.Application;
using PipeSystemType = Autodesk.Revit.DB.Plumbing.PipeSystemType;
using System.Windows;

namespace BelviLix.Plugins.Revit.Shunt
{
    public partial class ShuntRevitService : ShuntService
    {
        /// <summary>
        /// Key under which GetXmlData reads the serialized shunt model from an element's
        /// ElementSettings storage.
        /// </summary>
        private const string ShuntDimensioningXml = "ShuntDimensioningXml";

        /// <summary>
        /// Generated once when the type is initialized, so every instance of this service in the
        /// process hands the same id to McRevApiClient, and each process start makes a new one.
        /// </summary>
        private static readonly string BelviLixRevitApiClientId = Guid.NewGuid().ToString();

        /// <summary>
        /// UI document set by Initialize; its Document is the target of every transaction,
        /// selection and element lookup here.
        /// </summary>
        private UIDocument revitDoc;

        /// <summary>
        /// Product id of the shunt being inserted, set in ProductToBelviLix just before RenameRfa
        /// derives newRfaName from it.
        /// </summary>
        private string rfaName;

        /// <summary>
        /// Family name returned by RevitUtils.RenameRfa; CreateFamily passes it to CFamilyCreator
        /// as RfaName, so it must be set before CreateFamily runs.
        /// </summary>
        private string newRfaName;

        /// <summary>
        /// Replaced with a new manager by every CreateTempDatabase call; the insertion paths later
        /// use it only to delete the database named by QpdFileName.
        /// </summary>
        private QPDManager qpdManager = new QPDManager();

        /// <summary>
        /// Filled by CFamilyCreator.CreateFamily through a ref argument and then used to place
        /// instances of the new family.
        /// </summary>
        private FamilySymbol familySymbol;

        /// <summary>
        /// Holds the open transaction during family creation, because CreateFamily hands it to
        /// CFamilyCreator and rolls it back on an error result; both ProductToBelviLix overloads
        /// assign it in their using statements.
        /// </summary>
        private Transaction transaction;

        /// <summary>
        /// Numeric id of the part class named hShuntStationType, resolved once in the constructor
        /// and passed to RenameRfa on each insertion.
        /// </summary>
        private uint partClassId;

        /// <summary>
        /// Reads the static ApiAccessGranted flag; insertion throws when it is false, and
        /// InsertShunt uses it to pick the target name in its error message.
        /// </summary>
        public bool BelviLixLoaded => McRevApiClient.ApiAccessGranted;

        protected Application RevitApp { get; set; }

        public ShuntRevitService(UIControlledApplication revitUiApplication)
        {
            // The client is created and initialized against the UI application but not kept in a
            // field; later code reads only its static access flag.
            var magiClient = new McRevApiClient(BelviLixRevitApiClientId);
            magiClient.Initialize(revitUiApplication);
            partClassId = (uint)QpdUtils.partClassNameToId("hShuntStationType");
        }

        /// <summary>
        /// Must run before any other member that reads revitDoc or RevitApp, since the constructor
        /// sets neither.
        /// </summary>
        public void Initialize(Application revitApplication, UIDocument revitUiDocument)
        {
            RevitApp = revitApplication;
            revitDoc = revitUiDocument;
        }

        public override bool InsertShunt(Models.Shunt.Shunt shunt)
        {
            try
            {
                // Null location and level make AddShuntToBelviLixProject use interactive placement
                // through CInstanceCreator instead of a fixed point.
                AddShuntToBelviLixProject(shunt, null, null);
            }
            catch (Exception e)
            {
                // Any failure, including the not-loaded case, is shown to the user and reported as
                // false; the target name reflects whether BelviLix access is granted when the
                // error is handled.
                var insertTarget = BelviLixLoaded ? "BelviLix" : "Revit";
                MessageBox.Show($"Cannot insert shunt unit to {insertTarget} project.{Environment.NewLine}{e.Message}", "Shunt unit insert operation", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        public override bool UpdateShuntUnit(Models.Shunt.Shunt belviLixShunt, Models.Shunt.Shunt updatedShunt)
        {
            try
            {
                // Handle holds the element's UniqueId, set by CreateShunt, and GetElement accepts
                // that string as a key.
                var element = revitDoc.Document.GetElement(belviLixShunt.Handle);
                // Only primary-circuit, valve and XML data are rewritten; secondary-circuit and
                // type parameters keep their values. If any step throws, the transaction is
                // disposed without Commit, which rolls its changes back, and the method returns
                // false with no message.
                using (var transaction = new Transaction(revitDoc.Document, "Update data for shunt instance"))
                {
                    transaction.Start();
                    SetInstancePrimaryCircuitParams(element, updatedShunt);
                    SetInstanceParamsByValveConfig(element, updatedShunt);
                    SetXmlData(element, updatedShunt.SerializeObject());
                    transaction.Commit();
                }

                return true;
            }
            catch (Exception)
            {
                // Nothing to do
            }
            
            return false;
        }

        public override bool ReplaceShuntUnit(Models.Shunt.Shunt belviLixShunt, Models.Shunt.Shunt updatedShunt)
        {
            try
            {
                var originalShuntElement = revitDoc.Document.GetElement(belviLixShunt.Handle);
                var level = revitDoc.Document.GetElement(originalShuntElement.LevelId) as Level;
                // Placement is captured before the delete, because the element is gone afterwards.
                // If the original is not a FamilyInstance, or its level is not a Level, location
                // or level stays null and the replacement is placed interactively. Any failure
                // returns false without a message, unlike InsertShunt.
                RevitFamilyInstanceLocation location = null;
                if (originalShuntElement is FamilyInstance originalShuntFamilyInstance)
                {
                    var locPt = ((LocationPoint)originalShuntFamilyInstance.Location).Point;
                    var facingVectorDir = originalShuntFamilyInstance.FacingOrientation;
                    var handVectorDir = originalShuntFamilyInstance.HandOrientation;
                    location = new RevitFamilyInstanceLocation(locPt, facingVectorDir, handVectorDir);
                }

                // The delete and the insertion share one transaction group, so a failed insertion
                // rolls the delete back too and the original unit stays.
                using (var replaceGroup = new TransactionGroup(revitDoc.Document, "Replace " + updatedShunt.ProductCode))
                {
                    replaceGroup.Start();
                    using (var transaction = new Transaction(revitDoc.Document, "Delete the original shunt instance"))
                    {
                        transaction.Start();
                        RevitUtils.DeleteFamilyInstance(revitDoc, originalShuntElement.Id);
                        transaction.Commit();
                    }

                    // Runs the whole insertion with its own transaction group nested inside
                    // replaceGroup; the captured point and orientations are reused for placement.
                    AddShuntToBelviLixProject(updatedShunt, location, level);
                    replaceGroup.Commit();
                }

                return true;
            }
            catch (Exception)
            {
                // Nothing to do
            }

            return false;
        }

        /// <summary>
        /// Refreshes circuit temperatures from the project systems whose ids the shunt stores. A
        /// circuit whose lookup returns SystemId1 as null keeps its old temperatures.
        /// </summary>
        public override void UpdateShuntData(ref Models.Shunt.Shunt shunt, List<BelviLixProjectSystem> supplySystems, List<BelviLixProjectSystem> returnSystems)
        {
            // A new list with two entries always has Count 2, so the two-id branch of
            // ReadCircuitDataFromSystem is used here whatever the ids hold.
            var primSystemIds = new List<string>() { shunt.PrimCircuit.SystemId1, shunt.PrimCircuit.SystemId2 };
            if (primSystemIds.Count == 2)
            {
                var primCircuit = ReadCircuitDataFromSystem<PrimaryCircuit>(supplySystems, returnSystems, primSystemIds);
                if (primCircuit.SystemId1 != null)
                {
                    shunt.PrimCircuit.TempSupply = primCircuit.TempSupply;
                    shunt.PrimCircuit.TempReturn = primCircuit.TempReturn;
                }
            }

            var secondarySystemIds = new List<string>() { shunt.SecCircuit.SystemId1, shunt.SecCircuit.SystemId2 };
            if (secondarySystemIds.Count == 2)
            {
                var secCircuit = ReadCircuitDataFromSystem<SecondaryCircuit>(supplySystems, returnSystems, secondarySystemIds);
                if (secCircuit.SystemId1 != null)
                {
                    shunt.SecCircuit.TempSupply = secCircuit.TempSupply;
                    // The stored secondary return value is parsed as a temperature difference and
                    // subtracted from the primary supply temperature refreshed just above.
                    // Example: primary supply "70" and stored "20" give "50". A difference within
                    // 0.0001 of zero, or either string failing to parse as an invariant-culture
                    // number, falls back to the return system's temperature.
                    if (double.TryParse(shunt.SecCircuit.TempReturn, NumberStyles.Float, CultureInfo.InvariantCulture, out var deltaT) &&
                        double.TryParse(shunt.PrimCircuit.TempSupply, NumberStyles.Float, CultureInfo.InvariantCulture, out var primSupplyT))
                    {
                        shunt.SecCircuit.TempReturn = (Math.Abs(deltaT) > 0.0001 ? (primSupplyT - deltaT).ToString(CultureInfo.InvariantCulture) : secCircuit.TempReturn)!;
                    }
                    else
                    {
                        shunt.SecCircuit.TempReturn = secCircuit.TempReturn;
                    }
                }
            }
        }

        public override void UpdateShuntPressureReq(ref Models.Shunt.Shunt shunt, double? primaryPressure)
        {
            // The value already stored is subtracted from the available primary pressure, and the
            // remainder is kept, clamped at zero. Example: 30000 with 12000 stored gives 18000,
            // while 10000 gives 0. A null pressure counts as 0, so the result is 0 for any
            // non-negative stored value.
            shunt.PrimCircuit.DrivingPressure_Pa = Math.Max((primaryPressure ?? 0) - shunt.PrimCircuit.DrivingPressure_Pa, 0);
        }

        public override PrimaryCircuit ReadPrimaryCircuitDataFromSystem(List<BelviLixProjectSystem> supplySystems, List<BelviLixProjectSystem> returnSystems, List<string> systemIds)
        {
            return ReadCircuitDataFromSystem<PrimaryCircuit>(supplySystems, returnSystems, systemIds);
        }

        /// <summary>
        /// Asks the user to pick the supply pipe and then the return pipe, and builds a
        /// SecondaryCircuit from their systems, temperatures, flow and pressures. A null pick
        /// returns null at once. A picked element that is not a Pipe is skipped, and that side
        /// keeps its data as constructed.
        /// </summary>
        public override SecondaryCircuit ReadSecCircuitPipeData(List<BelviLixProjectSystem> supplySystems, List<BelviLixProjectSystem> returnSystems)
        {
            var pipes = new List<PipeSelectionData>()
            {
                new ("Select the SUPPLY pipe in the secondary system to be connected to the shunt unit",
                    "Shunt secondary supply pipe selection"),
                new("Select the RETURN pipe in the secondary system to be connected to the shunt unit",
                    "Shunt secondary return pipe selection")
            };

            var circuit = new SecondaryCircuit();

            var selection = new PipeSelection(revitDoc);
            foreach (var pipeSelection in pipes)
            {
                // The pick filter depends on the word SUPPLY in the prompt text, and the same test
                // below chooses the branch, so rewording a prompt changes both the allowed system
                // type and the handling.
                var systemType = pipeSelection.Prompt.Contains("SUPPLY") ? PipeSystemType.SupplyHydronic : PipeSystemType.ReturnHydronic;
                var element = selection.SelectSingle(pipeSelection.Caption, pipeSelection.Prompt, systemType);

                if (element == null)
                {
                    return null;
                }

                var pipe = element as Pipe;
                var parameters = new CElementParameters(pipe);
                double paramValue = 0.0f;

                if (pipe != null)
                {
                    // Pressure is kept on the selection entry so the return pass can compare both
                    // pipes.
                    if (parameters.tryGetValue(CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP, ref paramValue, DisplayUnitType.DUT_PASCALS))
                    {
                        pipeSelection.Pressure = paramValue;
                    }
                    // Only the first End connector joined to a system is used. Its piping system
                    // type's fluid temperature is converted from internal units to Celsius, and
                    // its system id is recorded for the circuit.
                    foreach (Autodesk.Revit.DB.Connector connector in pipe.ConnectorManager.Connectors)
                    {
                        if (connector.ConnectorType == ConnectorType.End && connector.MEPSystem != null)
                        {
                            var pipingSystemType = (PipingSystemType)revitDoc.Document.GetElement(connector.MEPSystem.GetTypeId())!;
                            pipeSelection.Temperature = UnitUtils.ConvertFromInternalUnits(pipingSystemType.FluidTemperature, DisplayUnitType.DUT_CELSIUS);
                            pipeSelection.SystemID = connector.MEPSystem.Id.ToString();

                            break;
                        }
                    }

                    if (pipeSelection.Prompt.Contains("SUPPLY"))
                    {
                        double flowValue = 0f;
                        if (parameters.tryGetValue(BuiltInParameter.HVAC_FLOW_PARAM, ref paramValue, DisplayUnitType.DUT_LITERS_PER_SECOND))
                        {
                            flowValue = paramValue;
                        }

                        // The supply pass only checks balancing with this pipe's own pressure and
                        // flow; flow stays 0 if the parameter cannot be read.
                        CheckSecCircuitBalancing(pipeSelection.Pressure, flowValue);
                    }
                    else
                    {
                        // The return pass comes second, so both entries of pipes are filled by now
                        // and the circuit is assembled from them; the stored flow is the return
                        // pipe's.
                        if (parameters.tryGetValue(BuiltInParameter.HVAC_FLOW_PARAM, ref paramValue, DisplayUnitType.DUT_LITERS_PER_SECOND))
                        {
                            circuit.Flow_ls = paramValue;
                        }

                        circuit.SystemId1 = pipes[0].SystemID;
                        circuit.SystemId2 = pipes[1].SystemID;
                        circuit.TempSupply = pipes[0].Temperature.ToString(CultureInfo.InvariantCulture);
                        circuit.TempReturn = pipes[1].Temperature.ToString(CultureInfo.InvariantCulture);
                        // Example: supply 12000 Pa and return 9500 Pa give 2500 Pa, whichever pipe
                        // holds the larger value.
                        circuit.PressureDrop_pa = Math.Abs(pipes[0].Pressure - pipes[1].Pressure);

                        CheckSecCircuitBalancing(circuit.PressureDrop_pa, circuit.Flow_ls);
                    }
                }
            }

            return circuit;
        }

        /// <summary>
        /// Returns the pressure difference between a picked primary supply pipe and a picked return
        /// pipe. It returns null if a pick is null or a picked pipe has no readable pressure-drop
        /// parameter. A non-Pipe element is skipped, and its Pressure enters the difference as
        /// constructed.
        /// </summary>
        public override double? ReadPrimCircuitPipeData(List<BelviLixProjectSystem> systems)
        {
            const string caption = "Primary circuit pipe selection";
            const MessageBoxButton button = MessageBoxButton.OK;
            const MessageBoxImage icon = MessageBoxImage.Error;
            var pipes = new List<PipeSelectionData>()
            {
                new("Select the outermost part of SUPPLY pipe in the primary circuit"),
                new("Select the outermost part of RETURN pipe in the primary circuit")
            };

            var selection = new PipeSelection(revitDoc);
            foreach (var pipeSelection in pipes)
            {
                var systemType = pipeSelection.Prompt.Contains("SUPPLY") ? PipeSystemType.SupplyHydronic : PipeSystemType.ReturnHydronic;
                Element element = selection.SelectSingle(pipeSelection.Caption, pipeSelection.Prompt, systemType);

                if (element == null)
                {
                    return null;
                }

                var pipe = element as Pipe;
                var parameters = new CElementParameters(pipe);
                double paramValue = 0.0f;

                if (pipe != null)
                {
                    try
                    {
                        // A missing parameter is turned into an exception so that it shares the
                        // catch path and message with any exception thrown by tryGetValue.
                        bool bGotParam = parameters.tryGetValue(CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP, ref paramValue, DisplayUnitType.DUT_PASCALS);
                        if (bGotParam)
                        {
                            pipeSelection.Pressure = paramValue;
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Selected element is not a supply or return pipe\r\nor element has no defined system.", caption, button, icon);
                        return null;
                    }
                }
            }

            return Math.Abs(pipes[0].Pressure - pipes[1].Pressure);
        }

        public override Models.Shunt.Shunt ShuntSelection(string prompt)
        {
            // Lets the user pick one element passing ShuntFilter and rebuilds its Shunt model;
            // returns null when nothing comes back.
            var selection = new DeviceSelection(revitDoc);
            var shunt = selection.SelectDevice(prompt, new ShuntFilter());

            if (shunt != null)
            {
                return CreateShunt(shunt);
            }

            return null;
        }

        public override List<Models.Shunt.Shunt> ShuntSelections(string prompt)
        {
            var selection = new DeviceSelection(revitDoc);
            // A null result passes through as null; otherwise each element is converted by
            // CreateShunt in the order returned.
            var shunts = selection.SelectDevices(prompt, new ShuntFilter());
            if (shunts == null)
            {
                return null;
            }

            return shunts.Select(CreateShunt).ToList();
        }

        /// <summary>
        /// Builds the temporary database, inserts the product, then deletes the database. Placement
        /// at a known point needs both location and level; if either is missing, the other overload
        /// places the product interactively. When ProductToBelviLix fails, it deletes the database
        /// itself, and its exception skips the final delete here.
        /// </summary>
        private void AddShuntToBelviLixProject(Models.Shunt.Shunt shunt, RevitFamilyInstanceLocation location, Level level)
        {
            CreateTempDatabase(ref shunt);
            if (BelviLixLoaded)
            {
                if (location != null && level != null)
                {
                    ProductToBelviLix(shunt, location, level);
                }
                else
                {
                    ProductToBelviLix(shunt);
                }
            }
            else
            {
                // Deleted before throwing, since the final delete below is not reached on this
                // path.
                qpdManager.DeleteDB(shunt.QpdFileName);
                throw new Exception("BelviLix is not loaded. Open BelviLix project and try again.");
            }

            qpdManager.DeleteDB(shunt.QpdFileName);
        }

        /// <summary>
        /// Reads a shared parameter as T. For double, float and decimal, the value is read as a
        /// double, converted to unitType unless that is DUT_UNDEFINED, and rounded when
        /// roundedDecimals is 0 or more (12.3456 with 2 gives 12.35). For int and short, the value
        /// is read as int and converted only when the read succeeds; an int outside short's range
        /// makes Convert.ChangeType throw OverflowException. Any other T comes back as new T().
        /// </summary>
        private static T GetValueFromParam<T>(CElementParameters elemParams, CSharedParamId paramName, DisplayUnitType unitType = DisplayUnitType.DUT_UNDEFINED, int roundedDecimals = -1) where T : new()
        {
            var value = new T();
            var valueType = typeof(T);
            if (valueType == typeof(double) ||
                valueType == typeof(float) ||
                valueType == typeof(decimal))
            {
                var doubleValue = 0.0;
                if (unitType == DisplayUnitType.DUT_UNDEFINED)
                {
                    // The bool from tryGetValue is not checked on this path, so the result is
                    // whatever doubleValue holds after the call, starting from 0.0.
                    elemParams.tryGetValue(paramName, ref doubleValue);
                }
                else
                {
                    elemParams.tryGetValue(paramName, ref doubleValue, unitType);
                }

                if (roundedDecimals >= 0)
                {
                    doubleValue = Math.Round(doubleValue, roundedDecimals);
                }

                value = (T)Convert.ChangeType(doubleValue, typeof(T));
            }
            else if (valueType == typeof(int) ||
                     valueType == typeof(short))
            {
                var intValue = 0;
                if (elemParams.tryGetValue(paramName, ref intValue))
                {
                    value = (T)Convert.ChangeType(intValue, typeof(T));
                }
            }

            return value;
        }

        /// <summary>
        /// Builds the model for a placed shunt element. Stored XML, when present, replaces the
        /// default object entirely. Live values from the element's parameters and connected systems
        /// then overwrite the matching fields.
        /// </summary>
        private Models.Shunt.Shunt CreateShunt(Element shuntFamilyInstance)
        {
            var shunt = new Models.Shunt.Shunt
            {
                PrimCircuit = new PrimaryCircuit(),
                SecCircuit = new SecondaryCircuit(),
                CValve = new ControlValve(),
                BValve = new BalancingValve()
            };

            // GetXmlData shows a message box when nothing is stored, so reading an element with no
            // saved XML interrupts the user before the default model is used.
            string xml = GetXmlData(shuntFamilyInstance);
            if (!string.IsNullOrEmpty(xml))
            {
                shunt = (Models.Shunt.Shunt)xml.DeserializeObject(typeof(Models.Shunt.Shunt));
            }

            // UniqueId becomes the handle that UpdateShuntUnit and ReplaceShuntUnit later pass to
            // GetElement.
            shunt.Handle = shuntFamilyInstance.UniqueId;
            var elemParams = new CElementParameters(shuntFamilyInstance);
            GetSystemIdsForShunt(ref shunt, shuntFamilyInstance);
            shunt.PrimCircuit.Flow_ls = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_FLOW_LIQUID, DisplayUnitType.DUT_LITERS_PER_SECOND);
            shunt.PrimCircuit.DrivingPressure_Pa = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_AVAILABLE_PRESSURE, DisplayUnitType.DUT_PASCALS);
            shunt.SecCircuit.Flow_ls = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_FLOW_SECONDARY, DisplayUnitType.DUT_LITERS_PER_SECOND);
            shunt.SecCircuit.PressureDrop_pa = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_TOTAL, DisplayUnitType.DUT_PASCALS);
            // The liquid max temperature parameter is stored as an invariant-culture string in the
            // secondary return field.
            shunt.SecCircuit.TempReturn = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_LIQUID_MAX_TEMP, DisplayUnitType.DUT_CELSIUS).ToString(CultureInfo.InvariantCulture);

            if (shuntFamilyInstance is FamilyInstance shuntFI)
            {
                // Valve type and position come from the family type, not the instance, which
                // matches SetTypeParams writing them on the symbol.
                var elemParamsForFi = new CElementParameters(shuntFI.Symbol);
                int valveType = GetValueFromParam<int>(elemParamsForFi, CSharedParamId.ID_PARAM_HVAC_VALVE_TYPE);
                // A 0 in the family is read back as 3, and SetTypeParams writes 3 as 0, so a
                // control and balancing valve round-trips through a stored 0.
                shunt.CValve.Type = valveType == 0 ? 3 : valveType;
                shunt.CValve.Position = GetValueFromParam<short>(elemParamsForFi, CSharedParamId.ID_PARAM_HIVE_VALVE_POSITION);
            }

            // Only types 1, 2 and 3 load valve values from instance parameters; any other type
            // keeps what the XML held.
            switch (shunt.CValve.Type)
            {
                case 1: // AdjustableControlValve
                    {
                        GetInstanceParamsForAdjustableControlValveShunt(elemParams, ref shunt);
                        break;
                    }
                case 2: // PressureIndependentControlValve
                    {
                        GetInstanceParamsForPressureIndependentControlValveShunt(elemParams, ref shunt);
                        break;
                    }
                case 3: // ControlAndBalancingValve
                    {
                        GetInstanceParamsForControlAndBalancingValveShunt(elemParams, ref shunt);
                        break;
                    }
            }

            return shunt;
        }

        /// <summary>
        /// With exactly two ids, the first is looked up among supply systems and the second among
        /// return systems, and both must be found. With any other count, only the first id is used:
        /// both temperatures come from that one system and SystemId2 becomes "0". Fields are set
        /// only when T derives from PipeCircuitData and the lookup succeeds; otherwise T is
        /// returned as constructed. An empty id list throws at systemIds[0].
        /// </summary>
        private T ReadCircuitDataFromSystem<T>(List<BelviLixProjectSystem> supplySystems, List<BelviLixProjectSystem> returnSystems, IReadOnlyList<string> systemIds) where T : class, new()
        {
            T circuit = new T();
            CultureInfo culture = CultureInfo.InvariantCulture;

            if (systemIds.Count == 2)
            {
                var supplySystem = supplySystems.Find(system => system.ID == systemIds[0]);
                var returnSystem = returnSystems.Find(system => system.ID == systemIds[1]);

                if (circuit is PipeCircuitData pipeCircuitData && supplySystem != null && returnSystem != null)
                {
                    pipeCircuitData.SystemId1 = supplySystem.ID;
                    pipeCircuitData.SystemId2 = returnSystem.ID;
                    // Temp1 is taken from each system: the supply system's for supply, the return
                    // system's for return.
                    pipeCircuitData.TempSupply = supplySystem.Temp1.ToString(culture);
                    pipeCircuitData.TempReturn = returnSystem.Temp1.ToString(culture);
                }
            }
            else
            {
                var supplySystem = supplySystems.Find(system => system.ID == systemIds[0]);

                if (circuit is PipeCircuitData pipeCircuitData && supplySystem != null)
                {
                    pipeCircuitData.SystemId1 = supplySystem.ID;
                    pipeCircuitData.SystemId2 = "0";
                    pipeCircuitData.TempSupply = supplySystem.Temp1.ToString(culture);
                    pipeCircuitData.TempReturn = supplySystem.Temp2.ToString(culture);
                }
            }

            return circuit;
        }

        /// <summary>
        /// Creates a fresh QPDManager and runs its steps in a fixed order: open a temporary
        /// database for the shunt, write its records, fetch the database stream through the ref
        /// shunt, then close. CreateFamily later passes shunt.QpdMemoryStream to CFamilyCreator, so
        /// this must finish before insertion.
        /// </summary>
        private void CreateTempDatabase(ref Models.Shunt.Shunt shunt)
        {
            qpdManager = new QPDManager();
            qpdManager.OpenTempDb(ref shunt);
            qpdManager.CreateShuntRecords(shunt);
            qpdManager.GetDatabaseStream(ref shunt);
            qpdManager.CloseDB();
        }

        /// <summary>
        /// Inserts with interactive placement. Family creation is committed in its own transaction
        /// before CInstanceCreator places instances, and parameters and systems are written in a
        /// second transaction. Assimilate then merges the group into a single undo step.
        /// </summary>
        private void ProductToBelviLix(Models.Shunt.Shunt product)
        {
            using (var transGroup = new TransactionGroup(revitDoc.Document, "Insert " + product.ProductCode))
            {
                transGroup.Start();
                // The progress form shows a modal dialog on its own thread while family creation
                // blocks this one. The thread is started only after the transaction begins and is
                // ended with Abort once creation returns.
                var thread = new Thread(() => {
                    var progressBar = new PluginProgressBarForm();
                    progressBar.ShowDialog();
                });

                try
                {
                    using (transaction = new Transaction(revitDoc.Document, "Create family symbol"))
                    {
                        transaction.Start();
                        rfaName = product.ProductID;
                        newRfaName = RevitUtils.RenameRfa(revitDoc, rfaName, partClassId);
                        thread.Start();

                        if (CreateFamily(product))
                        {
                            transaction.Commit();
                            thread.Abort();
                            // A null result skips parameter writing, yet the group is still
                            // assimilated, so the created family stays in the document.
                            List<Element> shunts = new CInstanceCreator(RevitApp, revitDoc, familySymbol).placeInstances(true);

                            if (shunts != null)
                            {
                                using (transaction = new Transaction(revitDoc.Document, "Set instance parameters"))
                                {
                                    transaction.Start();
                                    SetParametersForShunts(product, shunts);
                                    SetSystemsForShuntPrimary(product, shunts);
                                    transaction.Commit();
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("Family creation failed.");
                        }
                    }

                    transGroup.Assimilate();
                }
                catch (Exception)
                {
                    // Abort is called only if the progress thread is still running, which covers
                    // failures before or during family creation.
                    if (thread.IsAlive)
                    {
                        thread.Abort();
                    }

                    // Any failure rolls back the whole group, deletes the temporary database and is
                    // rethrown, so callers learn that the insertion failed.
                    transGroup.RollBack();
                    qpdManager.DeleteDB(product.QpdFileName);
                    throw;
                }
            }
        }

        /// <summary>
        /// Places one instance at a known point on the given level, in the same transaction as
        /// family creation. The document is regenerated before the new element is fetched and
        /// rotated to the captured hand orientation and normal. Parameters and systems are set only
        /// if the new element is a FamilyInstance.
        /// </summary>
        private void ProductToBelviLix(Models.Shunt.Shunt product, RevitFamilyInstanceLocation location, Level level)
        {
            using (var transGroup = new TransactionGroup(revitDoc.Document, "Insert " + product.ProductCode))
            {
                transGroup.Start();
                var thread = new Thread(() => {
                    var progressBar = new PluginProgressBarForm();
                    progressBar.ShowDialog();
                });

                try
                {
                    using (transaction = new Transaction(revitDoc.Document, "Create family"))
                    {
                        transaction.Start();
                        rfaName = product.ProductID;
                        newRfaName = RevitUtils.RenameRfa(revitDoc, rfaName, partClassId);
                        thread.Start();

                        if (CreateFamily(product))
                        {
                            thread.Abort();
                            var familyInstanceCreationDatas = new List<FamilyInstanceCreationData>
                            {
                                new FamilyInstanceCreationData(location.Location, familySymbol, level, StructuralType.NonStructural)
                            };

                            // One creation data entry is passed, so First takes the single
                            // returned id.
                            ElementId newShuntId = revitDoc.Document.Create.NewFamilyInstances2(familyInstanceCreationDatas).First();
                            revitDoc.Document.Regenerate();

                            if (revitDoc.Document.GetElement(newShuntId) is FamilyInstance newShunt)
                            {
                                CInstanceCreator.rotateInstance(newShunt, location.HandOrientation, location.Normal);
                                List<Element> newInstances = new List<Element> { newShunt };
                                SetParametersForShunts(product, newInstances);
                                SetSystemsForShuntPrimary(product, newInstances);
                            }

                            transaction.Commit();
                        }
                        else
                        {
                            throw new Exception("Family creation failed.");
                        }
                    }

                    transGroup.Assimilate();
                }
                catch (Exception)
                {
                    if (thread.IsAlive)
                    {
                        thread.Abort();
                    }

                    // Same cleanup as the interactive overload: the whole group, including family
                    // creation, is undone, and the temporary database is removed before
                    // rethrowing.
                    transGroup.RollBack();
                    qpdManager.DeleteDB(product.QpdFileName);
                    throw;
                }
            }
        }

        /// <summary>
        /// Type parameters go only on the first element's symbol, since every instance placed here
        /// comes from the same familySymbol; the list must hold at least one element. Instance
        /// parameters and the product XML, serialized once, are then written on each element.
        /// </summary>
        private void SetParametersForShunts(Models.Shunt.Shunt product, List<Element> elements)
        {
            if (elements[0] is FamilyInstance fi)
            {
                SetTypeParams(fi.Symbol, product);
            }

            elements.ForEach(e => SetInstanceParams(e, product));
            var xmlData = product.SerializeObject();
            elements.ForEach(e => SetXmlData(e, xmlData));
        }

        /// <summary>
        /// Links each placed instance's piping connectors to the project piping systems whose ids
        /// the product stores, for both primary and secondary circuits. Ids are compared as
        /// integers, so a stored id that is not numeric makes Convert.ToInt32 throw.
        /// </summary>
        private void SetSystemsForShuntPrimary(Models.Shunt.Shunt product, List<Element> elements)
        {
            var collector = new FilteredElementCollector(revitDoc.Document).OfClass(typeof(PipingSystem));
            // A stored id that names no piping system, such as the "0" or null of a circuit with
            // a single system, gives null, and that circuit's connectors stay unlinked.
            var primSupplySys = collector.SingleOrDefault(system => system.Id.IntegerValue == 
                Convert.ToInt32(product.PrimCircuit.SystemId1)) as PipingSystem;
            var primReturnSys = collector.SingleOrDefault(system => system.Id.IntegerValue == 
                Convert.ToInt32(product.PrimCircuit.SystemId2)) as PipingSystem;
            var secSupplySys = collector.SingleOrDefault(system => system.Id.IntegerValue == 
                Convert.ToInt32(product.SecCircuit.SystemId1)) as PipingSystem;
            var secReturnSys = collector.SingleOrDefault(system => system.Id.IntegerValue == 
                Convert.ToInt32(product.SecCircuit.SystemId2)) as PipingSystem;

            foreach (var element in elements)
            {
                if (element is FamilyInstance fi)
                {
                    if (fi.MEPModel.ConnectorManager != null)
                    {
                        foreach (Autodesk.Revit.DB.Connector connector in fi.MEPModel.ConnectorManager.Connectors)
                        {
                            // Connectors without ConnectorInfo stay unlinked, as do supply or
                            // return connectors marked neither primary nor secondary.
                            var connInfo = ConnectorInfo.Get(connector);
                            if (connInfo != null)
                            {
                                // Each connector is added through its own single-item set, so a
                                // missing system for one circuit does not stop the others from
                                // being linked.
                                var connectorSet = new ConnectorSet();
                                connectorSet.Insert(connector);
                                switch (connector.PipeSystemType)
                                {
                                    case PipeSystemType.SupplyHydronic:
                                        if (connInfo.isPrimaryCircuit)
                                        {
                                            primSupplySys?.Add(connectorSet);
                                        }
                                        else if (connInfo.isSecondaryCircuit)
                                        {
                                            secSupplySys?.Add(connectorSet);
                                        }

                                        break;
                                    case PipeSystemType.ReturnHydronic:
                                        if (connInfo.isPrimaryCircuit)
                                        {
                                            primReturnSys?.Add(connectorSet);
                                        }
                                        else if (connInfo.isSecondaryCircuit)
                                        {
                                            secReturnSys?.Add(connectorSet);
                                        }

                                        break;
                                    // Connectors of any other pipe system type are skipped.
                                    default:
                                        continue;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Supply connectors set SystemId1 and return connectors set SystemId2. Those not marked
        /// primary go to the secondary circuit. A connector joined to no system leaves its id as
        /// it is.
        /// </summary>
        private void GetSystemIdsForShunt(ref Models.Shunt.Shunt product, Element element)
        {
            // Starts and commits its own transaction, so callers such as CreateShunt must not hold
            // another open transaction on the document.
            using (var transaction = new Transaction(revitDoc.Document, "Get systems"))
            {
                transaction.Start();

                if (element is FamilyInstance fi)
                {
                    if (fi.MEPModel.ConnectorManager != null)
                    {
                        foreach (Autodesk.Revit.DB.Connector connector in fi.MEPModel.ConnectorManager.Connectors)
                        {
                            // Only End, Curve and Physical piping connectors with a system are
                            // read; when several connectors match one slot, the last one read
                            // wins.
                            if (connector.ConnectorType == ConnectorType.End ||
                                connector.ConnectorType == ConnectorType.Curve ||
                                connector.ConnectorType == ConnectorType.Physical)
                            {
                                if (connector.Domain == Domain.DomainPiping && connector.MEPSystem != null)
                                {
                                    var connectorInfo = ConnectorInfo.Get(connector);
                                    if (connectorInfo != null)
                                    {
                                        if (connector.PipeSystemType == PipeSystemType.SupplyHydronic)
                                        {
                                            if (connectorInfo.isPrimaryCircuit)
                                            {
                                                product.PrimCircuit.SystemId1 = connector.MEPSystem.Id.ToString();
                                            }
                                            else
                                            {
                                                product.SecCircuit.SystemId1 = connector.MEPSystem.Id.ToString();
                                            }
                                        }
                                        else if (connector.PipeSystemType == PipeSystemType.ReturnHydronic)
                                        {
                                            if (connectorInfo.isPrimaryCircuit)
                                            {
                                                product.PrimCircuit.SystemId2 = connector.MEPSystem.Id.ToString();
                                            }
                                            else
                                            {
                                                product.SecCircuit.SystemId2 = connector.MEPSystem.Id.ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                transaction.Commit();
            }
        }

        private void SetTypeParams(Element element, Models.Shunt.Shunt shunt)
        {
            // Type 3 is written as 0 in the family type, and CreateShunt reads 0 back as 3;
            // position is written as an int.
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_VALVE_TYPE, shunt.CValve.Type == 3 ? 0 : shunt.CValve.Type);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HIVE_VALVE_POSITION, (int)shunt.CValve.Position);
        }

        private void SetInstanceParams(Element element, Models.Shunt.Shunt shunt)
        {
            // Writes secondary circuit, primary circuit, then valve-specific values;
            // UpdateShuntUnit calls only the last two and leaves the secondary values alone.
            SetInstanceSecondaryCircuitParams(element, shunt);
            SetInstancePrimaryCircuitParams(element, shunt);
            SetInstanceParamsByValveConfig(element, shunt);
        }

        private void SetInstanceSecondaryCircuitParams(Element element, Models.Shunt.Shunt shunt)
        {
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_FLOW_SECONDARY, shunt.SecCircuit.Flow_ls, DisplayUnitType.DUT_LITERS_PER_SECOND);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_TOTAL, shunt.SecCircuit.PressureDrop_pa, DisplayUnitType.DUT_PASCALS);
        }

        private void SetInstancePrimaryCircuitParams(Element element, Models.Shunt.Shunt shunt)
        {
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_FLOW_LIQUID, shunt.PrimCircuit.Flow_ls, DisplayUnitType.DUT_LITERS_PER_SECOND);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_DRIVING_PRESSURE, shunt.PrimCircuit.DrivingPressure_Pa, DisplayUnitType.DUT_PASCALS);
        }

        private void SetInstanceParamsByValveConfig(Element element, Models.Shunt.Shunt shunt)
        {
            // Types 0 and 3 share one writer; any other type value writes no valve parameters.
            switch (shunt.CValve.Type)
            {
                case 1: // AdjustableControlValve
                    {
                        SetInstanceParamsForAdjustableControlValveShunt(element, shunt);
                        break;
                    }
                case 2: // PressureIndependentControlValve
                    {
                        SetInstanceParamsForPressureIndependentControlValveShunt(element, shunt);
                        break;
                    }
                case 0: // ControlValveWithArifice
                case 3: // ControlAndBalancingValve
                    {
                        SetInstanceParamsForControlAndBalancingValveShunt(element, shunt);
                        break;
                    }
            }
        }

        private void SetInstanceParamsForControlAndBalancingValveShunt(Element element, Models.Shunt.Shunt shunt)
        {
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_VALVE_KVS, shunt.CValve.KVS);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_VALVE, shunt.CValve.PressureDrop_Pa, DisplayUnitType.DUT_PASCALS);

            // Balancing-valve values are written only when BValve exists. The min and max pressure
            // drops are computed from the primary circuit flow and stored in kilopascals, while
            // the valve pressure drop above is in pascals.
            if (shunt.BValve != null)
            {
                CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_VALVE_KVSMIN, shunt.BValve.KvForMinDp);
                var minDpBalValve = shunt.BValve.CalcMinPressureDropWithKv(shunt.PrimCircuit.Flow_ls);
                CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMIN, minDpBalValve, DisplayUnitType.DUT_KILOPASCALS);
                CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_VALVE_KVSMAX, shunt.BValve.KvForMaxDp);
                var maxDpBalValve = shunt.BValve.CalcMaxPressureDropWithKv(shunt.PrimCircuit.Flow_ls);
                CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMAX, maxDpBalValve, DisplayUnitType.DUT_KILOPASCALS);
            }
        }

        private void SetInstanceParamsForAdjustableControlValveShunt(Element element, Models.Shunt.Shunt shunt)
        {
            // KV goes into the KVS parameter, which
            // GetInstanceParamsForAdjustableControlValveShunt reads back into KV.
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_VALVE_KVS, shunt.CValve.KV);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_VALVE_KVSMIN, shunt.CValve.KVSMin);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_VALVE_KVSMAX, shunt.CValve.KVSMax);
        }

        private void SetInstanceParamsForPressureIndependentControlValveShunt(Element element, Models.Shunt.Shunt shunt)
        {
            // The valve pressure drop is written as 0. The DPMin and DPMax limits reuse the
            // balancing-valve min and max pressure-drop parameters, here in pascals.
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_VALVE, 0d, DisplayUnitType.DUT_PASCALS);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMIN, shunt.CValve.DPMin_Pa, DisplayUnitType.DUT_PASCALS);
            CElementParameters.setValue(element, CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMAX, shunt.CValve.DPMax_Pa, DisplayUnitType.DUT_PASCALS);
        }

        /// <summary>
        /// Reads back the valve pressure drop and KVS written by
        /// SetInstanceParamsForControlAndBalancingValveShunt; balancing-valve values are not read
        /// from parameters.
        /// </summary>
        private void GetInstanceParamsForControlAndBalancingValveShunt(CElementParameters elemParams, ref Models.Shunt.Shunt shunt)
        {
            shunt.CValve.PressureDrop_Pa = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_VALVE, DisplayUnitType.DUT_PASCALS);
            shunt.CValve.KVS = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_VALVE_KVS);
        }

        private void GetInstanceParamsForAdjustableControlValveShunt(CElementParameters elemParams, ref Models.Shunt.Shunt shunt)
        {
            shunt.CValve.PressureDrop_Pa = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_VALVE, DisplayUnitType.DUT_PASCALS);
            shunt.CValve.KV = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_VALVE_KVS);
        }

        private void GetInstanceParamsForPressureIndependentControlValveShunt(CElementParameters elemParams, ref Models.Shunt.Shunt shunt)
        {
            // Only the valve pressure drop is read back; DPMin and DPMax keep the values the XML
            // held.
            shunt.CValve.PressureDrop_Pa = GetValueFromParam<double>(elemParams, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_VALVE, DisplayUnitType.DUT_PASCALS);
        }

        /// <summary>
        /// Builds the family from the shunt's QPD stream using templates in a FamilyTemplates
        /// folder beside this assembly. It relies on the open transaction field and on newRfaName,
        /// and fills familySymbol through the ref argument. An Error result rolls that transaction
        /// back and returns false, which both callers turn into an exception; any other result
        /// counts as success.
        /// </summary>
        private bool CreateFamily(Models.Shunt.Shunt shunt)
        {
            var result = false;
            var directory = $"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\\FamilyTemplates";
            var builder = new CFamilyCreator(RevitApp, revitDoc.Document, directory);
            // The product id is passed as both ProductID and VariantID, and RfaName takes the name
            // produced by RenameRfa.
            var settings = new CProductDataSettings
            {
                SourceQb = shunt.QpdMemoryStream,
                ProductID = shunt.ProductID,
                VariantID = shunt.ProductID,
                SizingMode = shunt.SizingMode,
                RfaName = newRfaName
            };

            var createResult = builder.CreateFamily(settings, transaction, ref familySymbol);
            if (createResult.result == COperationResult.ResultType.Error)
            {
                transaction.RollBack();
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Reads the serialized shunt model from the element's ElementSettings storage under
        /// ShuntDimensioningXml. A null or empty value shows a plain message box and returns an
        /// empty string, which CreateShunt treats as no stored data.
        /// </summary>
        private string GetXmlData(Element element)
        {
            var extSettings = new ElementSettings(element, CSchemaFactory.GetSchema(CSchemaFactory.SchemaId_ElementSettings));
            var xml = extSettings.GetValue(ShuntDimensioningXml);
            if (string.IsNullOrEmpty(xml))
            {
                MessageBox.Show("Cannot get xml data for shunt");
                return string.Empty;
            }

            return xml;
        }
    }
}
