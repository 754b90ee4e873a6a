/*
 * Settings for a nesting run: integer generations, population, rotation steps and rectpack value,
 * plus a double spacing, serialized for JSON.
 */
using Newtonsoft.Json;

namespace cyrolor.ShopbotCAM.Models
{
    public class NestingConfig
    {
        [JsonProperty("generations")]
        public int generations { get; set; }

        /// <summary>
        /// The JSON keys for this property, rotation_steps and rectpacking are population,
        /// rotationSteps and rectpack, so renaming a property leaves the JSON unchanged, while
        /// editing an attribute changes the key.
        /// </summary>
        [JsonProperty("population")]
        public int populations { get; set; }

        [JsonProperty("rotationSteps")]
        public int rotation_steps { get; set; }

        [JsonProperty("spacing")]
        public double spacing { get; set; }

        [JsonProperty("rectpack")]
        public int rectpacking {  get; set; }

        public NestingConfig(int _generations, int _populations, int _rotation_steps, double _spacing, int _rectpacking)
        {
            generations = _generations;
            populations = _populations;
            rotation_steps = _rotation_steps;
            spacing = _spacing;
            rectpacking = _rectpacking;
        }
    }
}
