/*
 * Holds no data and has only an empty constructor.
 */
using Rhino.Geometry;
using cyrolor.ShopbotCAM.Models;

namespace cyrolor.ShopbotCAM.Elements
{
    public class MeshElement
    {
        public MeshElement()
        {
        }
    }
}
