/*
 * Collects placement locations for hoods by way of temporary frame instances. It loads the
 * "HoodFrame" family from the FamilyTemplates folder next to the assembly, sizes its first type in
 * millimetres, and places instances through CInstanceCreator. Each instance gets the bottom offset
 * as its elevation. AddFrames then records each instance's point, facing and hand orientation,
 * plus the first frame's level, and deletes the family again. familySymbol is set in AddFrames
 * before CreateFamilyInstances reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Welvidor.RevitAPI.Element;
using Welvidor.RevitCommonUtils;
using BelviLix.Plugins.Revit.CreateFamily;
using Welvidor.BelviLix.API.V1;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;

namespace BelviLix.Plugins.Revit.Hood
{
    public class HoodFrameToRevit
    {
        private readonly string rfaName;
        private readonly string templatesDir;
        
        private readonly double bottomOffset;
        private readonly int width;
        private readonly int depth;
        private readonly int height;

        private readonly Autodesk.Revit.ApplicationServices.Application app;
        private readonly UIDocument uiDoc;
        private FamilySymbol familySymbol;

        public HoodFrameToRevit(Autodesk.Revit.ApplicationServices.Application revitApp, UIDocument revitDoc, double bottomOffset, int width, int depth, int height)
        {
            app = revitApp;
            uiDoc = revitDoc;
            this.bottomOffset = bottomOffset;
            this.width = width;
            this.depth = depth;
            this.height = height;
            rfaName = "HoodFrame";
            // The templates folder sits beside the executing assembly's file.
            templatesDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FamilyTemplates";
            
        }

        /// <summary>
        /// Returns -1 when an exception escapes, 0 when no instances were created (statusMsg says
        /// why), and otherwise the number of placed frames. Locations are appended to the caller's
        /// list, not replacing its contents.
        /// </summary>
        public int AddFrames(ref string statusMsg, ref List<RevitFamilyInstanceLocation> locations, ref Level level)
        {
            int result = -1;
            List<Element> frames;
            Transaction trans = null;

            try
            {
                using (trans = new Transaction(uiDoc.Document, "Create hood frame family"))
                {
                    trans.Start();

                    // A failed load throws inside the transaction. Disposing the uncommitted
                    // transaction rolls it back, and the catch below returns -1.
                    if (uiDoc.Document.LoadFamily(templatesDir + "\\" + rfaName + ".rfa", out var family))
                    {
                        // Takes the family's first symbol and sizes it in the same transaction as
                        // the load, so both commit together.
                        familySymbol = family.Symbols()[0];
                        CElementParameters symbolParams = new CElementParameters(familySymbol);

                        if (
                            !symbolParams.setValue("Width", width, DisplayUnitType.DUT_MILLIMETERS) ||
                            !symbolParams.setValue("Depth", depth, DisplayUnitType.DUT_MILLIMETERS) ||
                            !symbolParams.setValue("Height", height, DisplayUnitType.DUT_MILLIMETERS)
                            )
                        {
                            // Any size parameter that cannot be set aborts the whole load
                            // transaction.
                            throw new Exception();
                        }

                    }
                    else
                    {
                        throw new Exception("Family load failed");
                    }

                    trans.Commit();
                }

                // Runs after the commit, so the symbol already has its width, depth and height.
                frames = CreateFamilyInstances(ref statusMsg);
                if (frames == null)
                {
                    result = 0;
                } else
                {
                    result = frames.Count;
                    if (frames.Count >= 1)
                    {
                        // Only the first frame's level is reported.
                        level = uiDoc.Document.GetElement(frames[0].LevelId) as Level;
                        foreach (var curElement in frames)
                        {
                            if (curElement is FamilyInstance curInstance)
                            {
                                // Each frame's Location is cast to a LocationPoint to read its
                                // insertion point.
                                locations.Add(new RevitFamilyInstanceLocation(((LocationPoint)curInstance.Location).Point, curInstance.FacingOrientation, curInstance.HandOrientation));
                            }
                        }
                    }
                }

                // Deletes the frame family by name. The caller keeps only the recorded locations
                // and level.
                using (trans = new Transaction(uiDoc.Document, "Delete hood frame family"))
                {
                    trans.Start();
                    RevitUtils.DeleteFamilyWithName(uiDoc, rfaName);
                    trans.Commit();
                }
            }
            catch (Exception)
            {
                // Rolls back whichever transaction was last assigned, unless its using block has
                // already disposed (and so rolled back or committed) it.
                if (trans != null && trans.IsValidObject) trans.RollBack();
            }

            return result;
        }

        /// <summary>
        /// Sets every instance's elevation in one transaction. A non-FamilyInstance element, or a
        /// value that cannot be set, throws before Commit, so disposal rolls back all of them.
        /// CreateFamilyInstances then catches the exception.
        /// </summary>
        private void SetInstanceParams(List<Element> instances)
        {
            using (Transaction trans = new Transaction(uiDoc.Document, "Set instance parameters"))
            {
                trans.Start();
                foreach (Element curInstanceAsElement in instances)
                {
                    if (curInstanceAsElement is FamilyInstance curInstance)
                    {
                        CElementParameters instanceParams = new CElementParameters(curInstance);
                        // The bottom offset, in millimetres, becomes the instance elevation.
                        if (!instanceParams.setValue(BuiltInParameter.INSTANCE_ELEVATION_PARAM, this.bottomOffset, DisplayUnitType.DUT_MILLIMETERS))
                        {
                            throw new Exception();
                        }
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Returns null when there is no symbol or when any exception occurs, setting statusMsg
        /// either way. AddFrames then reports 0.
        /// </summary>
        private List<Element> CreateFamilyInstances(ref string statusMsg)
        {
            List<Element> instances = null;
            try
            {
                if (familySymbol != null)
                {
                    instances = new CInstanceCreator(
                        app,
                        uiDoc,
                        familySymbol
                        ).placeInstances();
                    // Elevation is set only when at least one instance was placed.
                    if (instances != null && instances.Count > 0)
                    {
                        SetInstanceParams(instances);
                    }
                }
                else
                {
                    statusMsg = "Family symbol is null.";
                }
            }
            catch (Exception)
            {
                statusMsg = "Family instance creation failed.";
                instances = null;
            }

            return instances;

        }

    }

}
