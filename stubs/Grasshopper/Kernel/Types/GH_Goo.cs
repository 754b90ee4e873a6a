// Stand-in for Grasshopper's goo: IGH_Goo, GH_Goo<T>, the geometric goo base and GH_ObjectWrapper.
using System;

namespace Grasshopper.Kernel.Types
{
    /// <summary>A value as Grasshopper passes it between parameters.</summary>
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(ref Q target);
        object ScriptVariable();
    }

    /// <summary>Goo that holds geometry.</summary>
    public interface IGH_GeometricGoo : IGH_Goo { }

    /// <summary>Goo around one value of type T.</summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T internal_data) { m_value = internal_data; }
        protected GH_Goo(GH_Goo<T> other) { m_value = other.m_value; }

        public virtual T Value { get => m_value; set => m_value = value; }

        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();

        public virtual bool CastFrom(object source) => false;

        /// <summary>Hands out the value itself when it is a Q.</summary>
        public virtual bool CastTo<Q>(ref Q target)
        {
            if (m_value is Q q) { target = q; return true; }
            return false;
        }

        public virtual object ScriptVariable() => m_value;
    }

    /// <summary>Goo around a geometry value.</summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T internal_data) : base(internal_data) { }
    }

    /// <summary>Goo around any object Grasshopper has no goo of its own for.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object internal_data) : base(internal_data) { }

        public override bool IsValid => m_value != null;
        public override string TypeName => m_value?.GetType().Name ?? "null";
        public override string TypeDescription => "A wrapped object";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value is ICloneable c ? c.Clone() : m_value);
        public override string ToString() => m_value?.ToString() ?? "<null>";

        public override bool CastFrom(object source)
        {
            m_value = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            return true;
        }
    }
}
