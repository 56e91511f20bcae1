/*
 * Builds a hood family from product data and places one instance of it at a previously captured
 * location and level. AddHoodDevice wraps two steps in one transaction group. CreateFamily
 * serializes a CreateFamily request to XML and has CPluginFamilyCreator build a symbol from it.
 * CreateFamilyInstance then places, rotates and configures an instance of that symbol. The group
 * is assimilated on success and rolled back otherwise. The familySymbol field carries the symbol
 * from the first step to the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
using System.Globalization;
using System.Threading;

namespace BelviLix.Plugins.Revit.Hood
{
    public class HoodToRevit
    {
        private readonly string rfaName;
        private readonly string familyId;
        private readonly float topOffset;
        private readonly double airFlow;
        private readonly int systemId;
        private readonly FlowDirectionType flowDirectionType;
        private readonly DuctSystemType ductSystemType;

        private readonly string partClassName;
        private readonly string qpdFileName;
        private readonly string qmodelParameters;

        private Autodesk.Revit.ApplicationServices.Application revitApp;
        private UIDocument uiDoc;
        private FamilySymbol familySymbol;

        public HoodToRevit(Autodesk.Revit.ApplicationServices.Application revitApp, UIDocument revitUiDoc, string familyId, string qpdClassName, string qpdFileName, string qmodelParameters, float topOffset, double airFlow, int systemId)
        {
            this.revitApp = revitApp;
            uiDoc = revitUiDoc;
            // rfaName starts as the family id and is then stripped of illegal RFA characters.
            // familyId keeps the unmodified value for the request's ProductId.
            rfaName = familyId;
            this.familyId = familyId;
            partClassName = qpdClassName;
            this.qpdFileName = qpdFileName;
            this.qmodelParameters = qmodelParameters;
            this.topOffset = topOffset;
            this.airFlow = airFlow;
            this.systemId = systemId;

            StaticUtils.RemoveIllegalRfaCharacters(ref rfaName);


            // "dExtractType" selects outward flow on return air, and "dSupplyType" selects inward
            // flow on supply air. Any other class name leaves both fields at their enum default
            // values.
            switch (qpdClassName)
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
        }


        /// <summary>
        /// On failure statusMsg holds the exception message and false is returned. elementId stays
        /// null unless the instance was created, and categoryId stays null unless the new element
        /// is a FamilyInstance.
        /// </summary>
        public bool AddHoodDevice(ref string statusMsg, RevitFamilyInstanceLocation location, Level level, out ElementId elementId, out ElementId categoryId)
        {
            bool success = false;
            elementId = null;
            categoryId = null;

            // The group holds the family creation and the instance transaction, so a failure in
            // either rolls back both.
            using (TransactionGroup insertGroup = new TransactionGroup(uiDoc.Document, "Insert " + rfaName))
            {
                insertGroup.Start();
                try
                {
                    // CreateFamily must run first, because it sets the familySymbol that
                    // CreateFamilyInstance places.
                    if (CreateFamily(ref statusMsg))
                    {
                        using (Transaction instanceTransaction = new Transaction(uiDoc.Document, "Create family instance"))
                        {
                            instanceTransaction.Start();
                            success = CreateFamilyInstance(ref statusMsg, location, level, out elementId, out categoryId);
                            // A failed instance creation rolls back the inner transaction and the group.
                            if (!success)
                            {
                                throw new Exception(statusMsg);
                            }

                            instanceTransaction.Commit();
                        }
                    }
                    else
                    {
                        throw new Exception("Family creation failed");
                    }

                    // Assimilate merges the group's transactions into a single undo entry.
                    insertGroup.Assimilate();
                }
                catch (Exception ex)
                {
                    // The status becomes either "Family creation failed" or the message set by
                    // CreateFamilyInstance.
                    statusMsg = ex.Message;
                    insertGroup.RollBack();
                }
            }

            return success;
        }


        /// <summary>
        /// Writes the top offset, in millimetres, as the instance elevation. Failure throws, and
        /// CreateFamilyInstance catches it.
        /// </summary>
        private void SetInstanceParams(Element instance)
        {
            var instanceParams = new CElementParameters(instance);

            if (
                !instanceParams.setValue(BuiltInParameter.INSTANCE_ELEVATION_PARAM, topOffset, DisplayUnitType.DUT_MILLIMETERS)
                )
            {
                throw new Exception();
            }
        }


        /// <summary>
        /// Any exception, including one from the parameter, flow or system steps, is turned into
        /// the status "Family instance creation failed." and a false result.
        /// </summary>
        private bool CreateFamilyInstance(ref string statusMsg, RevitFamilyInstanceLocation location, Level level, out ElementId elementId, out ElementId categoryId)
        {
            bool success = false;
            elementId = null;
            categoryId = null;

            try
            {
                if (familySymbol != null)
                {
                    var creationData = new List<FamilyInstanceCreationData> { new FamilyInstanceCreationData(location.Location, familySymbol, level, StructuralType.NonStructural) };
                    // One creation record is passed, so the first returned id is the new instance.
                    elementId = uiDoc.Document.Create.NewFamilyInstances2(creationData).First();

                    // Regenerates the document so the new instance is up to date before it is
                    // rotated and its connectors are read.
                    uiDoc.Document.Regenerate();

                    // If the element is not a FamilyInstance, it is left unconfigured but still
                    // counts as success.
                    if (uiDoc.Document.GetElement(elementId) is FamilyInstance familyInstance)
                    {
                        // Rotates the instance to match the captured hand orientation and normal.
                        CInstanceCreator.rotateInstance(familyInstance, location.HandOrientation, location.Normal);
                        categoryId = familyInstance.Category.Id;

                        SetInstanceParams(familyInstance);
                        SetInstanceFlowAndSystem(familyInstance, flowDirectionType, ductSystemType);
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

        private void SetInstanceFlowAndSystem(FamilyInstance instance, FlowDirectionType flowDirectionType, DuctSystemType ductSystemType)
        {
            FilteredElementCollector systems = new FilteredElementCollector(uiDoc.Document).OfClass(typeof(MechanicalSystem));
            MechanicalSystem system = null;
            // A systemId of 0 means the instance joins no system. Otherwise Single throws unless
            // exactly one mechanical system has that id, which fails the instance creation.
            if (systemId != 0)
            {
                system = systems.Single(curSystem => curSystem.Id.IntegerValue == systemId) as MechanicalSystem;
            }

            ConnectorSet connectors = new ConnectorSet();

            // Collects the HVAC connectors whose direction and duct system type match those chosen
            // from the class name in the constructor.
            if (instance.MEPModel.ConnectorManager != null)
            {
                foreach (Connector curConn in instance.MEPModel.ConnectorManager.Connectors)
                {
                    if (
                        curConn.Domain == Domain.DomainHvac &&
                        curConn.Direction == flowDirectionType &&
                        curConn.DuctSystemType == ductSystemType
                    )
                    {
                        // Flow is assigned only on connectors with a Preset flow configuration.
                        // Other matching connectors are still added to the system.
                        if (curConn.AssignedDuctFlowConfiguration == DuctFlowConfigurationType.Preset)
                        {
                            Thread currentThread = Thread.CurrentThread;
                            CultureInfo originalCulture = currentThread.CurrentCulture;
                            // The culture is switched to en-US for the assignment and restored in
                            // the finally block, even when the assignment throws.
                            currentThread.CurrentCulture = new CultureInfo("en-US");
                            try
                            {
                                // airFlow is in litres per second and is converted to Revit's
                                // internal cubic feet per second. For example, 100 L/s becomes
                                // about 3.53.
                                curConn.AssignedFlow = UnitUtils.ConvertToInternalUnits(airFlow, DisplayUnitType.DUT_LITERS_PER_SECOND);
                            }
                            catch (InvalidOperationException)
                            {
                                // A refused flow fails the instance creation, which is then
                                // rolled back.
                                throw;
                            }
                            finally
                            {
                                currentThread.CurrentCulture = originalCulture;
                            }
                        }
                        connectors.Insert(curConn);
                    }
                }

                // Connectors are added to the system only when a system id was given and found.
                if (system != null)
                {
                    system.Add(connectors);
                }
            }
        }
        /// <summary>
        /// Returns true only when the creator returned a symbol. The template folder and the
        /// "Magiqpd.ddq" file are both resolved beside the executing assembly.
        /// </summary>
        private bool CreateFamily(ref string statusMsg)
        {
            bool isSymbol = false;
            string assemblyDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string templatesDir = assemblyDir + "\\FamilyTemplates";
            string ddqFile = assemblyDir + "\\Magiqpd.ddq";

            var createFamily = new CreateFamily.CreateFamily
            {
                QpdClass = new QpdClass
                {
                    Name = this.partClassName,
                },
                DdqFile = new DdqFile
                {
                    FileName = ddqFile,
                },
                QpdFile = new QpdFile
                {
                    FileName = this.qpdFileName,
                },
                ProductId = this.familyId,
                TemplateFolder = templatesDir,
                QmodelParams = this.qmodelParameters,
                RfaName = this.rfaName,
            };
            // Serializes the request to an XML string, which the family creator reads from a
            // memory stream.
            var createFamilyXml = XmlSerializeUtils.SerializeObject(createFamily);
            // UTF-8, the XML default, keeps non-ASCII characters in paths and parameters.
            MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(createFamilyXml));

            var creator = new CPluginFamilyCreator(this.revitApp, uiDoc.Document, ms);
            // The symbol is stored for CreateFamilyInstance. A null result makes AddHoodDevice
            // throw "Family creation failed".
            familySymbol = creator.CreateFamily();
            if (familySymbol != null)
            {
                isSymbol = true;
            }
            
            return isSymbol;
        }
    }
}
