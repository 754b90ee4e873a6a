// The host's part of cyrolor's start: what Grasshopper does when it loads the plug-in. It finds
// cyrolorInfo and every component and parameter in cyrolor.dll by reflection and lists them; given
// a component's name it creates that component, solves it once with its default inputs and prints
// its outputs and runtime messages.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;

namespace cyrolor.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Loads cyrolor.dll from the folder the executable runs from, not from the current
            // working directory.
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cyrolor.dll"));
            // Keeps only concrete public types with a parameterless constructor, because every
            // Activator.CreateInstance call below needs one.
            var types = assembly.GetExportedTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();

            foreach (var info in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)).Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)))
                Console.WriteLine($"{info.Name} {info.AssemblyVersion} ({info.Id})");

            // Components are created once and sorted by category, then subcategory, then name.
            // This one list serves both the listing and the lookup by name.
            var components = types.Where(t => typeof(GH_Component).IsAssignableFrom(t))
                .Select(t => (GH_Component)Activator.CreateInstance(t))
                .OrderBy(c => c.Category).ThenBy(c => c.SubCategory).ThenBy(c => c.Name).ToList();

            // With no arguments the program only lists what it found and exits with 0.
            if (args.Length == 0)
            {
                Console.WriteLine();
                Console.WriteLine("Components:");
                foreach (var c in components)
                {
                    Console.WriteLine($"  {c.Category} / {c.SubCategory} / {c.Name} ({c.NickName}){(c.Exposure == GH_Exposure.hidden ? " [hidden]" : "")}");
                    Console.WriteLine("    in:  " + string.Join(", ", c.Params.Input.Select(Describe)));
                    Console.WriteLine("    out: " + string.Join(", ", c.Params.Output.Select(Describe)));
                }
                Console.WriteLine();
                Console.WriteLine("Parameters:");
                // Parameters are found the same way as components and sorted by name. Type.Name is
                // the class name of the data the parameter holds.
                foreach (var p in types.Where(t => typeof(IGH_Param).IsAssignableFrom(t)).Select(t => (IGH_Param)Activator.CreateInstance(t)).OrderBy(p => p.Name))
                    Console.WriteLine($"  {p.Category} / {p.SubCategory} / {p.Name} ({p.NickName}) holds {p.Type.Name}");
                return 0;
            }

            // Arguments are joined with spaces, so an unquoted name typed as two words, such as
            // Fab and Boss, is matched as "Fab Boss". The match ignores case and tries Name or
            // NickName; if two components match, the first in sorted order wins.
            var name = string.Join(" ", args);
            var component = components.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                                                         || string.Equals(c.NickName, name, StringComparison.OrdinalIgnoreCase));
            if (component == null)
            {
                Console.WriteLine($"No component named '{name}'.");
                // Exit code 1 tells the caller that no component matched.
                return 1;
            }

            Console.WriteLine($"Solving {component.Name} with its default inputs:");
            // Solves the component outside any document, using only the default or persistent data
            // already held by its inputs.
            component.ComputeData();
            foreach (var output in component.Params.Output)
            {
                Console.WriteLine($"  {output.Name}:");
                // Each output's data tree is walked branch by branch, and every item is printed
                // after its path.
                var tree = output.VolatileData;
                foreach (var path in tree.Paths)
                    foreach (var item in tree.get_Branch(path))
                        Console.WriteLine($"    {path} {item}");
            }
            // Messages are printed grouped by level: errors first, then warnings, then remarks.
            foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var message in component.RuntimeMessages(level))
                    Console.WriteLine($"  {level}: {message}");
            return 0;
        }

        /// <summary>
        /// Formats one parameter as its name, its data type's class name and its access kind, plus
        /// "(optional)" when it is optional.
        /// </summary>
        private static string Describe(IGH_Param p) =>
            $"{p.Name}: {p.Type.Name} {p.Access}{(p.Optional ? " (optional)" : "")}";
    }
}
