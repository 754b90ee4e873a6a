// Stand-in for Grasshopper's preview arguments. Nothing is drawn here: no viewport exists.
using Rhino.Display;

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }
}
