/*
 * Describes the machine an NC program targets, with default values for every setting. Copies are
 * made through the copy constructor, which Clone also uses.
 */
using System;

namespace cyrolor.DataModels
{
    /// <summary>
    /// Machine targeted by the NC program.
    /// </summary>
    public class MachineProfile : ICloneable
    {
        public string MachineId { get; set; } = "biesse_rover";
        public string PpVersion { get; set; } = "PP(ROV MULTICENTRO) 3.0.7.624";
        public int NumFiles { get; set; } = 2;
        public int HeadConfig { get; set; } = 1;
        public int VacuumMode { get; set; } = 2;
        public double SafetyFeedXY { get; set; } = 100.0;
        public double SafetyFeedZ { get; set; } = 100.0;

        public MachineProfile() { }

        /// <summary>
        /// Every property is a string, int or double, so the new profile shares no mutable state
        /// with the source.
        /// </summary>
        public MachineProfile(MachineProfile other)
        {
            MachineId = other.MachineId;
            PpVersion = other.PpVersion;
            NumFiles = other.NumFiles;
            HeadConfig = other.HeadConfig;
            VacuumMode = other.VacuumMode;
            SafetyFeedXY = other.SafetyFeedXY;
            SafetyFeedZ = other.SafetyFeedZ;
        }

        public object Clone() { return new MachineProfile(this); }
        /// <summary>
        /// Only the machine id and post-processor version are shown. The counts, modes and feeds
        /// are left out.
        /// </summary>
        public override string ToString() { return "MachineProfile(" + MachineId + ", " + PpVersion + ")"; }
    }
}
