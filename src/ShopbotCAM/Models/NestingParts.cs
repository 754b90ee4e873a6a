/*
 * Bundles the nesting bins, parts and config into one JSON object with the keys bins, parts and
 * config.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace cyrolor.ShopbotCAM.Models
{
    public class NestingParts : ICloneable
    {
        [JsonProperty("bins")]
        public List<NestingBin> bins { get; set; }

        [JsonProperty("parts")]
        public List<NestingPartItem> parts { get; set; }

        [JsonProperty("config")]
        public NestingConfig nestingConfig { get; set; }

        public NestingParts(List<NestingBin> _bins, List<NestingPartItem> _parts, NestingConfig _nestingConfig)
        {
            nestingConfig = _nestingConfig;
            bins = _bins;
            parts = _parts;
        }

        /// <summary>
        /// Copies references only, so a clone shares its lists and config with the source; a part
        /// added to either list shows in both.
        /// </summary>
        public NestingParts(NestingParts nesting)
        {
            nestingConfig = nesting.nestingConfig;
            parts = nesting.parts;
            bins = nesting.bins;
        }
        public object Clone()
        {
            return new NestingParts(this);
        }
    }
}
