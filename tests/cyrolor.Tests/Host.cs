using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyrolor.DataModels;
using cyrolor.License;
using cyrolor.ToolDataModels;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace cyrolor.Tests
{
    /// <summary>
    /// Plays Grasshopper for the tests: fills inputs, solves once, reads outputs. Tests run behind the
    /// licence check: the host sets the licence state through reflection, as no key can.
    /// </summary>
    internal static class Host
    {
        public static void Licensed(bool on) =>
            typeof(LicenseManager).GetProperty(nameof(LicenseManager.IsLicensed)).SetValue(null, on);

        /// <summary>
        /// Input i is wired to a parameter of its own kind holding inputs[i]: null leaves it unwired,
        /// an array or List&lt;T&gt; is a list in {0}, a tree is copied branch by branch, anything
        /// else is one item.
        /// </summary>
        public static T Solve<T>(T component, params object[] inputs) where T : GH_Component
        {
            Licensed(true);
            for (int i = 0; i < inputs.Length; i++)
            {
                var value = inputs[i];
                if (value == null) continue;
                var input = component.Params.Input[i];
                var param = (IGH_Param)System.Activator.CreateInstance(input.GetType());
                input.Sources.Clear();
                input.AddSource(param);
                if (value is IGH_Structure tree)
                    foreach (var path in tree.Paths) param.AddVolatileDataList(path, tree.get_Branch(path));
                else if (value is IEnumerable list && (value is System.Array || value.GetType().IsGenericType))
                    param.AddVolatileDataList(new GH_Path(0), list);
                else
                    param.AddVolatileData(new GH_Path(0), 0, value);
            }
            component.ComputeData();
            return component;
        }

        /// <summary>The values (unwrapped from their goo) of output i, all branches in order.</summary>
        public static List<object> Out(GH_Component component, int i) =>
            component.Params.Output[i].VolatileData.AllData(false).Select(g => g?.ScriptVariable()).ToList();

        public static T Out<T>(GH_Component component, int i) => (T)Out(component, i).Single();

        public static IList<string> Messages(GH_Component component, GH_RuntimeMessageLevel level) =>
            component.RuntimeMessages(level);

        /// <summary>A tool as a tool file would give it, with a Biesse entry when a name is given.</summary>
        public static ToolDefinition Tool(string id, ToolType type, double diameter, double stepDown = 0, string biesseName = null, string subroutine = null)
        {
            var tool = new ToolDefinition
            {
                ToolId = id,
                Physical = { Type = type, Diameter = diameter },
                Defaults = { SpindleSpeed = 18000, FeedRate = 8, PlungeRate = 4, RetractRate = 12, StepDown = stepDown }
            };
            if (biesseName != null)
                tool.Machines["biesse_rover"] = new MachineToolRef { ToolName = biesseName, Subroutine = subroutine };
            return tool;
        }

        /// <summary>Runs a step as on a machine whose regional settings write a decimal comma.</summary>
        public static T WithDecimalComma<T>(System.Func<T> run)
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { return run(); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cyrolor-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
