/*
 * One part to nest: an id plus its outline as a list of Coord2d, which the constructor stores
 * without copying.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace cyrolor.ShopbotCAM.Models
{
    public class NestingPartItem
    {
        [JsonProperty("id")]
        public int id { get; set; }

        [JsonProperty("points")]
        public List<Coord2d> points { get; set; }

        public NestingPartItem(int _id, List<Coord2d> _points)
        {
            id = _id;
            points = _points;
        }
    }
}
