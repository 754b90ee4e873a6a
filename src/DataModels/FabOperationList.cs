using System.Collections.Generic;
using System.Linq;

namespace cyrolor.DataModels
{
    /// <summary>The operations of one program, in order, and the board they cut.</summary>
    public class FabOperationList
    {
        public FabOperationList(MaterialDef material) { Material = material; }

        public MaterialDef Material { get; }
        public List<FabOperation> Operations { get; } = new List<FabOperation>();

        public void Add(FabOperation operation) => Operations.Add(operation);

        /// <summary>Each tool's Biesse name once, in order of first use; stops have no tool.</summary>
        public IEnumerable<string> GetToolNames() =>
            Operations.Where(o => o.Tool != null).Select(o => o.Tool.GetBiesseToolName()).Distinct();
    }
}
