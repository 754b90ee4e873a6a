using System;
using System.Drawing;
using Grasshopper.Kernel;
using cyrolor.Helpers;
using cyrolor.License;
using cyrolor.Params;
using cyrolor.ShopbotCAM.Serializers;

namespace cyrolor.Components.Shopbot
{
  /// <summary>
  /// Shopbot Path JSON Serializer コンポーネント
  /// E_PathをJSON文字列に変換
  /// </summary>
  public class PathJsonSerializerComponent : GH_Component
  {
    /// <summary>
    /// Initializes a new instance of the Shopbot Path JSON Serializer component.
    /// </summary>
    public PathJsonSerializerComponent()
      : base("PathJsonSerializer", "PathJsonSerializer", "", "TalvidorRobot", "06 Shopbot")
    {
    }

    /// <summary>
    /// Registers input parameters.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
      // The single path input is read by item access, so a tree of paths runs this component once
      // per path and gives one JSON string each.
      pManager.AddParameter(new Param_EPath(), "EPath", "EPath", "", GH_ParamAccess.item);
    }

    /// <summary>
    /// Registers output parameters.
    /// </summary>
    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
      pManager.AddTextParameter("PathJson", "PathJson", "", GH_ParamAccess.item);
    }

    /// <summary>
    /// This is the method that actually does the work.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // The licence check comes before any input is read, so an unlicensed run leaves the output
      // empty and only reports the reason.
      if (!LicenseManager.IsLicensed)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
        return;
      }
      //inputs
      ShopbotCAM.Models.Path path = null;
      DA.GetData("EPath", ref path);
      // A missing or unconnected input leaves path null, and serialization is skipped rather than
      // passed a null.
      if (path == null)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "EPath is null");
        return;
      }

      var serializer = new PathJsonSerializer();
      string json = serializer.Serialize(path);

      DA.SetData("PathJson", json);
    }


    /// <summary>
    /// Gets the icon for the component.
    /// </summary>
    protected override Bitmap Icon => EmbeddedResourceHelper.GetBitmap("PathJsonSerializer.png");


    /// <summary>
    /// Gets the unique ID for this component.
    /// </summary>
    public override Guid ComponentGuid => new Guid("23B4EC83-249D-4513-8A7C-4F68DA6746F3");
  }
}
