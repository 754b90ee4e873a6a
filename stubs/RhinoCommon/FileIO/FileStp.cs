// Stand-in for RhinoCommon's Rhino.FileIO STEP export. Writing STEP needs Rhino's exporter, which
// is not rebuilt: Write writes nothing, says so on the command line and answers false.
namespace Rhino.FileIO
{
    public class FileStpWriteOptions
    {
    }

    public static class FileStp
    {
        public static bool Write(string path, RhinoDoc doc, FileStpWriteOptions options)
        {
            RhinoApp.WriteLine($"STEP export needs Rhino; {path} was not written.");
            return false;
        }
    }
}
