using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino;

namespace cyrolor.FeatureEngine
{
    /// <summary>
    /// Feature record for a step. DetermineProperties picks one or more base faces and pairs each
    /// with all the remaining faces as its walls.
    /// </summary>
    public class StepFeature : IFeatureBase, ICloneable
    {
        public int Index { get; set; }

        public List<int> FaceIndices { get; set; } = new List<int>();

        public FeatureType FeatureType { get; set; } = FeatureType.Step;

        public StepType StepType { get; set; } = StepType.None;

        public Brep BaseFace { get; set; }

        public int BaseFaceIndex { get; set; } = -1;

        public List<Brep> WallFaces { get; set; } = new List<Brep>();

        public List<int> WallFacesIndices { get; set; } = new List<int>();

        /// <summary>
        /// Keyed by reference, so keys are the exact face objects taken from AllFaces.
        /// </summary>
        public Dictionary<Brep, List<Brep>> BaseAndWallFacesPair { get; set; } = new Dictionary<Brep, List<Brep>>();

        public Dictionary<int, List<int>> BaseAndWallFacesPairIndices { get; set; } = new Dictionary<int, List<int>>();

        public Dictionary<int, FaceAccessVector> BaseAccessVectors { get; set; } = new Dictionary<int, FaceAccessVector>();

        public List<int> WallAdjacentFaceIndices { get; set; } = new List<int>();

        public List<Brep> AllFaces { get; set; } = new List<Brep>();

        public Brep FullBrep { get; set; } = null;

        public BoundingBox BoundingBox { get; set; } = BoundingBox.Empty;

        public List<int> ConnectedGeometryIndices { get; set; } = new List<int>();

        /// <summary>
        /// Conjunto de índices de caras candidatas a base detectadas por eje dominante Z.
        /// </summary>
        public HashSet<int> BaseFaceCandidateIndices { get; set; } = new HashSet<int>();

        /// <summary>
        /// Diccionario para contar cuántas caras perpendiculares está conectada cada base face
        /// Key: componentIndex de la base face, Value: número de conexiones perpendiculares
        /// </summary>
        public Dictionary<int, int> FaceConnectionCounts { get; set; } = new Dictionary<int, int>();

        public StepFeature() { }

        public StepFeature(StepFeature other)
        {
            // Each face is copied once, so a face the source holds in several places (AllFaces,
            // the base, the walls, the pair keys) is one object in the copy too.
            var copies = new Dictionary<Brep, Brep>();
            Brep Copy(Brep brep) => brep == null ? null : copies.TryGetValue(brep, out var copy) ? copy : copies[brep] = brep.DuplicateBrep();

            Index = other.Index;
            FaceIndices = new List<int>(other.FaceIndices);
            FeatureType = other.FeatureType;
            StepType = other.StepType;

            BaseFace = Copy(other.BaseFace);
            BaseFaceIndex = other.BaseFaceIndex;

            WallFaces = new List<Brep>();
            foreach (var brep in other.WallFaces)
            {
                WallFaces.Add(Copy(brep));
            }
            WallFacesIndices = new List<int>(other.WallFacesIndices);

            BaseAndWallFacesPair = new Dictionary<Brep, List<Brep>>();
            foreach (var kvp in other.BaseAndWallFacesPair)
            {
                var clonedWalls = new List<Brep>();
                foreach (var brep in kvp.Value)
                {
                    clonedWalls.Add(Copy(brep));
                }
                // Keys are the copy's own faces, so a face from the clone's AllFaces finds its
                // walls; a null key throws.
                BaseAndWallFacesPair[Copy(kvp.Key)] = clonedWalls;
            }

            BaseAndWallFacesPairIndices = new Dictionary<int, List<int>>();
            foreach (var kvp in other.BaseAndWallFacesPairIndices)
            {
                BaseAndWallFacesPairIndices[kvp.Key] = new List<int>(kvp.Value);
            }

            BaseAccessVectors = new Dictionary<int, FaceAccessVector>();
            foreach (var kvp in other.BaseAccessVectors)
            {
                BaseAccessVectors[kvp.Key] = new FaceAccessVector
                {
                    AccessVector = kvp.Value.AccessVector,
                    isBidirectional = kvp.Value.isBidirectional
                };
            }

            AllFaces = new List<Brep>();
            foreach (var brep in other.AllFaces)
            {
                AllFaces.Add(Copy(brep));
            }

            FullBrep = other.FullBrep?.DuplicateBrep();
            WallAdjacentFaceIndices = new List<int>(other.WallAdjacentFaceIndices);
            BoundingBox = other.BoundingBox;
            ConnectedGeometryIndices = new List<int>(other.ConnectedGeometryIndices);
            BaseFaceCandidateIndices = new HashSet<int>(other.BaseFaceCandidateIndices);
            FaceConnectionCounts = new Dictionary<int, int>(other.FaceConnectionCounts);
        }

        /// <summary>
        /// Creates a deep copy of this StepFeature
        /// </summary>
        public object Clone()
        {
            return new StepFeature(this);
        }

        /// <summary>
        /// Determina las propiedades de la feature:
        /// - BaseFace: cara candidata con más conexiones a caras ortogonales
        /// - WallFaces: caras ortogonales (paredes verticales)
        /// </summary>
        public void DetermineProperties()
        {
            // Si ya se determinó la BaseFace, no hacer nada
            if (BaseFace != null || AllFaces.Count == 0)
                return;

            foreach (var kvp in FaceConnectionCounts)
            {
                RhinoApp.WriteLine($"  Face {kvp.Key}: {kvp.Value} connections");
            }

            // -------------------------------------------------------------
            // PASO 1: Identificar Caras Candidatas (Horizontales / Eje Z)
            // -------------------------------------------------------------
            List<int> candidateIndices = new List<int>();
            if (BaseFaceCandidateIndices.Count > 0)
            {
                // FaceIndices and AllFaces are parallel lists; i indexes AllFaces, and
                // FaceIndices[i] is that face's component index.
                for (int i = 0; i < FaceIndices.Count && i < AllFaces.Count; i++)
                {
                    if (BaseFaceCandidateIndices.Contains(FaceIndices[i]))
                    {
                        candidateIndices.Add(i); // Añadimos el índice LOCAL de la lista AllFaces
                    }
                }
            }

            // pase de seguridad si la lista de candidatos está vacía o falló la detección por eje
            if (candidateIndices.Count == 0)
            {
                // With three faces and no candidates, the largest face is used. With one or two
                // faces nothing is chosen and no base is set.
                if (AllFaces.Count == 3)
                {
                    double maxArea = 0;
                    int maxAreaIndex = -1;
                    for (int i = 0; i < AllFaces.Count; i++)
                    {
                        double area = AllFaces[i].GetArea();
                        if (area > maxArea)
                        {
                            maxArea = area;
                            maxAreaIndex = i;
                        }
                    }

                    if (maxAreaIndex >= 0)
                    {
                        candidateIndices.Add(maxAreaIndex);
                    }
                }
                else if (AllFaces.Count >= 4)
                {
                    // Para 4 caras: buscar la cara que tiene más conexiones perpendiculares (base face)
                    if (FaceConnectionCounts.Count > 0)
                    {
                        // Encontrar el número máximo de conexiones entre todas las caras candidatas
                        int maxConnections = 0;
                        foreach (var kvp in FaceConnectionCounts)
                        {
                            if (kvp.Value > maxConnections)
                            {
                                maxConnections = kvp.Value;
                            }
                        }

                        // Encontrar índices de FaceIndices cuyas caras tengan ese número máximo de conexiones
                        for (int i = 0; i < FaceIndices.Count; i++)
                        {
                            int faceComponentIndex = FaceIndices[i];
                            if (FaceConnectionCounts.TryGetValue(faceComponentIndex, out int connections) && connections == maxConnections)
                            {
                                candidateIndices.Add(i);
                            }
                        }
                    }
                    else
                    {
                        // Fallback: encontrar la cara con área máxima
                        double maxArea = 0;
                        int maxAreaIndex = -1;
                        for (int i = 0; i < AllFaces.Count; i++)
                        {
                            double area = AllFaces[i].GetArea();
                            if (area > maxArea)
                            {
                                maxArea = area;
                                maxAreaIndex = i;
                            }
                        }

                        if (maxAreaIndex >= 0)
                        {
                            candidateIndices.Add(maxAreaIndex);
                        }
                    }
                }
            }

            // =============================================================
            // PASO 2: Filtrar por número de conexiones (Steps Complejos / Múltiple BaseFace)
            // =============================================================
            List<int> finalBaseFacesIndices = new List<int>();

            // Keeps only the candidates with the highest connection count. Candidates missing from
            // FaceConnectionCounts count as 0, so they are kept only when the maximum is 0.
            if (candidateIndices.Count > 0 && FaceConnectionCounts.Count > 0)
            {
                // Paso A: Encontrar el número máximo de conexiones entre TODAS las candidatas
                int maxConnections = 0;
                foreach (int localIndex in candidateIndices)
                {
                    int componentIndex = FaceIndices[localIndex];
                    if (FaceConnectionCounts.TryGetValue(componentIndex, out int conn) && conn > maxConnections)
                    {
                        maxConnections = conn;
                    }
                }

                // Paso B: Filtrar y guardar TODAS las candidatas que tengan ese número máximo
                foreach (int localIndex in candidateIndices)
                {
                    int componentIndex = FaceIndices[localIndex];
                    if ((FaceConnectionCounts.TryGetValue(componentIndex, out int conn) ? conn : 0) == maxConnections)
                    {
                        finalBaseFacesIndices.Add(localIndex);
                    }
                }
            }
            else
            {
                // Fallback si no hay conexiones calculadas
                finalBaseFacesIndices = candidateIndices;
            }

            // =============================================================
            // PASO 3: Asignar valores a las listas públicas
            // =============================================================
            BaseAndWallFacesPair.Clear();
            BaseAndWallFacesPairIndices.Clear();
            BaseAccessVectors.Clear();

            // --- MANEJO DE MÚLTIPLES BASE FACES ---
            foreach (int bIndex in finalBaseFacesIndices)
            {
                // Each base keeps every other face as a wall, so with several bases the other
                // bases are listed among the walls too.
                Brep bFace = AllFaces[bIndex];
                int bFaceComponentIndex = FaceIndices[bIndex];

                var wallsForThisBase = new List<Brep>();
                var wallsIndicesForThisBase = new List<int>();

                // Todas las caras EXCEPTO la bFace actual son sus paredes
                for (int i = 0; i < AllFaces.Count; i++)
                {
                    if (i != bIndex)
                    {
                        wallsForThisBase.Add(AllFaces[i]);
                        if (i < FaceIndices.Count)
                        {
                            wallsIndicesForThisBase.Add(FaceIndices[i]);
                        }
                    }
                }

                // Calcular el vector de acceso de ESTA base face
                Vector3d baseFaceNormal = GeometryCalculations.GetFaceNormal(bFace);
                // The tool approaches against the base normal, so the normal's orientation decides
                // the access side.
                Vector3d accessVector = -baseFaceNormal;

                FaceAccessVector bAccessVector = new FaceAccessVector
                {
                    AccessVector = accessVector,
                    isBidirectional = false
                };

                // Llenar los diccionarios
                BaseAndWallFacesPair[bFace] = wallsForThisBase;
                BaseAndWallFacesPairIndices[bFaceComponentIndex] = wallsIndicesForThisBase;
                BaseAccessVectors[bFaceComponentIndex] = bAccessVector;
            }

            // Mantener retrocompatibilidad con campos simples tomando la primera base encontrada
            if (finalBaseFacesIndices.Count > 0)
            {
                int firstBaseIdx = finalBaseFacesIndices[0];
                // The single-value fields copy the first base only, and Index is overwritten with
                // that base's component index.
                BaseFace = AllFaces[firstBaseIdx];

                if (firstBaseIdx >= 0 && firstBaseIdx < FaceIndices.Count)
                {
                    BaseFaceIndex = FaceIndices[firstBaseIdx];
                    Index = BaseFaceIndex;
                }

                WallFaces.Clear();
                WallFacesIndices.Clear();

                for (int i = 0; i < AllFaces.Count; i++)
                {
                    if (i != firstBaseIdx)
                    {
                        WallFaces.Add(AllFaces[i]);
                        if (i < FaceIndices.Count)
                        {
                            WallFacesIndices.Add(FaceIndices[i]);
                        }
                    }
                }
            }
        }
    }
}
