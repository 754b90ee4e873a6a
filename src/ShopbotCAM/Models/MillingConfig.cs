/*
 * Material milling settings held as integers (id, price, XY and Z speeds, rotation speed,
 * v_bit_path_height) and serialized for JSON. Path stores one as its material field, and
 * SheetCollection passes it through unchanged.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography.X509Certificates;

namespace cyrolor.ShopbotCAM.Models
{
    public class MillingConfig : ICloneable
    {
        [JsonProperty("id")]
        public int id { get; set; }
        [JsonProperty("price")]
        public int price { get; set; }
        [JsonProperty("xy_speed")]
        public int xy_speed { get; set; }
        [JsonProperty("z_speed")]
        public int z_speed { get; set; }
        [JsonProperty("rotation_speed")]
        public int rotation_speed { get; set; }
        [JsonProperty("v_bit_path_height")]
        public int v_bit_path_height { get; set; }

        public MillingConfig(int _id, int _price, int _xy_speed, int _z_speed, int _rotation_speed, int _v_bit_path_height)
        {
            id = _id;
            price = _price;
            xy_speed = _xy_speed;
            z_speed = _z_speed;
            rotation_speed = _rotation_speed;
            v_bit_path_height = _v_bit_path_height;
        }

        /// <summary>
        /// Copies every field; all of them are ints, so the copy shares nothing with the source.
        /// </summary>
        public MillingConfig(MillingConfig millingConfig)
        {
            id = millingConfig.id;
            price = millingConfig.price;
            xy_speed = millingConfig.xy_speed;
            z_speed = millingConfig.z_speed;
            rotation_speed = millingConfig.rotation_speed;
            v_bit_path_height = millingConfig.v_bit_path_height;
        }

        /// <summary>
        /// Returns object as ICloneable requires, so callers must cast to MillingConfig; the result
        /// is independent because the copy constructor copies only value fields.
        /// </summary>
        public object Clone()
        {
            return new MillingConfig(this);
        }
    }
}
