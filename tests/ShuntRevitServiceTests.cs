/*
 * Tests ShuntRevitService. It fills a shunt model's primary and secondary circuits from piping
 * systems and picked pipes, writes circuit and valve values onto a placed shunt unit, and replaces
 * one unit with another. Systems creates four piping systems whose ids feed the Shunt model.
 * GetHeatingCoolingSystems turns them into the lists the service reads temperatures from.
 * PlaceShunt builds a family type from a QPD database and places it at a queued point, so the
 * units carry the parameters the program gives them. Replacing needs BelviLixAddOn loaded; the
 * tests that load it unload it in a finally block, so later tests start without it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelviLix.Plugins.Models.Shunt;
using BelviLix.Plugins.Revit.Shunt;
using Welvidor.BelviLix.API.V1;
using Welvidor.RevitCommonUtils;
using Xunit;

namespace BelviLix.Plugins.Revit.Tests
{
    public class ShuntRevitServiceTests
    {
        [Fact]
        public void UpdateShuntDataTakesTemperaturesFromSystemsAndReadsASetSecondaryReturnAsDifference()
        {
            var host = new Host();
            // Primary supply at 70.5, to check that the decimal point survives a culture that
            // writes a decimal comma.
            var ids = Systems(host, 70.5);
            var systems = RevitSystemsService.GetHeatingCoolingSystems(host.Document);
            var service = Service(host);
            // A secondary return of "20" is set as a difference; "0" sets none.
            var withDelta = Shunt("SH-1", "SHUNT-A", ids, "20");
            var withoutDelta = Shunt("SH-1", "SHUNT-A", ids, "0");
            // Saved so the finally can restore the thread's culture even if an update throws.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // The temperatures are invariant text whatever the user's culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // The same list is passed for both system lists the method takes.
                service.UpdateShuntData(ref withDelta, systems, systems);
                service.UpdateShuntData(ref withoutDelta, systems, systems);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // With a difference set, the secondary return is the primary supply minus it: 70.5 -
            // 20 = 50.5; the other three come from the systems' temperatures.
            Assert.Equal(("70.5", "40", "55", "50.5"), (withDelta.PrimCircuit.TempSupply, withDelta.PrimCircuit.TempReturn, withDelta.SecCircuit.TempSupply, withDelta.SecCircuit.TempReturn));
            // With "0", the secondary return comes from the S-R system's 35.
            Assert.Equal(("70.5", "40", "55", "35"), (withoutDelta.PrimCircuit.TempSupply, withoutDelta.PrimCircuit.TempReturn, withoutDelta.SecCircuit.TempSupply, withoutDelta.SecCircuit.TempReturn));
        }

        [Fact]
        public void UpdateShuntDataKeepsTheTemperaturesWhenTheStoredSystemsAreNotInTheLists()
        {
            var host = new Host();
            Systems(host);
            var systems = RevitSystemsService.GetHeatingCoolingSystems(host.Document);
            // None of these ids belongs to a created system, so no temperature can be looked up.
            var shunt = Shunt("SH-1", "SHUNT-A", new List<string> { "12345", "12346", "12347", "12348" }, "35");
            shunt.PrimCircuit.TempSupply = "70";
            shunt.PrimCircuit.TempReturn = "40";
            shunt.SecCircuit.TempSupply = "55";

            Service(host).UpdateShuntData(ref shunt, systems, systems);

            // The preset texts survive, and the secondary return keeps its "35".
            Assert.Equal(("70", "40", "55", "35"), (shunt.PrimCircuit.TempSupply, shunt.PrimCircuit.TempReturn, shunt.SecCircuit.TempSupply, shunt.SecCircuit.TempReturn));
        }

        [Fact]
        public void UpdateShuntPressureReqSubtractsTheRequirementAndClampsAtZero()
        {
            var service = Service(new Host());
            // Runs UpdateShuntPressureReq with the given primary pressure and returns the driving
            // pressure it leaves on the model.
            double Req(double requirement, double? primary)
            {
                var shunt = new Models.Shunt.Shunt { PrimCircuit = new PrimaryCircuit { DrivingPressure_Pa = requirement } };
                service.UpdateShuntPressureReq(ref shunt, primary);
                return shunt.PrimCircuit.DrivingPressure_Pa;
            }

            // 50000 - 12000 = 38000 Pa remain.
            Assert.Equal(38000, Req(12000, 50000));
            // 5000 - 12000 is negative, so the result is clamped to 0.
            Assert.Equal(0, Req(12000, 5000));
            // Passing no primary pressure also gives 0.
            Assert.Equal(0, Req(12000, null));
        }

        [Fact]
        public void ReadPrimaryCircuitDataFromSystemUsesSupplyAndReturnSystemsForTwoIdsAndTheSupplySystemAloneForOne()
        {
            var host = new Host();
            var ids = Systems(host);
            var systems = RevitSystemsService.GetHeatingCoolingSystems(host.Document);
            // A system that is not in the document, with supply 90 and return 60, given only in
            // the first list.
            var district = new BelviLixProjectSystem("900", "District", Welvidor.RevitCommonUtils.MagiDefines.EWA_SystemType.HeatingSupplySystem, "", Utils.PipeSystemType.Heating, 90, 60, 0);
            var service = Service(host);

            // With two ids, the supply and return temperatures come from the two systems: 70 and
            // 40.
            var two = service.ReadPrimaryCircuitDataFromSystem(systems, systems, new List<string> { ids[0], ids[1] });
            // With one id, both temperatures come from that system's own supply and return values,
            // and SystemId2 becomes "0".
            var one = service.ReadPrimaryCircuitDataFromSystem(new List<BelviLixProjectSystem> { district }, systems, new List<string> { "900" });
            // An unknown first id leaves every field null, even though the second id exists.
            var unknown = service.ReadPrimaryCircuitDataFromSystem(systems, systems, new List<string> { "12345", ids[1] });

            Assert.Equal((ids[0], ids[1], "70", "40"), (two.SystemId1, two.SystemId2, two.TempSupply, two.TempReturn));
            Assert.Equal(("900", "0", "90", "60"), (one.SystemId1, one.SystemId2, one.TempSupply, one.TempReturn));
            Assert.Equal((null, null, null, null), (unknown.SystemId1, unknown.SystemId2, unknown.TempSupply, unknown.TempReturn));
        }

        [Fact]
        public void ReadSecCircuitPipeDataGivesThePickedPipesSystemsTemperaturesReturnFlowAndPressureDifferenceAndNullOnCancel()
        {
            var host = new Host();
            var ids = Systems(host);
            // A secondary supply pipe with a pressure drop of 15000 Pa and a flow of 0.5 L/s.
            var supply = Pipe(host, ids[2], 15000, 0.5);
            var answers = host.UIDocument.Selection.Answers;
            answers.Enqueue(new[] { supply.Id });
            // Each pick consumes one answer: first the supply pipe, then the return pipe at 12000
            // Pa and 0.4 L/s.
            answers.Enqueue(new[] { Pipe(host, ids[3], 12000, 0.4).Id });

            var circuit = Service(host).ReadSecCircuitPipeData(null, null);
            // Only one answer is queued for the next call, so its second pick finds none; the test
            // expects that call to return null.
            answers.Enqueue(new[] { supply.Id });

            Assert.Equal((ids[2], ids[3], "55", "35"), (circuit.SystemId1, circuit.SystemId2, circuit.TempSupply, circuit.TempReturn));
            // The flow is the return pipe's 0.4 L/s, not the supply pipe's 0.5.
            Assert.Equal(0.4, circuit.Flow_ls, 6);
            // 15000 - 12000 = 3000 Pa between the picked supply and return pipes.
            Assert.Equal(3000, circuit.PressureDrop_pa, 6);
            Assert.Null(Service(host).ReadSecCircuitPipeData(null, null));
        }

        [Fact]
        public void UpdateShuntUnitWritesCircuitValveAndXmlOnTheNamedUnitAndFailsForAnUnknownHandle()
        {
            var host = new Host();
            // Two units of the same product, so the update must find its target by handle, not by
            // product.
            var other = PlaceShunt(host, "SH-1", "SHUNT-A", new XYZ(0, 0, 0));
            var unit = PlaceShunt(host, "SH-1", "SHUNT-A", new XYZ(10, 0, 0));
            var service = Service(host);
            var updated = Shunt("SH-1", "SHUNT-A", Systems(host), "0");

            // The first argument carries only the target unit's UniqueId as Handle; the written
            // values come from updated.
            Assert.True(service.UpdateShuntUnit(new Models.Shunt.Shunt { Handle = unit.UniqueId }, updated));
            // A handle that no element has makes the update fail.
            Assert.False(service.UpdateShuntUnit(new Models.Shunt.Shunt { Handle = "no such unit" }, updated));

            var values = new CElementParameters(unit);
            // 0.5 L/s is the primary circuit flow.
            Assert.Equal(0.5, Read(values, CSharedParamId.ID_PARAM_HVAC_FLOW_LIQUID, DisplayUnitType.DUT_LITERS_PER_SECOND), 6);
            // 20000 Pa is the primary driving pressure.
            Assert.Equal(20000, Read(values, CSharedParamId.ID_PARAM_HVAC_DRIVING_PRESSURE, DisplayUnitType.DUT_PASCALS), 6);
            // KVS and the two balancing Kv values have no unit, so Read uses the overload without
            // one.
            Assert.Equal(2.5, Read(values, CSharedParamId.ID_PARAM_HVAC_VALVE_KVS, DisplayUnitType.DUT_UNDEFINED), 6);
            Assert.Equal(8000, Read(values, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_VALVE, DisplayUnitType.DUT_PASCALS), 6);
            Assert.Equal(1.6, Read(values, CSharedParamId.ID_PARAM_HVAC_VALVE_KVSMIN, DisplayUnitType.DUT_UNDEFINED), 6);
            Assert.Equal(4.0, Read(values, CSharedParamId.ID_PARAM_HVAC_VALVE_KVSMAX, DisplayUnitType.DUT_UNDEFINED), 6);
            // Kv rule: (0.5 L/s * 3.6 / Kv)^2 bar, in kPa.
            Assert.Equal(126.5625, Read(values, CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMIN, DisplayUnitType.DUT_KILOPASCALS), 6);
            // For Kv 4.0: (0.5 * 3.6 / 4.0)^2 = 0.45^2 = 0.2025 bar = 20.25 kPa; for Kv 1.6 the
            // same rule gives 1.125^2 = 1.265625 bar = 126.5625 kPa.
            Assert.Equal(20.25, Read(values, CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMAX, DisplayUnitType.DUT_KILOPASCALS), 6);
            // The whole updated model is stored on the unit as XML metadata under
            // "ShuntDimensioningXml".
            var stored = (Models.Shunt.Shunt)RevitUtils.GetElementMetaData(unit, "ShuntDimensioningXml").DeserializeObject(typeof(Models.Shunt.Shunt));
            Assert.Equal((0.5, 3, 1.6), (stored.PrimCircuit.Flow_ls, stored.CValve.Type, stored.BValve.KvForMinDp));
            // The other unit reads 0 and has empty metadata, so nothing was written to it.
            Assert.Equal(0, Read(new CElementParameters(other), CSharedParamId.ID_PARAM_HVAC_FLOW_LIQUID, DisplayUnitType.DUT_LITERS_PER_SECOND));
            Assert.Equal(string.Empty, RevitUtils.GetElementMetaData(other, "ShuntDimensioningXml"));
        }

        [Fact]
        public void UpdateShuntUnitForAnOrificeValveWithoutBalancingValveWritesTheControlValveOnly()
        {
            var host = new Host();
            var unit = PlaceShunt(host, "SH-1", "SHUNT-A", XYZ.Zero);
            // Control valve type 0 and no balancing valve at all.
            var updated = new Models.Shunt.Shunt { PrimCircuit = new PrimaryCircuit { Flow_ls = 0.5 }, CValve = new ControlValve { Type = 0, KVS = 2.5, PressureDrop_Pa = 8000 } };

            Assert.True(Service(host).UpdateShuntUnit(new Models.Shunt.Shunt { Handle = unit.UniqueId }, updated));

            var values = new CElementParameters(unit);
            Assert.Equal(2.5, Read(values, CSharedParamId.ID_PARAM_HVAC_VALVE_KVS, DisplayUnitType.DUT_UNDEFINED), 6);
            Assert.Equal(8000, Read(values, CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP_VALVE, DisplayUnitType.DUT_PASCALS), 6);
            double unwritten = -1;
            // The balancing values are absent, not zero: tryGetValue fails for them.
            Assert.False(values.tryGetValue(CSharedParamId.ID_PARAM_HVAC_VALVE_KVSMIN, ref unwritten));
            Assert.False(values.tryGetValue(CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMIN, ref unwritten));
        }

        [Fact]
        public void ReplaceShuntUnitWithTheAddOnPlacesTheNewUnitWhereTheOldWasAndJoinsItToTheFourSystems()
        {
            var host = new Host();
            var ids = Systems(host);
            var old = PlaceShunt(host, "SH-1", "SHUNT-A", new XYZ(10, 5, 0));
            // Turns the old unit a quarter turn about a vertical line through its point, so the
            // new unit has to copy the orientation.
            host.Change(() =>
            {
                ElementTransformUtils.RotateElement(host.Document, old.Id, Line.CreateUnbound(((LocationPoint)old.Location).Point, XYZ.BasisZ), Math.PI / 2);
                return 0;
            });
            var updated = Shunt("SH-2", "SHUNT-B", ids, "0");
            // ReplaceShuntUnit needs the add-on loaded; the finally unloads it even if the
            // assertion throws.
            BelviLixAddOn.Load(host.UIApplication);
            try
            {
                Assert.True(Service(host).ReplaceShuntUnit(new Models.Shunt.Shunt { Handle = old.UniqueId }, updated));
            }
            finally
            {
                BelviLixAddOn.Unload();
            }

            // The old unit is deleted.
            Assert.Null(host.Document.GetElement(old.UniqueId));
            var unit = Assert.Single(host.All<FamilyInstance>());
            Assert.Equal("SHUNT-B", unit.Symbol.Name);
            Assert.True(((LocationPoint)unit.Location).Point.IsAlmostEqualTo(new XYZ(10, 5, 0)));
            // The new unit takes the rotated old unit's hand and facing directions.
            Assert.True(unit.HandOrientation.IsAlmostEqualTo(XYZ.BasisY));
            Assert.True(unit.FacingOrientation.IsAlmostEqualTo(new XYZ(-1, 0, 0)));
            Assert.Equal(host.Level.Id, unit.LevelId);
            // Connectors sorted by id line up with the four system ids in the order Systems
            // returns them.
            var joined = unit.MEPModel.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Id).Select(c => c.MEPSystem?.Id.ToString());
            Assert.Equal(ids, joined);
            int valveType = -1;
            new CElementParameters(unit.Symbol).tryGetValue(CSharedParamId.ID_PARAM_HVAC_VALVE_TYPE, ref valveType);
            Assert.Equal(0, valveType);
            Assert.Equal(126.5625, Read(new CElementParameters(unit), CSharedParamId.ID_PARAM_HVAC_DP_BAL_VALVE_KVSMIN, DisplayUnitType.DUT_KILOPASCALS), 6);
            // The QPD file used for the replacement is gone afterwards.
            Assert.False(File.Exists(updated.QpdFileName));
        }

        [Fact]
        public void ReplaceShuntUnitWithASingleSystemPerCircuitJoinsTheUnitToTheSupplySystems()
        {
            var host = new Host();
            var ids = Systems(host);
            var old = PlaceShunt(host, "SH-1", "SHUNT-A", new XYZ(10, 5, 0));
            var updated = Shunt("SH-2", "SHUNT-B", ids, "0");
            // "0" and null both mean a circuit has no second system.
            updated.PrimCircuit.SystemId2 = "0";
            updated.SecCircuit.SystemId2 = null;
            BelviLixAddOn.Load(host.UIApplication);
            try
            {
                Assert.True(Service(host).ReplaceShuntUnit(new Models.Shunt.Shunt { Handle = old.UniqueId }, updated));
            }
            finally
            {
                BelviLixAddOn.Unload();
            }

            var unit = Assert.Single(host.All<FamilyInstance>());
            Assert.Equal("SHUNT-B", unit.Symbol.Name);
            var joined = unit.MEPModel.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Id).Select(c => c.MEPSystem?.Id.ToString());
            // Only the supply connectors are joined; the return connectors stay without a system.
            Assert.Equal(new[] { ids[0], null, ids[2], null }, joined);
        }

        [Fact]
        public void ReplaceShuntUnitWithoutTheAddOnReturnsFalseKeepsTheOriginalAndPlacesNothing()
        {
            var host = new Host();
            var ids = Systems(host);
            var old = PlaceShunt(host, "SH-1", "SHUNT-A", new XYZ(10, 5, 0));
            var updated = Shunt("SH-2", "SHUNT-B", ids, "0");
            // The add-on is unloaded, so the replacement runs without it.
            BelviLixAddOn.Unload();

            Assert.False(Service(host).ReplaceShuntUnit(new Models.Shunt.Shunt { Handle = old.UniqueId }, updated));

            Assert.NotNull(host.Document.GetElement(old.UniqueId));
            Assert.DoesNotContain(host.All<FamilyInstance>(), i => i.Symbol.Name == "SHUNT-B");
            Assert.DoesNotContain(host.All<Family>(), f => f.Name == "SH-2");
            // The failed replacement leaves no QPD file behind.
            Assert.False(File.Exists(updated.QpdFileName));
        }

        private static ShuntRevitService Service(Host host)
        {
            // A new service on each call, initialized with the host's application and document
            // before use.
            var service = new ShuntRevitService(new UIControlledApplication());
            service.Initialize(host.Application, host.UIDocument);
            return service;
        }

        // Primary supply/return and secondary supply/return piping systems; their ids in that order.
        private static List<string> Systems(Host host, double primarySupply = 70)
        {
            // The order matters: tests index the ids as primary supply, primary return, secondary
            // supply, secondary return.
            return new[]
            {
                host.PipingSystem(MEPSystemClassification.SupplyHydronic, "P-S", primarySupply),
                host.PipingSystem(MEPSystemClassification.ReturnHydronic, "P-R", 40),
                host.PipingSystem(MEPSystemClassification.SupplyHydronic, "S-S", 55),
                host.PipingSystem(MEPSystemClassification.ReturnHydronic, "S-R", 35),
            }.Select(s => s.Id.ToString()).ToList();
        }

        private static Models.Shunt.Shunt Shunt(string productId, string productCode, List<string> ids, string secondaryReturn)
        {
            // The values the tests read back come from here: flow 0.5 L/s, driving pressure 20000
            // Pa, control valve type 3 with KVS 2.5 and 8000 Pa, balancing Kv 1.6 and 4.0.
            return new Models.Shunt.Shunt
            {
                ProductID = productId,
                ProductCode = productCode,
                SizingMode = 1,
                PrimCircuit = new PrimaryCircuit { SystemId1 = ids[0], SystemId2 = ids[1], Flow_ls = 0.5, DrivingPressure_Pa = 20000 },
                SecCircuit = new SecondaryCircuit { SystemId1 = ids[2], SystemId2 = ids[3], TempReturn = secondaryReturn, Flow_ls = 0.4, PressureDrop_pa = 9000 },
                CValve = new ControlValve { Type = 3, KVS = 2.5, PressureDrop_Pa = 8000 },
                BValve = new BalancingValve { KvForMinDp = 1.6, KvForMaxDp = 4.0 },
            };
        }

        // A shunt unit as the program makes one, placed through the host.
        private static FamilyInstance PlaceShunt(Host host, string productId, string productCode, XYZ point)
        {
            // productId becomes the family name and productCode the type name.
            var symbol = host.CreateType("hShuntStationType", productCode, productId);
            host.Place(point);
            // Consumes the point just queued; the new instance is the last one collected.
            host.UIDocument.PromptForFamilyInstancePlacement(symbol);
            return host.All<FamilyInstance>().Last();
        }

        private static Autodesk.Revit.DB.Plumbing.Pipe Pipe(Host host, string systemId, double pressureDrop, double flow) => host.Change(() =>
        {
            // Parses the string id back into an ElementId, so the pipe is created in that piping
            // system.
            var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(host.Document, new ElementId(int.Parse(systemId)), host.Level.Id, XYZ.Zero, new XYZ(10, 0, 0));
            var values = new CElementParameters(pipe);
            values.setValue(CSharedParamId.ID_PARAM_HVAC_PRESSURE_DROP, pressureDrop, DisplayUnitType.DUT_PASCALS);
            values.setValue(BuiltInParameter.HVAC_FLOW_PARAM, flow, DisplayUnitType.DUT_LITERS_PER_SECOND);
            return pipe;
        });

        private static double Read(CElementParameters values, CSharedParamId id, DisplayUnitType unit)
        {
            double value = 0;
            // Values without a unit use the overload that takes none.
            if (unit == DisplayUnitType.DUT_UNDEFINED)
            {
                values.tryGetValue(id, ref value);
            }
            else
            {
                values.tryGetValue(id, ref value, unit);
            }

            // Stays 0 when the parameter cannot be read, which the check on the untouched unit
            // relies on.
            return value;
        }
    }
}
