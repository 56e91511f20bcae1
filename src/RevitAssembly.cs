/*
 * Creates a Revit assembly from the given elements and then sets its type name, each step in its
 * own transaction. Any failure is rolled back and rethrown as a generic exception.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BelviLix.Plugins.Revit
{
    public static class RevitAssembly
    {
        public static void Create(UIDocument revitUiDoc, List<ElementId> elementIds, ElementId namingCategoryId, string name)
        {
            AssemblyInstance assemblyInstance = null;
            using (Transaction t = new Transaction(revitUiDoc.Document))
            {
                try
                {
                    t.Start("Create Revit assembly");
                    assemblyInstance = AssemblyInstance.Create(revitUiDoc.Document, elementIds, namingCategoryId);
                    t.Commit();
                }
                catch (Exception )
                {
                    t.RollBack();
                    // The original exception is not kept, so callers see only this message.
                    throw new Exception("Revit assembly creation failed.");
                }
            }

            if (assemblyInstance is null)
            {
                // Without an instance there is nothing to rename, so the method returns quietly.
                return;
            }

            // The creation is already committed at this point. A failed rename therefore rolls
            // back only the rename and leaves the unnamed assembly in the document.
            using (Transaction t = new Transaction(revitUiDoc.Document))
            {
                try
                {
                    t.Start("Rename Revit assembly");
                    assemblyInstance.AssemblyTypeName = name;
                    t.Commit();
                }
                catch
                {
                    t.RollBack();
                    throw new Exception("Revit assembly rename failed.");
                }
            }
        }
    }
}
