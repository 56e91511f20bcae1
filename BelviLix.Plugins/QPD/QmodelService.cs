using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Xml.Linq;

namespace BelviLix.Plugins.QPD
{
    public class ConnectionPort
    {
        public int ID { get; set; }

        public Point3D Position { get; set; }

        public Vector3D Direction { get; set; }

        public Vector3D Normal { get; set; }
    }

    /// <summary>
    /// Reads the connection ports from a product's geometry model XML:
    /// &lt;GeometryModel&gt;&lt;Port ID="1" Position="x,y,z" Direction="x,y,z" Normal="x,y,z"/&gt;...&lt;/GeometryModel&gt;
    /// (mm, invariant numbers); a number may instead name a parameter of GeometryModelParams ("name=value;...").
    /// </summary>
    public class QmodelService
    {
        private readonly Stream qmodel;
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public QmodelService(Stream qmodel, string geometryModelParams)
        {
            this.qmodel = qmodel;
            foreach (var pair in (geometryModelParams ?? string.Empty).Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                parameters[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            }
        }

        public List<ConnectionPort> GetConnectionPorts()
        {
            var ports = new List<ConnectionPort>();
            if (qmodel.Length == 0)
            {
                return ports;
            }

            qmodel.Position = 0;
            foreach (var port in XDocument.Load(qmodel).Root.Elements("Port"))
            {
                var position = Read(port, "Position");
                var direction = Read(port, "Direction");
                var normal = Read(port, "Normal");
                ports.Add(new ConnectionPort
                {
                    ID = (int)port.Attribute("ID"),
                    Position = new Point3D(position[0], position[1], position[2]),
                    Direction = new Vector3D(direction[0], direction[1], direction[2]),
                    Normal = new Vector3D(normal[0], normal[1], normal[2])
                });
            }

            return ports;
        }

        private double[] Read(XElement port, string name)
        {
            return ((string)port.Attribute(name)).Split(',').Select(text => Number(text.Trim())).ToArray();
        }

        private double Number(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : double.Parse(parameters[text], NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
