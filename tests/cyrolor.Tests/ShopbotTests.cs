/*
 * Exercises the ShopBot sheet and path-JSON components through the test host. One helper builds a
 * solid part with a through hole and a pocket, and another turns parts into a sheet with the sheet
 * component. The tests check that outlines, holes, pockets and screws come out relative to the
 * sheet corner. They also check that the serializer writes those values together with the bin,
 * material and finish settings, and that bad input gives one error and no output.
 */
using System.Collections.Generic;
using System.Linq;
using cyrolor.Components.Shopbot;
using cyrolor.ShopbotCAM.Models;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Xunit;
using static cyrolor.Tests.Host;

namespace cyrolor.Tests
{
    /// <summary>The ShopBot components: sheets of parts and the path JSON.</summary>
    public class ShopbotTests
    {
        /// <summary>
        /// A 200×100×12 part at (x, y) with a 20×20 through hole and a 50×50 pocket 5 deep, drawn
        /// from planar faces and extruded walls.
        /// </summary>
        private static Brep Part(double x, double y)
        {
            var outline = Parts.Rect(x, y, x + 200, y + 100, 0);
            var hole = Parts.Rect(x + 20, y + 20, x + 40, y + 40, 0);
            // The pocket floor sits at z 7 under a top at z 12, so its depth is 12 − 7 = 5, which
            // matches its 5-high walls.
            var pocket = Parts.Rect(x + 100, y + 20, x + 150, y + 70, 7);
            var pocketAtTop = Parts.Rect(x + 100, y + 20, x + 150, y + 70, 12);
            var holeAtTop = Parts.Rect(x + 20, y + 20, x + 40, y + 40, 12);
            var top = Parts.Planar(Parts.Rect(x, y, x + 200, y + 100, 12), holeAtTop, pocketAtTop);
            var faces = new[] { Parts.Planar(outline, hole), top, Parts.Walls(outline, 12), Parts.Walls(hole, 12), Parts.Planar(pocket), Parts.Walls(pocket, 5) };
            // Single throws unless the faces join into exactly one brep, so any gap wider than
            // 0.001 between faces fails the helper.
            return Brep.JoinBreps(faces, 0.001).Single();
        }

        private static Sheet SheetOf(params Brep[] parts)
        {
            // The plane origin (100, 50) is the sheet corner, and every position checked below is
            // measured from it.
            var region = new Rectangle3d(new Plane(new Point3d(100, 50, 0), Vector3d.ZAxis), 1000, 600);
            var elements = parts.Select(p => new GH_Brep(p)).ToList();
            // The one screw at (130, 80) lies 30 right of and 30 above that corner.
            return Out<Sheet>(Solve(new SheetComponent(), 1, region, elements, new List<Point3d> { new Point3d(130, 80, 0) }), 0);
        }

        [Fact]
        public void SheetHoldsPartsAndScrewsRelativeToItsCorner()
        {
            var sheet = SheetOf(Part(150, 80), Part(400, 80));
            Assert.Equal((1, new Point3d(100, 50, 0)), (sheet.id, sheet.GetSheetPosition()));
            var screw = sheet.GetScrews().Single();
            Assert.Equal((1, 30.0, 30.0), (screw.sheet, screw.position.Single().x, screw.position.Single().y));
            var items = sheet.ToPathItem();
            // One item per part.
            Assert.Equal(2, items.Count);
            // The part's outline, relative to the sheet corner, in the order of its edges.
            Assert.Equal(new[] { (50.0, 30.0), (50.0, 130.0), (250.0, 30.0), (250.0, 130.0) }, items[0].ex_path.Select(c => (c.x, c.y)).OrderBy(p => p).ToArray());
            // The 20×20 through hole is the only inner path, and it has four points.
            Assert.Equal(4, items[0].in_paths.Single().Count);
            Assert.Equal(5.0, items[1].pocket.Single().deepness);
            Assert.Equal(new[] { 5.0 }, items[1].po_deepness);

            // With id −1 and no screw list, the id error must be the only error and the component
            // must output nothing.
            var c = Solve(new SheetComponent(), -1, new Rectangle3d(Plane.WorldXY, 10, 10), new List<GH_Brep> { new GH_Brep(Part(0, 0)) });
            Assert.Equal("Id must be greater than 0", Messages(c, GH_RuntimeMessageLevel.Error).Single());
            Assert.Empty(Out(c, 0));
        }

        [Fact]
        public void PathJsonSerializerWritesThePathJson()
        {
            var sheets = new SheetCollection(new List<Bin> { new Bin(1820, 910, 3000) }, new MillingConfig(1, 5000, 60, 20, 18000, 2), 12, new Finish(false, true));
            sheets.AddSheet(SheetOf(Part(150, 80)));
            // The collection's path goes straight into the serializer, and the text it outputs is
            // parsed back so fields can be checked.
            var json = JObject.Parse(Out<string>(Solve(new PathJsonSerializerComponent(), sheets.CreatePath()), 0));
            Assert.Equal("3.4.2", (string)json["plugin"]["version"]);
            var item = json["paths"].Single();
            Assert.Equal((1, 70.0), ((int)item["sheet"], (double)item["font_size"]));
            Assert.Equal(4, item["ex_path"].Count());
            Assert.Equal(5.0, (double)item["pocket"][0]["deepness"]);
            Assert.Equal(30.0, (double)json["screws"][0]["position"][0]["x"]);
            // The bin width, the second milling value as material price, the thickness and the
            // second finish flag as sanding must all reach the JSON, with nesting off.
            Assert.Equal((1820, 5000, 12.0, true, false), ((int)json["bins"][0]["width"], (int)json["material"]["price"], (double)json["thickness"], (bool)json["finish"]["sanding"], (bool)json["nesting"]));

            // A wire that carries an empty item.
            var c = new PathJsonSerializerComponent();
            var wire = new Params.Param_EPath();
            // A null entry at index 0 of branch 0 gives the input one empty item rather than no
            // data.
            wire.AddVolatileData(new Grasshopper.Kernel.Data.GH_Path(0), 0, null);
            c.Params.Input[0].AddSource(wire);
            Solve(c);
            Assert.Equal("EPath is null", Messages(c, GH_RuntimeMessageLevel.Error).Single());
            Assert.Empty(Out(c, 0));
        }
    }
}
