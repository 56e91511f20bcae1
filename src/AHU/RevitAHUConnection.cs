/*
 * Serializable AHU connection that adds a handle string and a position, direction and normal frame
 * to the base connection. Every constructor and the pre-deserialization hook reset these to fixed
 * defaults.
 */
using System;

namespace BelviLix.Plugins.Revit.AHU
{
    using System;
    using System.Runtime.Serialization;
    using System.Windows.Media.Media3D;
    using BelviLix.Plugins.Models.AHU;

    [DataContract]
    public class RevitAhuConnection : AhuConnection
    {    
        public RevitAhuConnection()
        {
            this.InitializeProperties();
        }

        public RevitAhuConnection(
            string id)
            : base(id)
        {
            this.InitializeProperties();
        }

        public RevitAhuConnection(
            string id, 
            string systemType,
            double dim1,
            double dim2,
            Point3D posMp, 
            Vector3D dirMp, 
            Vector3D norMp,
            string connectionType)
            : base(id, systemType, string.Empty, dim1, dim2, posMp, dirMp, norMp, connectionType)
        {
            this.InitializeProperties();
        }

        [DataMember]
        public string Handle { get; set; }

        public Point3D Position { get; set; }
        public Vector3D Direction { get; set; }
        public Vector3D Normal { get; set; }

        /// <summary>
        /// DataContract deserialization does not run constructors, so this hook sets the defaults.
        /// Position, Direction and Normal have no DataMember attribute, so after deserializing they
        /// always hold these defaults.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingMethod(StreamingContext context)
        {
            this.InitializeProperties();
        }

        /// <summary>
        /// Defaults are an empty handle, the origin, a direction along +X and a normal along +Z.
        /// </summary>
        private void InitializeProperties()
        {
            this.Handle = String.Empty;
            this.Position = new Point3D(0, 0, 0);
            this.Direction = new Vector3D(1, 0, 0);
            this.Normal = new Vector3D(0, 0, 1);
        }
    }
}
