/*
 * Pairs an integer id with a data string, serialized as id and data inside PathItem.stl.
 */
using Newtonsoft.Json;

namespace cyrolor.ShopbotCAM.Models
{
    public class STLData
    {
        [JsonProperty("id")]
        public int id {  get; set; }

        [JsonProperty("data")]
        public string data { get; set; }

        public STLData(int _id, string _data)
        {
            id = _id;
            data = _data;
        }
    }
}
