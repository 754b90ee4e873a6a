/*
 * Nesting input bin with an id, width and height, all integers, listed under NestingParts.bins.
 */
using Newtonsoft.Json;

namespace cyrolor.ShopbotCAM.Models
{
    public class NestingBin
    {
        [JsonProperty("id")]
        public int id { get; set; }
        [JsonProperty("width")]
        public int width { get; set; }
        [JsonProperty("height")]
        public int height { get; set; }

        public NestingBin(int _id, int _width, int _height)
        {
            id = _id;
            width = _width;
            height = _height;
        }
    }
}
