/*
 * Settings for the nest pipeline: board and jig thickness, cutting allowances, origin, machine
 * profile and NC output naming. The copy constructor, also used by Clone, gives each copy its own
 * MachineProfile.
 */
using System;

namespace cyrolor.DataModels
{
    /// <summary>
    /// Configuration of the nest pipeline.
    /// </summary>
    public class NestConfig : ICloneable
    {
        public double Thickness { get; set; } = 24.0;        // board Z
        public double JigThickness { get; set; } = 0.0;
        public double OvercutMm { get; set; } = 2.0;
        public double Overrun { get; set; } = 150.0;
        public double ParallelTolerance { get; set; } = 1.0;
        public int Origin { get; set; } = 5;
        public MachineProfile Profile { get; set; } = new MachineProfile();

        public string AttrezzaggioTemplate { get; set; }
        public string Directory { get; set; }                // output folder for NC files
        public string Prefix { get; set; } = "sheet";        // NC filename prefix

        public NestConfig() { }

        public NestConfig(NestConfig other)
        {
            Thickness = other.Thickness;
            JigThickness = other.JigThickness;
            OvercutMm = other.OvercutMm;
            Overrun = other.Overrun;
            ParallelTolerance = other.ParallelTolerance;
            Origin = other.Origin;
            // Cloning the profile keeps a copy from sharing a MachineProfile with its source. A
            // null source profile is replaced by a default one.
            Profile = (MachineProfile)(other.Profile?.Clone() ?? new MachineProfile());
            // Strings are immutable, so sharing their references does not link the two configs.
            AttrezzaggioTemplate = other.AttrezzaggioTemplate;
            Directory = other.Directory;
            Prefix = other.Prefix;
        }

        public object Clone() { return new NestConfig(this); }

        public override string ToString()
        {
            // Only four settings are shown. The defaults print as "NestConfig(Thk=24, Jig=0,
            // OR=150, PUOS=5)".
            return string.Format("NestConfig(Thk={0}, Jig={1}, OR={2}, PUOS={3})",
                Thickness, JigThickness, Overrun, Origin);
        }
    }
}
