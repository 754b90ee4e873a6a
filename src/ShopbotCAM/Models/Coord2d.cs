/*
 * Mutable 2D point serialized as x and y. It is built from two doubles or from a Rhino point, and
 * its add and subtract methods shift its own values in place.
 */
using Newtonsoft.Json;
using Rhino.Display;
using Rhino.Geometry;

namespace cyrolor.ShopbotCAM.Models
{
    public class Coord2d
    {
        [JsonProperty("x")]
        public double x { get; set; }
        [JsonProperty("y")]
        public double y { get; set; }

        /// <summary>
        /// [JsonConstructor] tells Json.NET to use this constructor, since the class has two public
        /// constructors and no parameterless one.
        /// </summary>
        [JsonConstructor]
        public Coord2d(double _x, double _y)
        {
            this.x = _x;
            this.y = _y;
        }

        /// <summary>
        /// Takes X and Y from the point's Location and drops Z.
        /// </summary>
        public Coord2d(Point pt)
        {
            this.x = pt.Location.X;
            this.y = pt.Location.Y;
        }

        /// <summary>
        /// Sub and Add change this instance instead of returning a new one, so any list holding it
        /// sees the shift; for example, (5,3) after Sub(2,1) becomes (3,1).
        /// </summary>
        public void Sub(double _x, double _y)
        {
            this.x -= _x;
            this.y -= _y;
        }

        public void Sub(Coord2d coord)
        {
            this.x -= coord.x;
            this.y -= coord.y;
        }

        public void Add(double _x, double _y)
        {
            this.x += _x;
            this.y += _y;
        }

        public void Add(Coord2d coord)
        {
            this.x += coord.x;
            this.y += coord.y;
        }
    }
}
