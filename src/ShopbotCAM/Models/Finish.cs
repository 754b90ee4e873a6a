/*
 * Holds two finishing flags, burr and sanding, serialized under those keys and carried as Path's
 * finish object.
 */
using Newtonsoft.Json;

namespace cyrolor.ShopbotCAM.Models
{
    public class Finish
    {
        [JsonProperty("burr")]
        public bool burr { get; set; }
        [JsonProperty("sanding")]
        public bool sanding { get; set; }

        public Finish(bool _burr, bool _sanding)
        {
            this.burr= _burr;
            this.sanding = _sanding;
        }
    }
}
