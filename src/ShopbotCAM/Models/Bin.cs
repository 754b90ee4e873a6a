/*
 * Holds one bin's integer width, depth and price for JSON output; Path carries a list of these as
 * its bins array.
 */
using Newtonsoft.Json;

namespace cyrolor.ShopbotCAM.Models
{
    public class Bin
    {
        [JsonProperty("width")]
        public int width { get; set; }
        [JsonProperty("depth")]
        public int depth { get; set; }
        [JsonProperty("price")]
        public int price { get; set; }

        public Bin(int _width, int _depth, int _price)
        {
            this.width = _width;
            this.depth = _depth;
            this.price = _price;
        }   
    }
}
