/*
 * Holds sheets keyed by id, together with the bins, milling config, thickness and finish shared by
 * the whole job. CreatePath walks every sheet, concatenating its path items and screws, and wraps
 * them with the shared settings in a new Path whose nesting and screw flags are both false.
 */
using System.Collections.Generic;
using System.Linq;

namespace cyrolor.ShopbotCAM.Models
{
    public class SheetCollection
    {
        private readonly Dictionary<int, Sheet> sheets;
        public List<Bin> bins { get; private set; }
        public MillingConfig millingConfig { get; private set; }
        public double thickness { get; private set; }
        public Finish finish { get; private set; }

        public SheetCollection(List<Bin> _bin, MillingConfig _millingConfig, double _thickness, Finish _finish)
        {
            this.sheets = new Dictionary<int, Sheet>();
            this.bins = _bin;
            this.millingConfig = _millingConfig;
            this.thickness = _thickness;
            this.finish = _finish;
        }

        /// <summary>
        /// Keeps the first sheet for an id: a later sheet with the same id is rejected with false
        /// and is not stored.
        /// </summary>
        public bool AddSheet(Sheet sheet)
        {
            if (this.sheets.ContainsKey(sheet.id))
            {
                return false;
            }
            this.sheets.Add(sheet.id, sheet);
            return true;
        }

        /// <summary>
        /// Throws KeyNotFoundException when no sheet has this id.
        /// </summary>
        public Sheet GetSheet(int id)
        {
            return this.sheets[id];
        }

        public List<Sheet> GetSheets()
        {
            return this.sheets.Values.ToList();
        }

        public Path CreatePath()
        {
            var pathItems = new List<PathItem>();
            var screws = new List<Screw>();
            foreach (int id in this.sheets.Keys)
            {
                var sheet = this.sheets[id];
                var items = sheet.ToPathItem();
                pathItems.AddRange(items);
                screws.AddRange(sheet.GetScrews());
            }
            // Items follow the dictionary's key order and, within a sheet, element order; the bins
            // list and config objects are passed by reference, not copied.
            return new Path(pathItems, this.bins, this.millingConfig, this.thickness, screws, this.finish, false, false);
        }
    }
}
