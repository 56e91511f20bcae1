/*
 * Converts between Revit geometry and spaces and the plugin's Point3D, Vector3D and Space models,
 * changing lengths between Revit's internal feet and millimeters. Most conversions catch any
 * exception and return a default value instead. A failure therefore yields a zero point, an empty
 * Space or null rather than throwing.
 */
namespace BelviLix.Plugins.Revit
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.UI;
    using BelviLix.Plugins.Models.Spaces;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media.Media3D;
    using Space = BelviLix.Plugins.Models.Spaces.Space;

    /// <summary>
    /// Revit space extensions
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Revit XYZ point to plugin Point3D
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Point3D ToPoint3D(this XYZ point)
        {
            try
            {
                return new Point3D
                {
                    X = point.X,
                    Y = point.Y,
                    Z = point.Z,
                };
            }
            catch
            {
                // This is reached when, for example, point is null, and the caller then gets the
                // origin. That result cannot be told apart from a real point at 0,0,0.
                return new Point3D();
            }
        }

        /// <summary>
        /// Plugin Point3D to Revit XYZ point
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static XYZ ToXYZ(this Point3D point)
        {
            try
            {
                return new XYZ(point.X, point.Y, point.Z);
            }
            catch
            {
                return new XYZ();
            }
        }

        /// <summary>
        /// Plugin Vector3D to Revit XYZ point
        /// </summary>
        /// <param name="vector"></param>
        /// <returns></returns>
        public static XYZ ToXYZ(this Vector3D vector)
        {
            try
            {
                return new XYZ(vector.X, vector.Y, vector.Z);
            }
            catch
            {
                return new XYZ();
            }
        }

        /// <summary>
        /// Revit space to plugin space
        /// </summary>
        /// <param name="mechanicalSpace"></param>
        /// <returns></returns>
        public static Space ToPluginSpace(this Autodesk.Revit.DB.Mechanical.Space mechanicalSpace)
        {
            try
            {
                Space space = new Space();
                space.Id = mechanicalSpace.UniqueId;
                space.Name = mechanicalSpace.Name;
                // The airflows and loads are copied as Revit returns them, without the unit
                // conversion applied to the height and the boundary points.
                space.SupplyAirFlow = mechanicalSpace.DesignSupplyAirflow;
                space.ExtractAirflow = mechanicalSpace.DesignExhaustAirflow;
                space.CoolingDemand = mechanicalSpace.DesignCoolingLoad;
                space.HeatingDemand = mechanicalSpace.DesignHeatingLoad;

                // Revit's internal length unit is feet, so an unbounded height of 10 ft becomes
                // 3048 mm.
                space.Height = UnitUtils.ConvertFromInternalUnits(mechanicalSpace.UnboundedHeight, DisplayUnitType.DUT_MILLIMETERS);
                space.Curves = new List<SpaceCurve>();
                space.Level = mechanicalSpace.Level;
                SpatialElementBoundaryOptions sebo = new SpatialElementBoundaryOptions();
                // Every boundary loop is flattened into the one Curves list, so the loops lose
                // their grouping.
                foreach (IList<BoundarySegment> boundaries in mechanicalSpace.GetBoundarySegments(sebo))
                {
                    foreach (BoundarySegment boundary in boundaries)
                    {
                        Curve curve = boundary.GetCurve();

                        // Only the two end points are kept and each segment is tagged Line, so a
                        // curved segment is stored as its chord.
                        XYZ startPoint = ConvertFeetToMillimeters(curve.GetEndPoint(0));
                        XYZ endPoint = ConvertFeetToMillimeters(curve.GetEndPoint(1));
                        var spaceCurve = new SpaceCurve();
                        spaceCurve.StartPoint = startPoint.ToPoint3D();
                        spaceCurve.EndPoint = endPoint.ToPoint3D();
                        spaceCurve.Type = "Line";
                        space.Curves.Add(spaceCurve);
                    }
                }

                return space;
            }
            catch
            {
                // A failure partway through discards the partly filled space and returns an empty
                // one.
                return new Space();
            }
        }

        /// <summary>
        /// Plugin space to revit space
        /// </summary>
        /// <param name="pluginSpace"></param>
        /// <param name="uiDocument"></param>
        /// <returns></returns>
        public static Autodesk.Revit.DB.Mechanical.Space ToPluginSpace(this Space pluginSpace, UIDocument uiDocument)
        {
            try
            {
                // Single throws when no spatial element has this UniqueId or when more than one
                // does, and the catch turns that into null. A match that is not a mechanical space
                // fails the as-cast and also ends in null.
                var space = new FilteredElementCollector(uiDocument.Document).OfClass(typeof(SpatialElement)).Single(s => s.UniqueId == pluginSpace.Id) as Autodesk.Revit.DB.Mechanical.Space;
                if (space != null)
                {
                    return space;
                }
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Convert feet to millimeters
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static XYZ ConvertFeetToMillimeters(this XYZ point)
        {
            // For example, XYZ(1, 2, 0) in feet becomes (304.8, 609.6, 0) in millimeters. Unlike
            // the conversions above, this method lets exceptions propagate.
            var x = UnitUtils.ConvertFromInternalUnits(point.X, DisplayUnitType.DUT_MILLIMETERS);
            var y = UnitUtils.ConvertFromInternalUnits(point.Y, DisplayUnitType.DUT_MILLIMETERS);
            var z = UnitUtils.ConvertFromInternalUnits(point.Z, DisplayUnitType.DUT_MILLIMETERS);
            return new XYZ(x, y, z);
        }

        /// <summary>
        /// Convert millimeters to feet
        /// </summary>
        /// <param name="point">Point in millimeters</param>
        /// <returns>Point in feet units</returns>
        public static XYZ ConvertMillimetersToFeet(this XYZ point)
        {
            // This is the inverse of ConvertFeetToMillimeters: 304.8 mm becomes 1 ft, the internal
            // unit that Revit uses for geometry.
            var x = UnitUtils.ConvertToInternalUnits(point.X, DisplayUnitType.DUT_MILLIMETERS);
            var y = UnitUtils.ConvertToInternalUnits(point.Y, DisplayUnitType.DUT_MILLIMETERS);
            var z = UnitUtils.ConvertToInternalUnits(point.Z, DisplayUnitType.DUT_MILLIMETERS);
            return new XYZ(x, y, z);
        }
    }
}
