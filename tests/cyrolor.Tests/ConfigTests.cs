/*
 * Checks the Grasshopper components that build machine, path and tool settings, using the Host
 * helpers. Solve runs a component with inputs in input order, Out reads an output, and Messages
 * collects the runtime messages of one level. Licensed(false) makes a component report
 * LicenseManager.InvalidReason. Inputs passed as null or left off fall back to defaults, such as
 * OvercutMm 2 and Overrun 150. The tool tests cover filtering, a generated check list wired into a
 * document, JSONC tool files and copies of tool sets.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using cyrolor.AllConfig;
using cyrolor.Components.Config;
using cyrolor.DataModels;
using cyrolor.ToolDataModels;
using cyrolor.ToolPathGenerator;
using cyrolor.Types;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using Xunit;
using static cyrolor.Tests.Host;

namespace cyrolor.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// A tool of diameter 10, an endmill unless another type is given.
        /// </summary>
        private static ToolDefinition Tool(string id, ToolType type = ToolType.Endmill) =>
            new ToolDefinition { ToolId = id, Physical = { Type = type, Diameter = 10 } };

        [Fact]
        public void UnlicensedComponentOutputsNothingAndSaysWhy()
        {
            var c = new MachineProfileComponent();
            // The licence is switched off before ComputeData, so both outputs stay empty and the
            // only error is the licence reason.
            Licensed(false);
            c.ComputeData();
            Assert.Empty(Out(c, 0));
            Assert.Empty(Out(c, 1));
            Assert.Equal(new[] { License.LicenseManager.InvalidReason }, Messages(c, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void MachineConfigBuildsNestConfigAndReadsTemplate()
        {
            var dir = TempDir();
            var template = Path.Combine(dir, "attr.txt");
            File.WriteAllText(template, "UTENSILI");
            // Inputs by position: thickness 18, jig 3, two unset, origin 1, two unset, then the
            // template file, folder and prefix.
            var c = Solve(new MachineConfigComponent(), 18.0, 3.0, null, null, 1, null, null, template, dir, "part");
            var cfg = Out<NestConfig>(c, 0);
            // The unset inputs give OvercutMm 2 and Overrun 150, and AttrezzaggioTemplate holds
            // the file's text, not its path.
            Assert.Equal((18.0, 3.0, 2.0, 150.0, 1, "UTENSILI", dir, "part"),
                (cfg.Thickness, cfg.JigThickness, cfg.OvercutMm, cfg.Overrun, cfg.Origin, cfg.AttrezzaggioTemplate, cfg.Directory, cfg.Prefix));
            Assert.NotNull(cfg.Profile);

            // A given profile passes through unchanged. A template path that does not exist leaves
            // the template null and raises a warning, not an error.
            c = Solve(new MachineConfigComponent(), null, null, null, null, null, null, new MachineProfile { NumFiles = 4 }, Path.Combine(dir, "missing.txt"));
            cfg = Out<NestConfig>(c, 0);
            Assert.Null(cfg.AttrezzaggioTemplate);
            Assert.Equal(4, cfg.Profile.NumFiles);
            Assert.Contains("Attrezzaggio file not found", Messages(c, GH_RuntimeMessageLevel.Warning).Single());
        }

        [Fact]
        public void MachineProfileGivesProfileAndMaterial()
        {
            // 800, 600 and 18 become width, length and thickness, 1 the origin number and 3 the
            // file count.
            var c = Solve(new MachineProfileComponent(), 800.0, 600.0, 18.0, 1, 3);
            Assert.Equal(3, Out<MachineProfile>(c, 0).NumFiles);
            var m = Out<MaterialDef>(c, 1);
            Assert.Equal((800.0, 600.0, 18.0, 1), (m.Width, m.Length, m.Thickness, m.OriginNumber));
        }

        [Fact]
        public void KukaConfigGivesPathConfig()
        {
            // 2.5 and 40 set plane interval and home offset, while SmallestArea stays at its
            // default.
            var cfg = (PathConfig)Out<IConfigBase>(Solve(new PathConfigComponent(), 2.5, 40.0), 0);
            Assert.Equal((2.5, 40.0, DefaultPathConfig.SmallestArea), (cfg.PlaneInterval, cfg.HomePositionOffset, cfg.SmallestArea));
            // With no inputs, the defaults are 5 and 100.
            cfg = (PathConfig)Out<IConfigBase>(Solve(new PathConfigComponent()), 0);
            Assert.Equal((5.0, 100.0), (cfg.PlaneInterval, cfg.HomePositionOffset));
        }

        [Fact]
        public void SetToolPlaneTurnsWorldPlaneAboutZ()
        {
            // The tool plane is world XY turned a quarter turn about Z at the given point: X
            // becomes +Y and Y becomes -X.
            var c = Solve(new SetToolPlaneComponent(), new Point3d(1, 2, 3), "T7");
            var plane = Out<Plane>(c, 0);
            Assert.Equal((new Point3d(1, 2, 3), Vector3d.YAxis, -Vector3d.XAxis, Vector3d.ZAxis), (plane.Origin, plane.XAxis, plane.YAxis, plane.ZAxis));
            var model = Out<ToolPathPlaneModel>(c, 1);
            Assert.Equal((plane, ToolPathType.Move, "T7"), (model.ToolPathPlane, model.ToolPathType, model.ToolID));

            // Without a tool id, the plane output stays empty and one warning is given.
            c = Solve(new SetToolPlaneComponent(), new Point3d(1, 2, 3));
            Assert.Empty(Out(c, 0));
            Assert.Single(Messages(c, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ToolFilterKeepsListedIdsIgnoringCase()
        {
            var tools = new List<ToolDefinition> { Tool("saw1", ToolType.Saw), Tool("EM10"), Tool("drill5", ToolType.Drill) };
            // Filter ids match regardless of case, and an unknown id only warns.
            var c = Solve(new ToolFilterComponent(), tools, new[] { "em10", "DRILL5", "nope" });
            Assert.Equal(new[] { "EM10", "drill5" }, Out(c, 0).Cast<ToolDefinition>().Select(t => t.ToolId));
            // The summary counts kept tools against all tools and lists the kept ids.
            Assert.Equal("2 of 3 tools: EM10, drill5", Out<string>(c, 1));
            Assert.Equal("Filter ID 'nope' not found in tool list", Messages(c, GH_RuntimeMessageLevel.Warning).Single());

            // Without a filter, every tool passes and the summary says so.
            c = Solve(new ToolFilterComponent(), tools);
            Assert.Equal(3, Out(c, 0).Count);
            Assert.Equal("3 tools (no filter): saw1, EM10, drill5", Out<string>(c, 1));

            c = Solve(new ToolFilterComponent(), tools, new[] { "x" });
            Assert.Empty(Out(c, 0));
            Assert.Contains("No tools matched the filter", Messages(c, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ToolFilterMenuCreatesCheckListWiredToFilter()
        {
            var doc = new GH_Document();
            var c = new ToolFilterComponent();
            // The component must sit in a document, since the list the menu item creates is looked
            // up in doc.Objects.
            doc.AddObject(c, false, 0);
            Solve(c, new List<ToolDefinition> { Tool("saw1", ToolType.Saw), Tool("EM10") });

            var menu = new ToolStripDropDown();
            c.AppendMenuItems(menu);
            menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Create Tool Selector").PerformClick();

            var list = doc.Objects.OfType<GH_ValueList>().Single();
            Assert.Equal(GH_ValueListMode.CheckList, list.ListMode);
            Assert.Equal(new[] { "saw1", "EM10" }, list.ListItems.Select(i => i.Name));
            // The new list is the only source of the filter input.
            Assert.Same(list, c.Params.Input[1].Sources.Single());

            // Unchecking saw1 and solving again leaves only EM10.
            list.ListItems[0].Selected = false;
            doc.NewSolution(false);
            Assert.Equal("1 of 2 tools: EM10", Out<string>(c, 1));

            // A tool dropped upstream leaves the list once the solution ends, and the filter
            // solves again without it; a new one joins unchecked.
            list.ListItems[0].Selected = true;
            // The tools reach input 0 through its first source; replacing its data drops EM10 and
            // adds drill5.
            var upstream = c.Params.Input[0].Sources[0];
            upstream.ClearData();
            upstream.AddVolatileDataList(new GH_Path(0), new[] { Tool("saw1", ToolType.Saw), Tool("drill5", ToolType.Drill) });
            doc.NewSolution(false);
            // saw1 keeps its tick, EM10 is gone, and drill5 joins unticked.
            Assert.Equal(new[] { ("saw1", true), ("drill5", false) }, list.ListItems.Select(i => (i.Name, i.Selected)));
            Assert.Equal("1 of 2 tools: saw1", Out<string>(c, 1));
            // The dropped EM10 raises no not-found warning.
            Assert.Empty(Messages(c, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ToolLoaderReadsFileOrFolder()
        {
            var dir = TempDir();
            // A JSONC file with a comment, unknown keys (one nesting a closing brace inside a
            // string), nulls and one machines entry.
            File.WriteAllText(Path.Combine(dir, "saw.json"), @"{
  // JSONC comments are allowed
  ""tool_id"": ""saw_200"",
  ""physical"": { ""type"": ""saw"", ""diameter"": 200, ""blade_thickness"": 4.4, ""extra"": [1, {""a"": ""}""}] },
  ""defaults"": { ""feed_rate"": 5000, ""step_down"": -12.5, ""overrun"": null },
  ""machines"": { ""biesse_rover"": { ""tool_name"": ""SAW200"", ""subroutine"": null, ""tool_number"": 7 } },
  ""notes"": ""ignored""
}");
            // A compact file whose numbers use exponents.
            File.WriteAllText(Path.Combine(dir, "drill.json"), @"{""tool_id"":""d5"",""physical"":{""type"":""drill"",""diameter"":5E0},""defaults"":{""step_over"":2.5e-1}}");

            var c = Solve(new ToolLoaderComponent(), Path.Combine(dir, "saw.json"));
            var saw = Out<ToolDefinition>(c, 0);
            Assert.Equal(("saw_200", ToolType.Saw, 200.0, 4.4), (saw.ToolId, saw.Physical.Type, saw.Physical.Diameter, saw.Physical.BladeThickness));
            // The null overrun falls back to 150.
            Assert.Equal((5000.0, -12.5, 150.0), (saw.Defaults.FeedRate, saw.Defaults.StepDown, saw.Defaults.Overrun));
            var rover = saw.Machines["biesse_rover"];
            // The null subroutine stays null, and the rover entry's tool name is what
            // GetBiesseToolName returns.
            Assert.Equal(("SAW200", null, 7), (rover.ToolName, rover.Subroutine, rover.ToolNumber));
            Assert.Equal("SAW200", saw.GetBiesseToolName());

            // Given a folder, both JSON files in it are loaded; the ids are sorted before
            // comparing, so the read order does not matter.
            c = Solve(new ToolLoaderComponent(), dir);
            Assert.Equal(new[] { "d5", "saw_200" }, Out(c, 0).Cast<ToolDefinition>().Select(t => t.ToolId).OrderBy(s => s));
            var drill = Out(c, 0).Cast<ToolDefinition>().Single(t => t.ToolId == "d5");
            // 5E0 reads as 5 and 2.5e-1 as 0.25.
            Assert.Equal((5.0, 0.25), (drill.Physical.Diameter, drill.Defaults.StepOver));

            // A missing path gives no tools and a single error.
            c = Solve(new ToolLoaderComponent(), Path.Combine(dir, "none"));
            Assert.Empty(Out(c, 0));
            Assert.StartsWith("Path not found", Messages(c, GH_RuntimeMessageLevel.Error).Single());
        }

        [Fact]
        public void ToolWithoutBiesseEntryUsesUpperCaseId()
        {
            // With no machines entry, the Biesse name is the upper-cased id and there is no
            // subroutine.
            Assert.Equal("EM10", Tool("em10").GetBiesseToolName());
            Assert.Null(Tool("em10").GetBiesseSubroutine());
        }

        [Fact]
        public void ToolSetCopiesAreIndependent()
        {
            // A set with one plain tool and one cut tool on branch {0;1}.
            var set = new ToolSet { ToolList = { Tool("a") } };
            set.CutTools.Append(new GH_ToolDefinition(Tool("s", ToolType.Saw)), new GH_Path(0, 1));
            var copy = (ToolSet)set.Clone();
            // Renaming tools in the copy, both in the list and in the tree, must leave the
            // source's a and s untouched.
            copy.ToolList[0].ToolId = "b";
            copy.CutTools.get_Branch(new GH_Path(0, 1))[0].Value.ToolId = "t";
            Assert.Equal(("a", "s"), (set.ToolList[0].ToolId, set.CutTools.get_Branch(new GH_Path(0, 1))[0].Value.ToolId));
            // The summary shows each tree branch as its path followed by its tool ids.
            Assert.Contains("{0;1}: [s]", set.GetSummary());
        }
    }
}
