using System;
using cyrolor.ToolDataModels;

namespace cyrolor.DataModels
{
    /// <summary>
    /// One machining step of a Biesse program: what it is, which tool it runs with, and its id.
    /// Later steps (translation, id renaming, angle unwrapping) change operations in place, so
    /// Clone is a deep copy.
    /// </summary>
    public abstract class FabOperation : ICloneable
    {
        /// <summary>Never null: callers search it with Contains.</summary>
        public string OperationId { get; set; } = "";

        /// <summary>Null only for a StopOp, which runs no tool.</summary>
        public ToolDefinition Tool { get; set; }

        /// <summary>Fixed by each kind of operation.</summary>
        public abstract OperationType OperationType { get; }

        /// <summary>
        /// Copies the id and clones the tool; a subclass also copies its own geometry and lists.
        /// </summary>
        public virtual object Clone()
        {
            var copy = (FabOperation)MemberwiseClone();
            copy.Tool = (ToolDefinition)Tool?.Clone();
            return copy;
        }

        public override string ToString() =>
            $"{GetType().Name}({OperationId}, {Tool?.GetBiesseToolName() ?? "no tool"})";
    }
}
