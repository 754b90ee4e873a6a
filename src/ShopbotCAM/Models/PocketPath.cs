/*
 * One pocket to mill: its outer boundary, its inner boundaries and a deepness value; the
 * constructor stores the given lists without copying them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace cyrolor.ShopbotCAM.Models
{
    public class PocketPath
    {
        [JsonProperty("ex_pocket")]
        public List<Coord2d> ex_pocket { get; set; }
        [JsonProperty("in_pocket")]
        public List<List<Coord2d>> in_pocket { get; set; }
        [JsonProperty("deepness")]
        public double deepness { get; set; }

        public PocketPath(List<Coord2d> ex_pocket, List<List<Coord2d>> in_pocket, double deepness)
        {
            this.ex_pocket = ex_pocket;
            this.in_pocket = in_pocket;
            this.deepness = deepness;
        }
    }
}
