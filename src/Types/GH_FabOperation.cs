/*
 * Wraps a FabOperation for Grasshopper. CastFrom stores an incoming FabOperation by reference.
 * CastTo gives out Value.Clone() for FabOperation or any type it can be assigned to. Duplicate and
 * ToString use null-conditional access. An empty wrapper therefore duplicates into a wrapper
 * holding null, and it prints "Null FabOperation".
 */
using Grasshopper.Kernel.Types;
using cyrolor.DataModels;

namespace cyrolor.Types
{
    /// <summary>
    /// GH_Goo wrapper for FabOperation
    /// </summary>
    public class GH_FabOperation : GH_Goo<FabOperation>
    {
        public GH_FabOperation()
        {
        }

        public GH_FabOperation(FabOperation data) : base(data)
        {
        }

        public GH_FabOperation(GH_FabOperation other) : base(other)
        {
        }

        public override bool IsValid => Value != null;

        public override string TypeName => "FabOperation";

        public override string TypeDescription => "Fabrication operation for CNC machining";

        public override bool CastFrom(object source)
        {
            if (source is FabOperation operation)
            {
                Value = operation;
                return true;
            }
            return base.CastFrom(source);
        }

        public override bool CastTo<T>(ref T target)
        {
            target = default(T);
            // True for FabOperation, object, or any base class or interface of FabOperation. A
            // derived type goes to the base cast.
            if (typeof(T).IsAssignableFrom(typeof(FabOperation)))
            {
                target = (T)(object)Value.Clone();
                return true;
            }
            return base.CastTo<T>(ref target);
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_FabOperation((FabOperation)Value?.Clone());
        }


        public override string ToString()
        {
            return Value?.ToString() ?? "Null FabOperation";
        }
    }
}
