/*
 * Holds a machining pocket built from a Brep's faces and classifies it from those faces. Callers
 * fill the face lists, the parent face and the rim curve (PocketEdgeLoopCurve), then call
 * DetermineProperties. That method runs the private classifiers in a fixed order. A step pocket
 * that has no base face first gets one picked by normal angle. After that, the shape, type,
 * base-shape and axis steps each run only while their target still holds its default and BaseFaces
 * is non-empty. The classifiers read BaseFaces[0] and the first Brep face inside it, mostly
 * through its outer loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Grasshopper.Kernel;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// Most properties are plain inputs. Only PocketType, PocketShape, PocketBaseShape, PocketAxis,
    /// BaseFaceCurve and OffsetedBaseFaceCurve are written by the class itself, plus the three face
    /// lists when a step pocket's base is chosen.
    /// </summary>
    public class PocketFeature : IFeatureBase, ICloneable
    {
        public int Index { get; set; }
        public List<int> FaceIndices { get; set; } = new List<int>();
        public FeatureType FeatureType { get; set; } = FeatureType.Pocket;
        public PocketType PocketType { get; set; }
        public PocketBaseShape PocketBaseShape { get; set; }
        public PocketShape PocketShape { get; set; }
        public List<List<bool>> BaseFaceInnerLoopIsConcave { get; set; } = new List<List<bool>>();
        public List<Brep> BaseFaces { get; set; } = new List<Brep>();
        public List<int> BaseFacesIndices { get; set; } = new List<int>();
        public List<Brep> OtherFaces { get; set; } = new List<Brep>();
        public List<int> OtherFacesIndices { get; set; } = new List<int>();
        public List<Brep> AllFaces { get; set; } = new List<Brep>();
        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;
        public List<int> ConnectedGeometryIndices { get; set; } = new List<int>();
        public bool HasIsland { get; set; } = false;
        public double maxDepth { get; set; } = 0.0;
        public int ParentFaceIndex { get; set; } = -1;
        public Brep ParentFace { get; set; }= null;
        public List<int> PocketEdgeLoopIndices= new List<int>();
        public Curve PocketEdgeLoopCurve { get; set; } = null;
        /// <summary>
        /// Vector3d.Unset means "not computed yet". DetermineProperties derives the axis only while
        /// the value still equals Unset.
        /// </summary>
        public Vector3d PocketAxis { get; set; } = Vector3d.Unset;
        public Curve BaseFaceCurve { get; set; } = null;
        public Curve OffsetedBaseFaceCurve { get; set; } = null;

        public PocketFeature() { }

        /// <summary>
        /// Each Brep list is duplicated on its own, so a face that the source holds in both
        /// BaseFaces and AllFaces becomes two distinct objects in the copy. Reference lookups such
        /// as AllFaces.Remove then no longer match across the copied lists. Null entries stay null.
        /// </summary>
        public PocketFeature(PocketFeature other)
        {
            Index = other.Index;
            FaceIndices = new List<int>(other.FaceIndices);
            FeatureType = other.FeatureType;
            PocketType = other.PocketType;
            PocketBaseShape = other.PocketBaseShape;
            PocketShape = other.PocketShape;
            PocketEdgeLoopIndices = new List<int>(other.PocketEdgeLoopIndices);
            PocketAxis = other.PocketAxis;
            // BaseFaceCurve is assigned by reference, so source and copy share one curve object.
            // PocketEdgeLoopCurve and OffsetedBaseFaceCurve are duplicated.
            BaseFaceCurve = other.BaseFaceCurve;
            BaseFaces = new List<Brep>();
            foreach (var brep in other.BaseFaces)
            {
                BaseFaces.Add(brep?.DuplicateBrep());
            }
            BaseFacesIndices = new List<int>(other.BaseFacesIndices);
            OtherFaces = new List<Brep>();
            foreach (var brep in other.OtherFaces)
            {
                OtherFaces.Add(brep?.DuplicateBrep());
            }
            OtherFacesIndices = new List<int>(other.OtherFacesIndices);
            AllFaces = new List<Brep>();
            foreach (var brep in other.AllFaces)
            {
                AllFaces.Add(brep?.DuplicateBrep());
            }
            BoundingBox = other.BoundingBox;
            ConnectedGeometryIndices = new List<int>(other.ConnectedGeometryIndices);
            HasIsland = other.HasIsland;
            maxDepth = other.maxDepth;
            ParentFaceIndex = other.ParentFaceIndex;
            ParentFace = other.ParentFace?.DuplicateBrep();
            PocketEdgeLoopCurve = other.PocketEdgeLoopCurve?.DuplicateCurve();
            OffsetedBaseFaceCurve = other.OffsetedBaseFaceCurve?.DuplicateCurve();
            // Each inner list is copied, so the concavity flags of one loop can change without
            // touching the source.
            BaseFaceInnerLoopIsConcave = new List<List<bool>>();
            foreach (var loop in other.BaseFaceInnerLoopIsConcave)
            {
                BaseFaceInnerLoopIsConcave.Add(new List<bool>(loop));
            }
        }

        /// <summary>
        /// Creates a deep copy of this PocketFeature
        /// </summary>
        public object Clone()
        {
            return new PocketFeature(this);
        }

        /// <summary>
        /// The order matters. The step-pocket base search runs first because every later step needs
        /// a non-empty BaseFaces. Each step is gated on its target still holding its default, so a
        /// second call leaves earlier results alone. PocketType is re-derived only while it is
        /// "other".
        /// </summary>
        public void DetermineProperties()
        {
            RhinoApp.WriteLine($"Determine Properties for pocket");
            RhinoApp.WriteLine($"{PocketType}");
            RhinoApp.WriteLine($"{BaseFaces.Count}");
            RhinoApp.WriteLine($"{AllFaces.Count}");
            RhinoApp.WriteLine($"{ParentFaceIndex}");
            RhinoApp.WriteLine($"{ParentFace}");
            // The parent face serves as the reference normal, so a step pocket without one keeps
            // an empty BaseFaces and skips every later step.
            if(PocketType==PocketType.step && BaseFaces.Count==0 && AllFaces.Count>0 && ParentFace!=null)
            {
                RhinoApp.WriteLine($"Determine Properties for step pocket");
                FindBaseFaceByNormalAngleForStepPocket();
            }
            if (PocketShape == PocketShape.None && BaseFaces.Count > 0)
            {
                DeterminePocketShape();
            }
            
            if (PocketType == PocketType.other && BaseFaces.Count > 0 && OtherFaces.Count > 0)
            {
                DeterminePocketType();
            }
            if (PocketBaseShape == PocketBaseShape.Other && BaseFaces.Count > 0)
            {
                DeterminePocketBaseShape();
            }
            if (PocketAxis == Vector3d.Unset && BaseFaces.Count > 0 && PocketEdgeLoopCurve!=null)
            {
                DeterminePocketAxis();
            }
        }

        /// <summary>
        /// Picks from AllFaces the face whose normal is closest to parallel with the parent face's
        /// normal and makes it the base. It goes into BaseFaces, the remaining faces are appended
        /// to OtherFaces, and AllFaces is rebuilt with the base first. Nothing changes if the
        /// parent normal is invalid or no face has a valid normal.
        /// </summary>
        private void FindBaseFaceByNormalAngleForStepPocket()
        {
            RhinoApp.WriteLine("Finding Base Face For Step Pocket");
            Vector3d parentNormal=GeometryCalculations.GetFaceNormal(ParentFace);
            if(!parentNormal.IsValid)
            {
                return;
            }
            RhinoApp.WriteLine("Finding Base Face For Step Pocket 1");
            Brep bestCandidate = null;
            double minAngle = double.MaxValue;
            foreach(Brep face in AllFaces)
            {
                if(face == null || face.Faces.Count==0)
                {
                    RhinoApp.WriteLine("Finding Base Face For Step Pocket 2: No wall faces");
                    continue;
                }
                Vector3d faceNormal=GeometryCalculations.GetFaceNormal(face);
                if(!faceNormal.IsValid)
                {
                    RhinoApp.WriteLine("Finding Base Face For Step Pocket 2: Invalid wall normal");
                    continue;
                }
                // Abs makes opposite-facing normals count as parallel, and Min clamps rounding
                // above 1 so Acos stays defined. For example, a dot of -0.98 becomes 0.98, which
                // gives about 0.2 rad.
                double angle=Math.Acos(Math.Min(Math.Abs(Vector3d.Multiply(parentNormal,faceNormal)),1.0));
                // The strict comparison keeps the earliest face when two angles tie.
                if(angle < minAngle)
                {
                    minAngle=angle;
                    bestCandidate=face;
                }

            }
            if(bestCandidate != null)
            {
                RhinoApp.WriteLine("Finding Base Face For Step Pocket 2: Best Candidate exists");
                BaseFaces.Add(bestCandidate);
                AllFaces.Remove(bestCandidate);
                // AddRange appends to whatever OtherFaces already held, and all of it is then
                // copied into the rebuilt AllFaces after the base.
                OtherFaces.AddRange(AllFaces);
                AllFaces.Clear();
                AllFaces.Add(bestCandidate);
                AllFaces.AddRange(OtherFaces);
            }
        }

        /// <summary>
        /// If every valid wall normal is nearly perpendicular to the base normal, the pocket is
        /// straight. Otherwise the enclosed area of the base outline is compared with that of the
        /// rim. Null faces and faces with invalid normals are skipped and never break the straight
        /// test.
        /// </summary>
        private void DeterminePocketType()
        {
            if (BaseFaces.Count == 0 || OtherFaces.Count == 0)
                return;

            Vector3d baseFaceNormal = GeometryCalculations.GetFaceNormal(BaseFaces[0]);
            if (!baseFaceNormal.IsValid)
                return;

            // Tolerancia para determinar paralelismo (0.1 radianes ≈ 5.7 grados)
            double parallelTolerance = 0.1;
            bool allParallel = true;

            foreach (var otherFace in OtherFaces)
            {
                if (otherFace == null || otherFace.Faces.Count == 0)
                    continue;

                Vector3d otherFaceNormal = GeometryCalculations.GetFaceNormal(otherFace);
                if (!otherFaceNormal.IsValid)
                    continue;

                // Calcular el producto punto (coseno del ángulo entre vectores)
                double dotProduct = Math.Abs(Vector3d.Multiply(baseFaceNormal, otherFaceNormal));

                // Si el producto punto es cercano a 0, los vectores son perpendiculares
                // Esto indica una pared vertical
                if (dotProduct > parallelTolerance)
                {
                    allParallel = false;
                    break;
                }
            }

            // Si todas las caras otras son paralelas (sus normales son perpendiculares),
            // entonces es un bolsillo PARALELO a los ejes
            if (allParallel)
            {
                PocketType = PocketType.straight;
                return;
            }

            // Si las normales no son paralelas, es un bolsillo angular
            // Necesitamos distinguir entre conical e inclinado
            // En un bolsillo conical, las superficies internas convergen/divergen
            // En un bolsillo inclinado, la rampa es con un ángulo fijo constante

            // Analizar la relación entre el tamaño de la cara base y la cara borde
            double baseFaceArea = GetBaseFaceOuterLoopArea();
            // A null or open rim curve gives 0 here, so the type is set back to "other".
            double topFaceArea = GetPocketEdgeLoopArea();

            if (baseFaceArea <= 0 || topFaceArea <= 0)
            {
                PocketType = PocketType.other;
                return;
            }

            // Tolerance para determinar si son equal area (threshold del 5%)
            double areaTolerance = 0.05;
            // Dividing min by max makes the result independent of which end is larger. A base of
            // 95 with a rim of 100 gives 0.95 and counts as inclined. A base of 50 with a rim of
            // 100 gives 0.5 and counts as tapered.
            double areaRatio = Math.Min(baseFaceArea, topFaceArea) / Math.Max(baseFaceArea, topFaceArea);

            // Si las caras tienen aproximadamente el mismo área, significa rampa uniforme
            // entonces es INCLINADA
            if (areaRatio >= (1.0 - areaTolerance))
            {
                PocketType = PocketType.inclined;
                return;
            }

            // Si las caras tienen áreas significativamente diferentes
            // es un TAPERED (las caras convergen o divergen)
            PocketType = PocketType.tapered;
        }

        /// <summary>
        /// Returns the area enclosed by the outer loop curve of the first face in the first base
        /// Brep, not the surface area of the face. Only the first outer loop found is used. A
        /// missing, null or open loop curve, or a failed Compute, exits through break and returns
        /// 0.
        /// </summary>
        private double GetBaseFaceOuterLoopArea()
        {
            if (BaseFaces.Count == 0)
                return 0.0;

            Brep baseFace = BaseFaces[0];
            if (baseFace == null || baseFace.Faces.Count == 0)
                return 0.0;

            // Buscar el OuterLoop de la primera cara base
            foreach (BrepLoop loop in baseFace.Faces[0].Loops)
            {
                if (loop.LoopType == BrepLoopType.Outer)
                {
                    Curve loopCurve = loop.To3dCurve();
                    if (loopCurve == null || !loopCurve.IsClosed)
                        break;

                    AreaMassProperties massProps = AreaMassProperties.Compute(loopCurve);
                    if (massProps == null)
                        break;

                    return massProps.Area;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Returns the area enclosed by the rim curve, or 0 when the curve is null, open, or
        /// Compute returns null.
        /// </summary>
        private double GetPocketEdgeLoopArea()
        {
            if (PocketEdgeLoopCurve == null || !PocketEdgeLoopCurve.IsClosed)
                return 0.0;

            AreaMassProperties massProps = AreaMassProperties.Compute(PocketEdgeLoopCurve);
            if (massProps == null)
                return 0.0;

            return massProps.Area;
        }

        /// <summary>
        /// Sets Flat when the first face of the first base Brep is planar and Other otherwise.
        /// DetermineProperties calls this only while the value is Other, so Flat is never
        /// revisited.
        /// </summary>
        private void DeterminePocketBaseShape()
        {
            if (BaseFaces.Count == 0)
                return;

            Brep baseFaceBrep = BaseFaces[0];
            if (baseFaceBrep == null || baseFaceBrep.Faces.Count == 0)
                return;

            // Obtener la primera cara del Brep de la BaseFace
            BrepFace baseFace = baseFaceBrep.Faces[0];

            // Verificar si la superficie es plana
            // La mayoría de las geometrías B-rep de superficies son nurbs surfaces que son posiblemente planas
            if (baseFace.IsPlanar())
            {
                PocketBaseShape = PocketBaseShape.Flat;
                return;
            }

            // Si no es plana, es "other"
            PocketBaseShape = PocketBaseShape.Other;
        }

        /// <summary>
        /// Classifies the outline from the edges behind the outer loop's trims on the first base
        /// face. PocketShape stays unchanged when there is no base face, no outer loop, or no
        /// trims.
        /// </summary>
        private void DeterminePocketShape()
        {
            if (BaseFaces.Count == 0)
            {
                return;
            }

            Brep baseFaceBrep = BaseFaces[0];

            if (baseFaceBrep == null || baseFaceBrep.Faces.Count == 0)
            {
                return;

            }

            BrepFace baseFace = baseFaceBrep.Faces[0];

            BrepLoop baseFaceOuterLoop = null;

            foreach (BrepLoop loop in baseFace.Loops)
            {
                if (loop.LoopType == BrepLoopType.Outer)
                {
                    baseFaceOuterLoop = loop;
                    break;
                }

            }

            if (baseFaceOuterLoop == null)
            {
                return;
            }

            BrepTrimList trims = baseFaceOuterLoop.Trims;
            if (trims.Count == 0)
            {
                return;
            }

            // A single trim means one edge closes the whole outline. A circle gives Circular, and
            // any other curve gives FreeForm.
            if (trims.Count == 1)
            {
                BrepEdge edge = baseFaceBrep.Edges[trims[0].Edge.EdgeIndex];

                if (edge.TryGetCircle(out Circle circle))
                {
                    PocketShape = PocketShape.Circular;
                    return;
                }

                edge.TryGetEllipse(out Ellipse ellipse);
                PocketShape = PocketShape.FreeForm;
                return;
            }

            int lineCount = 0;
            bool hasFreeForm = false;
            bool hasCurved = false;
            // Each edge is counted once, as a line, as curved (circle or arc), or as free-form.
            // Trims without an edge are ignored.
            foreach (BrepTrim trim in trims)
            {
                if (trim.Edge != null)
                {
                    BrepEdge edge = baseFaceBrep.Edges[trim.Edge.EdgeIndex];

                    if (edge.IsLinear())
                    {
                        lineCount++;
                    }
                    else if (edge.TryGetCircle(out Circle circle))
                    {
                        hasCurved = true;
                    }
                    else if (edge.TryGetArc(out Arc arc))
                    {
                        hasCurved = true;
                    }
                    else
                    {
                        hasFreeForm = true;
                    }
                }
            }

            // Precedence is: any free-form edge gives FreeForm. Curves alone give Circular. Curves
            // mixed with lines give FreeForm, for example a slot outline of 2 lines and 2 arcs.
            // Exactly 4 lines give Rectangular. 3 or 5 and more lines give Polygon. Fewer than 3
            // lines give Other.
            if (hasFreeForm)
            {
                PocketShape = PocketShape.FreeForm;
                return;
            }

            if (hasCurved && lineCount == 0)
            {
                PocketShape = PocketShape.Circular;
                return;

            }
            else if (hasCurved && lineCount > 0)
            {
                PocketShape = PocketShape.FreeForm;
                return;
            }

            // Only the count of line edges is checked, not angles or lengths, so any four-line
            // outline is Rectangular.
            if (lineCount == 4)
            {
                PocketShape = PocketShape.Rectangular;
                return;
            }
            else if (lineCount >= 3)
            {
                PocketShape = PocketShape.Polygon;
                return;

            }
            PocketShape = PocketShape.Other;
            return;
        }

        /// <summary>
        /// Sets PocketAxis to the unit vector from the rim curve's centroid to the base face's
        /// centroid, pointing into the pocket. It also stores the base outer loop and a copy of it
        /// shifted by the centroid offset.
        /// </summary>
        private void DeterminePocketAxis()
        {
            if (BaseFaces == null || BaseFaces.Count == 0)
                return;

            if (PocketEdgeLoopCurve == null)
                return;


            AreaMassProperties topProps = AreaMassProperties.Compute(PocketEdgeLoopCurve);
            if (topProps == null)
                return;

            Point3d topCentroid = topProps.Centroid;

            AreaMassProperties baseProps = AreaMassProperties.Compute(BaseFaces[0]);
            if (baseProps == null)
                return;

            // Example: a rim centroid of (0,0,10) and a base centroid of (0,0,0) give diff
            // (0,0,-10) and an axis of (0,0,-1).
            Vector3d diff = baseProps.Centroid - topCentroid;
            // Coincident centroids leave PocketAxis Unset and store no curves. The later early
            // returns leave the axis set but the curves unchanged.
            if (diff.IsZero)
                return;

            Vector3d axis = diff;
            axis.Unitize();
            PocketAxis = axis;

            Brep baseFaceBrep = BaseFaces[0];
            if (baseFaceBrep == null || baseFaceBrep.Faces.Count == 0)
                return;

            Curve outerLoop = baseFaceBrep.Faces[0].OuterLoop?.To3dCurve();
            if (outerLoop == null)
                return;

            BaseFaceCurve = outerLoop;

            // Translating by -diff moves the base outline by the offset between the two centroids,
            // back toward the rim. In the example it rises 10 units in Z. For an inclined pocket
            // it also moves sideways.
            Transform translation = Transform.Translation(-diff);
            Curve offsetedLoop = outerLoop.DuplicateCurve();
            offsetedLoop.Transform(translation);
            OffsetedBaseFaceCurve = offsetedLoop;
        }
    }
}
