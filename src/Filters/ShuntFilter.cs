/*
 * A selection filter that lets through only family instances whose type carries the part class ID
 * of "hShuntStationType"; references are never allowed.
 */
namespace BelviLix.Plugins.Revit.Filters
{
    using System;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI.Selection;
    using Welvidor.RevitCommonUtils;

    public class ShuntFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (!(elem is FamilyInstance instance))
            {
                return false;
            }

            Int32 partClassId = 0;
            // Read from the type, not the instance, and stays 0 if unreadable.
            new CElementParameters(instance.Symbol).tryGetValue(CCommonParameters.FAMILY_PART_CLASS, ref partClassId);
            return partClassId == QpdUtils.partClassNameToId("hShuntStationType");
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
