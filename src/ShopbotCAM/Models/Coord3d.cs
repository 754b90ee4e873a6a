/*
 * 3D point serialized as x, y and z, built from three doubles or from a Rhino point's Location;
 * PathItem.single_3d holds lists of these.
 */
using Newtonsoft.Json;
using Rhino.Geometry;

namespace cyrolor.ShopbotCAM.Models
{
    public class Coord3d
    {
        [JsonProperty("x")]
        public double x { get; set; }
        [JsonProperty("y")]
        public double y { get; set; }
        [JsonProperty("z")]
        public double z { get; set; }

        public Coord3d(double _x, double _y, double _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public Coord3d(Point pt)
        {
            this.x = pt.Location.X;
            this.y = pt.Location.Y;
            this.z = pt.Location.Z;
        }
    }
}
