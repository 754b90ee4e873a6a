/*
 * Screw positions as Coord2d points, with a sheet id that stays -1 until Sheet.AddScrew stamps the
 * owning sheet.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace cyrolor.ShopbotCAM.Models
{
    public class Screw
    {
        [JsonProperty("sheet")]
        public int sheet { get; set; }
        [JsonProperty("position")]
        public List<Coord2d> position { get; set; }

        public Screw(List<Coord2d> _position)
        {
            position = _position;
            sheet = -1;
        }
    }
}
