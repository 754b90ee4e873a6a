using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using cyrolor.Helpers;
using cyrolor.License;
using cyrolor.Params;
using cyrolor.ShopbotCAM.Elements;
using cyrolor.ShopbotCAM.Models;

namespace cyrolor.Components.Shopbot
{
  /// <summary>
  /// Shopbot Sheet コンポーネント
  /// Id, Region, Elements（＋任意でScrews）からSheetを作成
  /// </summary>
  public class SheetComponent : GH_Component
  {
    /// <summary>
    /// Initializes a new instance of the Shopbot Sheet component.
    /// </summary>
    public SheetComponent()
      : base("Sheet", "Sheet", "", "TalvidorRobot", "06 Shopbot")
    {
    }

    /// <summary>
    /// Registers input parameters.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
      pManager.AddIntegerParameter("Id", "Id", "", GH_ParamAccess.item);
      pManager.AddRectangleParameter("Region", "Region", "", GH_ParamAccess.item);
      pManager.AddParameter(new Param_Element(), "Elements", "Elements", "", GH_ParamAccess.list);
      pManager.AddPointParameter("Screws", "Screws", "ビス穴", GH_ParamAccess.list); // optional input
      // Index 3 is the Screws input registered just above; if inputs are reordered this index must
      // follow it.
      pManager[3].Optional = true; // input screws is optional
    }

    /// <summary>
    /// Registers output parameters.
    /// </summary>
    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
      pManager.AddParameter(new Param_Sheet());
    }

    /// <summary>
    /// This is the method that actually does the work.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      if (!LicenseManager.IsLicensed)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, LicenseManager.InvalidReason);
        return;
      }
      //inputs
      int id = 0;
      Rectangle3d region = new Rectangle3d();
      List<IElement> elements = new List<ShopbotCAM.Elements.IElement>();
      List<Point3d> screwsInput = new List<Point3d>();
      DA.GetData("Id", ref id);
      DA.GetData("Region", ref region);
      DA.GetDataList("Elements", elements);
      DA.GetDataList("Screws", screwsInput);

      // Only negative values are rejected, so zero is accepted even though the message asks for a
      // value above zero.
      if (id < 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Id must be greater than 0");
        return;
      }

      // The region rectangle is turned into a closed NURBS curve here; a disconnected Region input
      // leaves the default rectangle.
      var sheet = new ShopbotCAM.Models.Sheet(id, region.ToNurbsCurve());

      foreach (var element in elements)
      {
        sheet.AddElement(element);
      }

      // Screw points come in world coordinates but are stored relative to the sheet position, so
      // the elements must be added before this call. For example, with the sheet at (100, 50), a
      // screw at (130, 80) becomes (30, 30).
      var origin = sheet.GetSheetPosition();
      var screws = screwsInput.Select(x => new Coord2d(x.X - origin.X, x.Y - origin.Y)).ToList();

      // No Screw item is added when the optional input is empty, so the sheet has no screw entry
      // rather than an empty one.
      if (screws.Count > 0)
      {
        var screwItem = new ShopbotCAM.Models.Screw(screws);
        sheet.AddScrew(screwItem);
      }

      DA.SetData("Sheet", sheet);
    }

    /// <summary>
    /// Gets the icon for the component.
    /// </summary>
    protected override Bitmap Icon => EmbeddedResourceHelper.GetBitmap("Sheet.png");


    /// <summary>
    /// Gets the unique ID for this component.
    /// </summary>
    public override Guid ComponentGuid => new Guid("6708EF26-7C28-4706-B835-627F29FA05BB");
  }
}
