/*
 * XML-serializable request that describes a family to build: its product class, product id, QPD
 * and DDQ files, template folder, QModel parameters and output RFA name. HoodToRevit fills one,
 * serializes it and passes it to the family creator as a stream.
 */
using System.Xml.Serialization;

namespace BelviLix.Plugins.Revit.CreateFamily
{
    [XmlType("CreateFamily")]
    public class CreateFamily
    {
        [XmlElement("QPDClass")]
        public QpdClass QpdClass { get; set; }

        [XmlElement("ProductID")]
        public string ProductId { get; set; }
        
        [XmlElement("QPD")]
        public QpdFile QpdFile { get; set; }

        [XmlElement("DDQ")]
        public DdqFile DdqFile { get; set; }

        [XmlElement("TemplateFolder")]
        public string TemplateFolder { get; set; }

        [XmlElement("QModelParams")]
        public string QmodelParams { get; set; }

        [XmlElement("RfaName")]
        public string RfaName { get; set; }
    }

    public class QpdClass
    {
        [XmlElement("Name")]
        public string Name { get; set; }
    }


    /// <summary>
    /// QpdFile and DdqFile each wrap a single path, written as a "Filename" child element.
    /// </summary>
    public class QpdFile
    {
        [XmlElement("Filename")]
        public string FileName { get; set; }
    }

    public class DdqFile
    {
        [XmlElement("Filename")]
        public string FileName { get; set; }
    }
}
