/*
 * Builds flat lists of BelviLixProjectSystem records from a Revit document, one list for
 * ventilation and one for heating and cooling piping. Ventilation records come from mechanical
 * systems of the supply, return and exhaust duct types, in that order, and are keyed by UniqueId.
 * Piping records are gathered per piping system type. Each takes the type's fluid temperature in
 * Celsius and a density read through the parameter manager, and is keyed by its element id as
 * text.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Welvidor.RevitAPI.Element;
using Welvidor.RevitCommonUtils;

namespace BelviLix.Plugins.Revit
{
    public static class RevitSystemsService
    {
        /// <summary>
        /// Get ventilation duct systems of all types
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static List<BelviLixProjectSystem> GetVentilationSystems(Document document)
        {
            var projectSystems = new List<BelviLixProjectSystem>();

            var supplySystems = ElementIter.MechanicalSystems(document, DuctSystemType.SupplyAir);
            var returnSystems = ElementIter.MechanicalSystems(document, DuctSystemType.ReturnAir);
            var exhaustSystems = ElementIter.MechanicalSystems(document, DuctSystemType.ExhaustAir);

            foreach (MechanicalSystem mechanicalSystem in supplySystems)
            {
                // The flow direction is In for all three duct types, so the only input that varies
                // between the loops is the DuctSystemType passed.
                MagiDefines.EWA_SystemType type = SystemTypeConverter.ConvertDuctSystemTypeToEWASystemType(DuctSystemType.SupplyAir, Autodesk.Revit.DB.FlowDirectionType.In);

                // The fourth argument is always empty for ventilation systems.
                BelviLixProjectSystem system = new BelviLixProjectSystem(mechanicalSystem.UniqueId, mechanicalSystem.Name, type, string.Empty);

                projectSystems.Add(system);
            }
            foreach (MechanicalSystem mechanicalSystem in returnSystems)
            {
                MagiDefines.EWA_SystemType type = SystemTypeConverter.ConvertDuctSystemTypeToEWASystemType(DuctSystemType.ReturnAir, Autodesk.Revit.DB.FlowDirectionType.In);

                BelviLixProjectSystem system = new BelviLixProjectSystem(mechanicalSystem.UniqueId, mechanicalSystem.Name, type, string.Empty);

                projectSystems.Add(system);
            }
            foreach (MechanicalSystem mechanicalSystem in exhaustSystems)
            {
                MagiDefines.EWA_SystemType type = SystemTypeConverter.ConvertDuctSystemTypeToEWASystemType(DuctSystemType.ExhaustAir, Autodesk.Revit.DB.FlowDirectionType.In);

                BelviLixProjectSystem system = new BelviLixProjectSystem(mechanicalSystem.UniqueId, mechanicalSystem.Name, type, string.Empty);

                projectSystems.Add(system);
            }

            return projectSystems;
        }

        /// <summary>
        /// Get heating/cooling piping systems of heizung and cooling types
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static List<BelviLixProjectSystem> GetHeatingCoolingSystems(Document document)
        {
            var projectSystems = new List<BelviLixProjectSystem>();

            // Heating systems are taken from types classified SupplyHydronic, and cooling systems
            // from types classified ReturnHydronic.
            var heatingSystemsType = ElementIter.PipingSystemTypes(document, MEPSystemClassification.SupplyHydronic);
            var coolingSystemType = ElementIter.PipingSystemTypes(document, MEPSystemClassification.ReturnHydronic);

            // One manager is created per call and shared by both loops for reading the density
            // parameter.
            var parameterManager = new CParameterManager(document);

            foreach (PipingSystemType pipingSystemType in heatingSystemsType)
            {
                // FluidTemperature is stored in Revit's internal temperature unit, which is
                // kelvin, so 333.15 becomes 60 °C.
                double heatingTemperature = UnitUtils.ConvertFromInternalUnits(pipingSystemType.FluidTemperature, DisplayUnitType.DUT_CELSIUS);
                // The parameter value is converted from internal units to kilograms per cubic
                // metre before it is stored.
                double fluidDensity = UnitUtils.ConvertFromInternalUnits(parameterManager.parameter(CCommonParameters.PIPE_PARAM__PNEUMATICS, pipingSystemType).asDouble(), DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER);
                // Temperature and density are read once per system type and shared by every
                // piping system of that type.
                var systems = ElementIter.PipingSystems(document, pipingSystemType.Id);
                foreach (PipingSystem pipingSystem in systems)
                {
                    // The record id here is the ElementId as text, not the UniqueId used for
                    // ventilation systems, so ids from the two methods are not comparable.
                    projectSystems.Add(new BelviLixProjectSystem(pipingSystem.Id.ToString(), pipingSystem.Name, MagiDefines.EWA_SystemType.HeatingSupplySystem, string.Empty, Utils.PipeSystemType.Heating, heatingTemperature, 0, fluidDensity));
                }
            }

            foreach (PipingSystemType pipingSystemType in coolingSystemType)
            {
                double coolingTemperature = UnitUtils.ConvertFromInternalUnits(pipingSystemType.FluidTemperature, DisplayUnitType.DUT_CELSIUS);
                double fluidDensity = UnitUtils.ConvertFromInternalUnits(parameterManager.parameter(CCommonParameters.PIPE_PARAM__PNEUMATICS, pipingSystemType).asDouble(), DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER);
                var systems = ElementIter.PipingSystems(document, pipingSystemType.Id);
                foreach (PipingSystem pipingSystem in systems)
                {
                    // This builds the same record shape as the heating loop; only the EWA type and
                    // the temperature variable differ.
                    projectSystems.Add(new BelviLixProjectSystem(pipingSystem.Id.ToString(), pipingSystem.Name, MagiDefines.EWA_SystemType.CoolingSupplySystem, string.Empty, Utils.PipeSystemType.Heating, coolingTemperature, 0, fluidDensity));
                }
            }

            return projectSystems;
        }
    }
}
