// Stand-in for the Revit API (Autodesk.Revit.DB enums and units): an in-memory host, not the real product.
using System;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_MechanicalEquipment = -2001140,
        OST_Levels = -2000240,
        OST_MEPSpaces = -2003600,
        OST_ConnectorElem = -2007000,
        OST_DuctTerminal = -2008013,
        OST_DuctSystem = -2008015,
        OST_DuctAccessory = -2008016,
        OST_PipingSystem = -2008043,
        OST_PipeCurves = -2008044,
        OST_GenericModel = -2000151,
    }

    public enum BuiltInParameter
    {
        /// <summary>
        /// These members take the values -1, then 0, 1, 2 and upward in declaration order, unlike
        /// Revit, whose built-in parameters carry their own negative identifiers; casting them to
        /// int gives other numbers here.
        /// </summary>
        INVALID = -1, INSTANCE_ELEVATION_PARAM, RBS_DUCT_FLOW_PARAM, RBS_CAL_DUCT_LOSS_METHOD, CONNECTOR_CALCULATED_LOSS_METHOD, RBS_DUCT_LOSS_COEFFICIENT_PARAM,
        RBS_CONDUIT_NOMINAL_DIAMETER_PARAM, HVAC_FLOW_PARAM, RBS_PIPE_FLOW_PARAM, RBS_PIPE_FLUID_DENSITY_PARAM,
    }

    public enum BuiltInParameterGroup { INVALID = -1, PG_SEGMENTS_FITTINGS, PG_DATA }

    public enum ParameterType { Invalid, Text, Number, HVACPressure, HVACAirflow }

    public enum DisplayUnitType
    {
        DUT_UNDEFINED = -2, DUT_MILLIMETERS, DUT_CUBIC_METERS_PER_SECOND, DUT_LITERS_PER_SECOND, DUT_PASCALS, DUT_KILOPASCALS, DUT_WATTS,
        DUT_CELSIUS, DUT_KILOGRAMS_PER_CUBIC_METER,
    }

    public static class UnitUtils
    {
        private const double Foot = 0.3048, CubicFoot = Foot * Foot * Foot;

        // Value in the display unit of one internal unit (temperatures apart).
        private static double Factor(DisplayUnitType unit)
        {
            switch (unit)
            {
                case DisplayUnitType.DUT_MILLIMETERS: return Foot * 1000;
                case DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND: return CubicFoot;
                case DisplayUnitType.DUT_LITERS_PER_SECOND: return CubicFoot * 1000;
                case DisplayUnitType.DUT_PASCALS: return 1 / Foot;
                case DisplayUnitType.DUT_KILOPASCALS: return 1 / Foot / 1000;
                case DisplayUnitType.DUT_WATTS: return Foot * Foot;
                case DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER: return 1 / CubicFoot;
                default: throw new ArgumentException("The unit is not a valid display unit: " + unit);
            }
        }

        public static double ConvertFromInternalUnits(double value, DisplayUnitType unit) =>
            unit == DisplayUnitType.DUT_CELSIUS ? value - 273.15 : value * Factor(unit);

        public static double ConvertToInternalUnits(double value, DisplayUnitType unit) =>
            unit == DisplayUnitType.DUT_CELSIUS ? value + 273.15 : value / Factor(unit);
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}
