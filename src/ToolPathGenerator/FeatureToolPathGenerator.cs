using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using cyrolor.AllConfig;
using cyrolor.DataModels;
using cyrolor.ToolDataModels;

namespace cyrolor.ToolPathGenerator
{
    /// <summary>
    /// What the contour, pocket, hole and boss generators share, in the way StepToolPathGenerator
    /// works: the cut curves of one feature become planes along them, their Z the tool axis out of
    /// the material, wrapped with the approach from and the lift to the feature's home plane and
    /// turned for the robot. A feature with a face that was machined before, or with no tool to
    /// cut it, gives nothing.
    /// </summary>
    public abstract class FeatureToolPathGenerator
    {
        public List<IConfigBase> allConfigs { get; set; } = new List<IConfigBase>();
        protected readonly List<ToolDefinition> tools;
        protected readonly List<int> previouslyProcessedFaces;
        protected readonly Plane homePosition;

        public List<Plane> planeList = new List<Plane>();
        public List<ToolPathPlaneModel> toolPathPlaneModels = new List<ToolPathPlaneModel>();
        public List<ToolPathCurveModel> toolPathModels = new List<ToolPathCurveModel>();
        public List<Curve> toolPathCurve = new List<Curve>();
        public string toolIDUsed = string.Empty;

        public List<int> currentProcessedFaces = new List<int>();

        public List<string> errorMessages = new List<string>();
        public List<string> warningMessages = new List<string>();

        // Set from the path config by ConfigGetter, which finds protected fields by name.
        protected double PlaneInterval = DefaultPathConfig.PlaneInterval;
        protected double SmallestArea = DefaultPathConfig.SmallestArea;

        protected const double EPSILON = 0.01;

        protected FeatureToolPathGenerator(List<ToolDefinition> _tools, List<int> _processedFaces, Plane _homePosition)
        {
            tools = _tools;
            previouslyProcessedFaces = _processedFaces;
            homePosition = _homePosition;
        }

        public abstract void GenerateToolPath();

        /// <summary>True when there are tools and none of the faces is machined yet; the path configs then apply.</summary>
        protected bool Begin(string feature, IEnumerable<int> faces)
        {
            if (tools == null || tools.Count == 0)
            {
                warningMessages.Add($"{feature}: no tools");
                return false;
            }
            if (faces.Any(previouslyProcessedFaces.Contains)) return false;
            if (allConfigs != null && allConfigs.Count > 0)
                ConfigGetter.ApplyConfigs(this, allConfigs, new List<string> { "PlaneInterval", "SmallestArea" });
            return true;
        }

        /// <summary>The first listed tool of the first of the types that the list holds, or null.</summary>
        protected static ToolDefinition FirstOf(List<ToolDefinition> tools, params ToolType[] types) =>
            types.Select(t => tools?.FirstOrDefault(x => x.Physical.Type == t)).FirstOrDefault(x => x != null);

        /// <summary>A router when the list holds one, as StepToolPathGenerator prefers, else an end mill.</summary>
        protected static ToolType MillType(List<ToolDefinition> tools) =>
            tools != null && tools.Any(t => t.Physical.Type == ToolType.Router) ? ToolType.Router : ToolType.Endmill;

        /// <summary>The cuts in order, each reached from the one before by a straight move.</summary>
        protected void AddCuts(IEnumerable<Curve> cuts, ToolDefinition tool)
        {
            toolIDUsed = tool.ToolId;
            foreach (var cut in cuts)
            {
                var last = toolPathCurve.LastOrDefault();
                if (last != null && last.PointAtEnd.DistanceTo(cut.PointAtStart) > EPSILON)
                    Add(new LineCurve(last.PointAtEnd, cut.PointAtStart), ToolPathType.Move);
                Add(cut, ToolPathType.LineCut);
            }
        }

        private void Add(Curve curve, ToolPathType type)
        {
            toolPathCurve.Add(curve);
            toolPathModels.Add(new ToolPathCurveModel(curve, type, toolIDUsed));
        }

        /// <summary>
        /// Closed loops at every depth pass, from the top down: the loops lie on the bottom and are
        /// lifted along the axis by the depth still left, stepping down by the tool's step-down.
        /// </summary>
        protected static List<Curve> Layers(List<Curve> loops, Vector3d up, double depth, ToolDefinition tool)
        {
            double stepDown = tool.Defaults.StepDown > 0 ? tool.Defaults.StepDown : 6.5;
            int count = Math.Max(1, (int)Math.Ceiling(depth / stepDown - 1e-9));
            var layers = new List<Curve>();
            for (int i = 1; i <= count; i++)
            {
                double lift = depth - Math.Min(i * stepDown, depth);
                foreach (var loop in loops)
                {
                    var copy = loop.DuplicateCurve();
                    copy.Translate(up * lift);
                    layers.Add(copy);
                }
            }
            return layers;
        }

        /// <summary>Planes along the cuts, the approach and lift, turned for the robot; the faces count as machined.</summary>
        protected void Finish(Vector3d toolAxis, IEnumerable<int> faces)
        {
            ToolPathUtility.GeneratePlanesFromToolPathModels(toolPathModels, planeList, toolPathPlaneModels, toolAxis, PlaneInterval);
            ToolPathUtility.AddApproachPaths(planeList, toolPathPlaneModels, toolPathCurve, toolPathModels, homePosition, false);
            ToolPathUtility.OrientPlanesForRobot(homePosition, planeList, toolPathPlaneModels);
            currentProcessedFaces.AddRange(faces.Where(f => f >= 0 && !currentProcessedFaces.Contains(f)));
        }
    }
}
