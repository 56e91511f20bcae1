using System.Runtime.Serialization;
using System.Windows.Media.Media3D;

namespace BelviLix.Plugins.Models.AHU
{
    [DataContract]
    public class AhuConnection
    {
        public AhuConnection()
        {
        }

        public AhuConnection(string id)
        {
            Id = id;
        }

        public AhuConnection(string id, string systemType, string name, double dim1, double dim2, Point3D posMp, Vector3D dirMp, Vector3D norMp, string connectionType)
            : this(id)
        {
            SystemType = systemType;
            Name = name;
            Dim1 = dim1;
            Dim2 = dim2;
            PosMp = posMp;
            DirMp = dirMp;
            NorMp = norMp;
            ConnectionType = connectionType;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string SystemType { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public double Dim1 { get; set; }

        [DataMember]
        public double Dim2 { get; set; }

        [DataMember]
        public string ConnectionType { get; set; }

        public Point3D PosMp { get; set; }

        public Vector3D DirMp { get; set; }

        public Vector3D NorMp { get; set; }
    }
}
