/*
 * Models one stock sheet defined by a region curve: its position is the curve's bounding-box
 * minimum, and its size is the truncated box extents. Elements and screws are added to it.
 * ToPathItem turns each element into a PathItem by asking it for outer, inner, pocket and digging
 * paths relative to that position, and SheetCollection gathers these items and screws into one
 * Path.
 */
using Newtonsoft.Json;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using cyrolor.ShopbotCAM.Elements;

namespace cyrolor.ShopbotCAM.Models
{
    public class Sheet : ICloneable
    {
        Rhino.Geometry.Point3d position;
        public int id { get; private set; }
        public int xSize { get; private set; }
        public int ySize { get; private set; }
        private readonly List<IElement> elements = new List<IElement>();
        private readonly List<Screw> screws = new List<Screw>();
        private readonly List<Curve> digging = new List<Curve>();

        public Sheet(int _id, Curve _region)
        {
            id = _id;
            SetPosition(_region);
            SetSize(_region);
        }

        /// <summary>
        /// Shares the element, screw and digging lists with the source, so adding an element to a
        /// clone also adds it to the original.
        /// </summary>
        public Sheet(Sheet sheet)
        {
            id = sheet.id;
            xSize = sheet.xSize;
            ySize = sheet.ySize;
            position = sheet.position;
            elements = sheet.elements;
            screws = sheet.screws;
            digging = sheet.digging;
        }

        /// <summary>
        /// Sizes are the bounding-box extents cast to int, which truncates; for example, a 1219.9
        /// by 2438.4 region gives 1219 by 2438.
        /// </summary>
        private void SetSize(Curve _region)
        {
            var bbox = _region.GetBoundingBox(true);
            this.xSize = (int)bbox.Diagonal.X;
            this.ySize = (int)bbox.Diagonal.Y;
        }

        /// <summary>
        /// The box minimum becomes the sheet origin that ToPathItem passes to every element.
        /// </summary>
        private void SetPosition(Curve _region)
        {
            var bbox = _region.GetBoundingBox(true);
            position = bbox.Min;
        }

        public Point3d GetSheetPosition()
        {
            return position;
        }

        public void AddElement(IElement element)
        {
            elements.Add(element);
        }

        /// <summary>
        /// Overwrites the screw's sheet field with this sheet's id, which changes the caller's
        /// object too.
        /// </summary>
        public void AddScrew(Screw screw) {
            screw.sheet = id;
            screws.Add(screw);
        }

        public List<Screw> GetScrews()
        {
            // Returns a new list, so callers can add or remove entries without touching this
            // sheet, though the Screw objects are the same instances.
            return new List<Screw>(screws);
        }

        /// <summary>
        /// Produces one PathItem per element, in the order the elements were added, with fixed
        /// label defaults: empty name and label, num 1, font size 70 and angle 0.
        /// </summary>
        public List<PathItem> ToPathItem()
        {
            string name = "";
            string label = "";
            int num = 1;
            // This array is created once, so every item from this call holds the same zero-filled
            // three-element array.
            double[] start_point = new double[3];
            double font_size = 70;
            double font_angle = 0;
            int sheet = id;

            var pathItems = new List<PathItem>();
            foreach (var element in elements)
            {
                var pathItem = new PathItem(name, label, num, start_point, font_size, font_angle, sheet);
                
                // extract outer path
                var exPath = element.GetOuterPath(position) ?? new List<Coord2d>();

                // extract inter paths
                // elements output inner paths according to their own rules
                var inPaths = element.GetInnerPaths(position) ?? new List<List<Coord2d>>();

                // extract pocket paths
                var pocketPaths = element.GetPocketPaths(position) ?? new List<PocketPath>();
                // extract total pocket paths deepness
                var poDeepness = new List<double>();
                // Maps each pocket to its deepness; with no pockets, poDeepness stays an empty
                // list.
                if (pocketPaths.Count > 0)
                {
                    poDeepness = pocketPaths.Select((p) => {
                        return p.deepness;
                    }).ToList();
                }

                // extract digging path items
                var diggingPaths = element.GetDiggingPaths(position);


                pathItem.ex_path = exPath;
                pathItem.in_paths = inPaths;
                pathItem.pocket = pocketPaths;
                pathItem.po_deepness = poDeepness;
                // Digging paths go into single_3d as returned, while single_paths, single_deepness
                // and stl keep the empty lists set by the constructor.
                pathItem.single_3d = diggingPaths;

                pathItems.Add(pathItem);
            }
            return pathItems;
        }

        public object Clone()
        {
            return new Sheet(this);
        }
    }
}
