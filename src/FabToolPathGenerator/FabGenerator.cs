using System.Collections.Generic;
using cyrolor.DataModels;
using cyrolor.ToolDataModels;

namespace cyrolor.FabToolPathGenerator
{
    /// <summary>
    /// Turns one feature into Biesse operations in world coordinates; the components shift them to
    /// the board afterwards. With no fitting tool a generator reports it and gives no operation.
    /// </summary>
    public abstract class FabGenerator
    {
        public List<string> errorMessages = new List<string>();
        public List<string> warningMessages = new List<string>();
        protected readonly List<ToolDefinition> _tools;
        protected readonly double _thickness;

        protected FabGenerator(List<ToolDefinition> tools, double thickness)
        {
            _tools = tools;
            _thickness = thickness;
        }

        /// <summary>Never null; empty when the feature gives nothing to machine.</summary>
        public abstract List<FabOperation> GenerateOperations();
    }
}
