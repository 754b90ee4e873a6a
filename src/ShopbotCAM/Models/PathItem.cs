/*
 * One JSON record per sheet element. It holds a label block (name, label, num, start point, font
 * size and angle), the sheet id, and geometry lists for the outer path, inner paths, pockets,
 * single 2D and 3D paths, and STL data.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace cyrolor.ShopbotCAM.Models
{
    public class PathItem
    {
        [JsonProperty("name")]
        public string name { get; set; }
        [JsonProperty("label")]
        public string label { get; set; }
        [JsonProperty("num")]
        public int num { get; set; }
        [JsonProperty("start_point")]
        public double[] start_point { get; set; }
        [JsonProperty("font_size")]
        public double font_size { get; set; }
        [JsonProperty("font_angle")]
        public double font_angle { get; set; }
        [JsonProperty("sheet")]
        public int sheet { get; set; }
        [JsonProperty("ex_path")]
        public List<Coord2d> ex_path { get; set; }
        [JsonProperty("in_paths")]
        public List<List<Coord2d>> in_paths { get; set; }
        [JsonProperty("pocket")]
        public List<PocketPath> pocket { get; set; }
        /// <summary>
        /// Sheet.ToPathItem fills this with the deepness of each pocket, in the same order as
        /// pocket, so entry i here belongs to pocket[i].
        /// </summary>
        [JsonProperty("po_deepness")]
        public List<double> po_deepness { get; set; }
        [JsonProperty("single_paths")]
        public List<List<Coord2d>> single_paths { get; set; }
        [JsonProperty("single_deepness")]
        public List<double> single_deepness { get; set; }
        [JsonProperty("single_3d")]
        public List<List<Coord3d>> single_3d { get; set; }
        [JsonProperty("stl")]
        public List<STLData> stl { get; set; }

        /// <summary>
        /// Starts every list empty rather than null, so fields the caller never sets still
        /// serialize as empty arrays. Sheet.ToPathItem replaces ex_path, in_paths, pocket,
        /// po_deepness and single_3d, and leaves single_paths, single_deepness and stl empty.
        /// </summary>
        public PathItem(string _name, string _label, int _num, double[] _start_point, double _font_size, double _font_angle, int _sheet)
        {
            name = _name;
            label = _label;
            num = _num;
            start_point = _start_point;
            font_size = _font_size;
            font_angle = _font_angle;
            ex_path = new List<Coord2d>();
            in_paths = new List<List<Coord2d>>();
            pocket = new List<PocketPath>();
            po_deepness = new List<double>();
            single_paths = new List<List<Coord2d>>();
            single_deepness = new List<double>();
            single_3d = new List<List<Coord3d>>();
            stl = new List<STLData>();
            sheet = _sheet;
        }
    }
}
