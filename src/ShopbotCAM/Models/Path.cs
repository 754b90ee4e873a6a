/*
 * Top-level JSON payload holding the path items for each element, screws, bins, material,
 * thickness, finish, two flags and a PluginInfo block. SheetCollection.CreatePath builds it from
 * its sheets, and Clone goes through the copy constructor.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace cyrolor.ShopbotCAM.Models
{
    public class Path : ICloneable
    {
        [JsonProperty("plugin")]
        public PluginInfo plugin { get; set; }
        [JsonProperty("paths")]
        public List<PathItem> paths { get; set; }
        [JsonProperty("screws")]
        public List<Screw> screws { get; set; }
        [JsonProperty("bins")]
        public List<Bin> bins { get; set; }
        [JsonProperty("material")]
        public MillingConfig material { get; set; }
        [JsonProperty("thickness")]
        public double thickness { get; set; }
        [JsonProperty("finish")]
        public Finish finish { get; set; }
        [JsonProperty("nesting")]
        public bool nesting { get; set; }
        [JsonProperty("screw")]
        public bool screw { get; set; }

        /// <summary>
        /// Always creates a fresh PluginInfo, so the plugin block is filled even though callers
        /// never pass one.
        /// </summary>
        public Path(List<PathItem> _paths, List<Bin> _bins, MillingConfig _material, double _thickness, List<Screw> _screws, Finish _finish, bool _nesting, bool _screw)
        {
            paths = _paths;
            bins = _bins;
            material = _material;
            thickness = _thickness;
            plugin = new PluginInfo();
            screws = _screws;
            finish = _finish;
            nesting = _nesting;
            screw = _screw;
        }

        /// <summary>
        /// Copies references, so a clone shares its lists, material, finish and plugin objects with
        /// the source; only thickness and the two flags are independent values.
        /// </summary>
        public Path(Path path)
        {
            paths = path.paths;
            bins = path.bins;
            material = path.material;
            thickness = path.thickness;
            plugin = path.plugin;
            screws = path.screws;
            finish = path.finish;
            nesting = path.nesting;
            screw = path.screw;
        }

        public object Clone()
        {
            return new Path(this);
        }
    }

    /// <summary>
    /// Carries fixed version and platform strings; with no JsonProperty attributes, they serialize
    /// under their property names, version and platform.
    /// </summary>
    public class PluginInfo
    {
        public PluginInfo()
        {
            version = "3.4.2";
            platform = "Rhinoceros";
        }

        public string version { get; set; }
        public string platform { get; set; }
    }
}
