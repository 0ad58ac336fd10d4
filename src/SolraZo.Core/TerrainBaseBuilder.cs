/*
 * Turns an open terrain surface mesh into a closed solid by adding vertical side walls and a flat
 * base a given thickness below its lowest point. Build finds edges used by only one triangle and
 * chains them into directed boundary loops, keyed by XY position rounded to three decimals. Signed
 * area then sorts these loops into a single outer loop and any number of holes. The walls drop
 * each loop segment to the base plane, and TriangulatePolygonWithHoles bridges the holes into the
 * outer loop so EarClip can fill the base as one polygon. Input that doesn't fit this model ends
 * in a failed proposal carrying a message, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraZo.Core
{
    /// <summary>
    /// Deterministic pure geometry engine for terrain base generation.
    /// Transforms an open-surface terrain mesh into a watertight printable solid.
    /// </summary>
    public static class TerrainBaseBuilder
    {
        /// <summary>
        /// Runs validation, boundary extraction, loop classification and wall and base generation
        /// in that order, returning a failed proposal at the first problem. The combined terrain,
        /// wall and base mesh is passed only when approve is true; otherwise an empty list takes
        /// its place.
        /// </summary>
        public static TerrainBaseProposal Build(
            IReadOnlyList<Triangle> terrainTriangles, 
            double thicknessMm, 
            bool approve = false)
        {
            // Keys a point by X and Y only, rounded to three decimals, so nearby vertices collapse
            // to one key and Z is ignored; (1.23456, 2.0, z) gives "1.235,2.000".
            string PKey(Point3 p) => $"{Math.Round(p.X, 3):F3},{Math.Round(p.Y, 3):F3}";
            // Orders the two point keys ordinally so an edge gets the same key whichever way a
            // triangle traverses it, and the two triangles sharing an interior edge land on one
            // entry.
            string EKey(Point3 a, Point3 b)
            {
                var ka = PKey(a);
                var kb = PKey(b);
                return string.CompareOrdinal(ka, kb) < 0 ? ka + "->" + kb : kb + "->" + ka;
            }

            // Shoelace formula over the XY projection, wrapping the last point to the first; the
            // counter-clockwise unit square (0,0),(1,0),(1,1),(0,1) gives 0.5 * 2 = 1.
            double SignedArea(IReadOnlyList<Point3> pts)
            {
                var a = 0.0;
                for (var i = 0; i < pts.Count; i++)
                {
                    var p1 = pts[i];
                    var p2 = pts[(i + 1) % pts.Count];
                    a += p1.X * p2.Y - p2.X * p1.Y;
                }
                return a * 0.5;
            }

            if (terrainTriangles == null || terrainTriangles.Count == 0)
                return new TerrainBaseProposal(false, "No terrain geometry provided.", thicknessMm, 0.0, 0.0, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);
            if (!double.IsFinite(thicknessMm) || thicknessMm <= 0.0)
                return new TerrainBaseProposal(false, "Base thickness must be greater than zero.", thicknessMm, 0.0, 0.0, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);

            // The lowest terrain point, and the base Z below it
            var minZ = double.MaxValue;
            foreach (var t in terrainTriangles)
            {
                minZ = Math.Min(minZ, Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
            }
            // A lowest vertex at Z = 12.5 with a 3 mm thickness puts the base plane at Z = 9.5.
            var baseZ = minZ - thicknessMm;

            // Edge adjacency and boundary edges
            var edgeCounts = new Dictionary<string, (int count, Point3 start, Point3 end)>();
            // Counts the triangle sides on each undirected edge key; a count of 1 marks a
            // perimeter edge, 2 an interior edge shared by two triangles.
            foreach (var t in terrainTriangles)
            {
                var pts = new[] { t.A, t.B, t.C };
                for (var i = 0; i < 3; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % 3];
                    var k = EKey(a, b);
                    if (edgeCounts.TryGetValue(k, out var info))
                        edgeCounts[k] = (info.count + 1, a, b);
                    else
                        edgeCounts[k] = (1, a, b);
                }
            }

            var boundaryEdges = new List<(Point3 start, Point3 end)>();
            // Keeps each boundary edge in the direction its own triangle walks it, which the loop
            // walk and the signed-area test below depend on.
            foreach (var t in terrainTriangles)
            {
                var pts = new[] { t.A, t.B, t.C };
                for (var i = 0; i < 3; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % 3];
                    var k = EKey(a, b);
                    if (edgeCounts[k].count == 1)
                        boundaryEdges.Add((a, b));
                }
            }

            if (boundaryEdges.Count < 3)
                return new TerrainBaseProposal(false, "Terrain has no closed perimeter boundary.", thicknessMm, minZ, baseZ, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);

            // Boundary loops, with ambiguity and manifold checks
            var adjacency = new Dictionary<string, (Point3 start, Point3 end)>();
            var inDegree = new Dictionary<string, int>();

            // Each boundary vertex may start at most one edge and end at most one. With both
            // limits in place the directed boundary edges form simple chains and cycles, so the
            // walk below never has to choose between edges.
            foreach (var edge in boundaryEdges)
            {
                var sk = PKey(edge.start);
                var ek = PKey(edge.end);

                if (adjacency.ContainsKey(sk))
                    return new TerrainBaseProposal(false, "Ambiguous or branching terrain boundary: vertex has multiple boundary edges.", thicknessMm, minZ, baseZ, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);

                adjacency[sk] = edge;
                inDegree[ek] = inDegree.GetValueOrDefault(ek, 0) + 1;
                if (inDegree[ek] > 1)
                    return new TerrainBaseProposal(false, "Ambiguous terrain boundary: multiple edges meet at the same point.", thicknessMm, minZ, baseZ, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);
            }

            var visited = new HashSet<string>();
            var loops = new List<List<Point3>>();

            // Follows outgoing edges from each unvisited start vertex, collecting edge start
            // points; for A→B, B→C, C→A starting at A it adds A, B, C and stops when the key is A
            // again.
            foreach (var startKey in adjacency.Keys)
            {
                if (visited.Contains(startKey)) continue;
                var currentLoop = new List<Point3>();
                var currentKey = startKey;
                var isClosed = false;

                do
                {
                    // A vertex with no outgoing edge ends an open chain, so the loop stays
                    // unclosed and the check below rejects the whole build.
                    if (!adjacency.TryGetValue(currentKey, out var edge)) break;
                    if (visited.Contains(currentKey))
                    {
                        if (currentKey == startKey) { isClosed = true; break; }
                        break;
                    }
                    visited.Add(currentKey);
                    currentLoop.Add(edge.start);
                    currentKey = PKey(edge.end);
                } while (currentKey != startKey);
                
                if (currentKey == startKey) isClosed = true;

                if (!isClosed || currentLoop.Count < 3)
                    return new TerrainBaseProposal(false, "Open or incomplete terrain boundary loop detected.", thicknessMm, minZ, baseZ, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);
                
                loops.Add(currentLoop);
            }

            if (loops.Count == 0)
                return new TerrainBaseProposal(false, "No valid closed boundary loops found.", thicknessMm, minZ, baseZ, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);

            // Outer and hole loops; ambiguous topologies are rejected
            var outerLoops = new List<List<Point3>>();
            var holeLoops = new List<List<Point3>>();

            foreach (var loop in loops)
            {
                // With consistently wound triangles, outer and hole perimeters run in opposite
                // directions, so the area's sign separates them; loops within 1e-5 of zero area
                // have no usable orientation.
                var area = SignedArea(loop);
                if (Math.Abs(area) < 1e-5)
                    return new TerrainBaseProposal(false, "Degenerate terrain boundary loop with zero area.", thicknessMm, minZ, baseZ, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);
                if (area > 0.0)
                    outerLoops.Add(loop);
                else
                    holeLoops.Add(loop);
            }

            // Exactly one positive loop is accepted because the base fill works on a single outer
            // polygon; every negative loop becomes a hole inside it.
            if (outerLoops.Count != 1)
            {
                return new TerrainBaseProposal(false, outerLoops.Count == 0 ? "No outer boundary loop detected." : "Multiple disjoint outer boundary loops are ambiguous.", thicknessMm, minZ, baseZ, false, 0, 0, Array.Empty<Triangle>(), Array.Empty<Triangle>(), Array.Empty<Triangle>(), false);
            }

            var finalOuter = outerLoops[0];
            var totalBasePerimeterVertices = finalOuter.Count + holeLoops.Sum(h => h.Count);

            // Vertical side walls, two triangles per quad
            var sideWalls = new List<Triangle>();
            // Two triangles per loop segment join its top points to the same XY at baseZ, wrapping
            // the last vertex to the first so the wall closes.
            void AddWalls(IReadOnlyList<Point3> pts)
            {
                for (var i = 0; i < pts.Count; i++)
                {
                    var p1 = pts[i];
                    var p2 = pts[(i + 1) % pts.Count];
                    var p1Base = new Point3(p1.X, p1.Y, baseZ);
                    var p2Base = new Point3(p2.X, p2.Y, baseZ);
                    // Each wall segment becomes a quad split along the p1 to p2Base diagonal. Its
                    // top edge runs against the loop, opposite the terrain edge it meets, so outer
                    // walls and hole walls face opposite ways.
                    sideWalls.Add(new Triangle(p1, p2Base, p2));
                    sideWalls.Add(new Triangle(p1, p1Base, p2Base));
                }
            }

            AddWalls(finalOuter);
            foreach (var h in holeLoops) AddWalls(h);

            // The flat base, triangulated around its holes
            var baseCaps = TriangulatePolygonWithHoles(finalOuter, holeLoops, baseZ);

            var finalTriangles = new List<Triangle>(terrainTriangles.Count + sideWalls.Count + baseCaps.Count);
            finalTriangles.AddRange(terrainTriangles);
            finalTriangles.AddRange(sideWalls);
            finalTriangles.AddRange(baseCaps);

            return new TerrainBaseProposal(
                true,
                null,
                thicknessMm,
                minZ,
                baseZ,
                holeLoops.Count > 0,
                holeLoops.Count,
                totalBasePerimeterVertices,
                sideWalls,
                baseCaps,
                approve ? finalTriangles : new List<Triangle>(),
                approve);
        }

        /// <summary>
        /// Flattens every loop to baseZ in reversed order, so the base winds opposite to the traced
        /// loops. It then cuts the holes into the outer polygon one at a time, giving one vertex
        /// sequence for EarClip.
        /// </summary>
        private static IReadOnlyList<Triangle> TriangulatePolygonWithHoles(List<Point3> outerLoop, List<List<Point3>> holeLoops, double baseZ)
        {
            var polygon = outerLoop.AsEnumerable().Reverse().Select(p => new Point3(p.X, p.Y, baseZ)).ToList();
            var holes = holeLoops.Select(h => h.AsEnumerable().Reverse().Select(p => new Point3(p.X, p.Y, baseZ)).ToList()).ToList();

            if (holes.Count == 0)
                return EarClip(polygon);

            var mergedPoly = new List<Point3>(polygon);
            foreach (var hole in holes)
            {
                // The hole vertex with the largest X is its bridge end; on a tie the first found
                // is kept.
                var maxXIdx = 0;
                var maxX = double.MinValue;
                for (var i = 0; i < hole.Count; i++)
                {
                    if (hole[i].X > maxX) { maxX = hole[i].X; maxXIdx = i; }
                }

                // The bridge goes to the nearest vertex by squared XY distance, which may belong
                // to a hole merged earlier.
                var bestOuterIdx = 0;
                var minDist = double.MaxValue;
                var hPt = hole[maxXIdx];
                for (var i = 0; i < mergedPoly.Count; i++)
                {
                    var p = mergedPoly[i];
                    var d = (p.X - hPt.X) * (p.X - hPt.X) + (p.Y - hPt.Y) * (p.Y - hPt.Y);
                    if (d < minDist) { minDist = d; bestOuterIdx = i; }
                }

                // Inserts the whole hole after the chosen vertex and repeats both bridge ends.
                // Polygon [A,B,C,D] with B chosen and hole [h0,h1,h2] bridged at h2 gives
                // [A,B,h2,h0,h1,h2,B,C,D].
                var newPoly = new List<Point3>();
                for (var i = 0; i <= bestOuterIdx; i++) newPoly.Add(mergedPoly[i]);
                for (var i = 0; i < hole.Count; i++) newPoly.Add(hole[(maxXIdx + i) % hole.Count]);
                newPoly.Add(hole[maxXIdx]);
                for (var i = bestOuterIdx; i < mergedPoly.Count; i++) newPoly.Add(mergedPoly[i]);
                
                mergedPoly = newPoly;
            }

            return EarClip(mergedPoly);
        }

        /// <summary>
        /// Clips one ear per pass and rescans from index 0. An ear is a vertex whose triangle with
        /// its neighbours turns the expected way and holds no other vertex. When no ear is found,
        /// or three vertices remain, what is left is fanned from its first vertex.
        /// </summary>
        private static IReadOnlyList<Triangle> EarClip(List<Point3> polygon)
        {
            var raw = new List<Triangle>();
            var V = new List<Point3>(polygon);
            // Caps the outer loop at n squared plus 100 passes so it always ends.
            var safety = V.Count * V.Count + 100;
            var iter = 0;

            while (V.Count > 3 && iter++ < safety)
            {
                var earFound = false;
                for (var i = 0; i < V.Count; i++)
                {
                    var prev = V[(i - 1 + V.Count) % V.Count];
                    var curr = V[i];
                    var next = V[(i + 1) % V.Count];

                    // Z of the cross product of the incoming and outgoing edges; a positive value
                    // is a left turn, which in the reversed, clockwise base polygon marks a reflex
                    // vertex. Collinear vertices (zero) still qualify.
                    double crossZ = (curr.X - prev.X) * (next.Y - curr.Y) - (curr.Y - prev.Y) * (next.X - curr.X);
                    if (crossZ > 0) continue;

                    // PointInTriangle2D counts points on an edge as inside, so any other vertex
                    // touching the candidate triangle blocks it.
                    bool insideOther = false;
                    for (var j = 0; j < V.Count; j++)
                    {
                        if (j == i || j == (i - 1 + V.Count) % V.Count || j == (i + 1) % V.Count) continue;
                        if (PointInTriangle2D(V[j], prev, curr, next))
                        {
                            insideOther = true;
                            break;
                        }
                    }

                    if (!insideOther)
                    {
                        raw.Add(new Triangle(prev, curr, next));
                        V.RemoveAt(i);
                        earFound = true;
                        break;
                    }
                }
                if (!earFound) break;
            }

            // For a square, one ear is clipped and three vertices remain, so the fan adds the last
            // triangle; with fewer than three nothing is added.
            if (V.Count >= 3)
            {
                var root = V[0];
                for (var i = 1; i < V.Count - 1; i++)
                {
                    raw.Add(new Triangle(root, V[i], V[i + 1]));
                }
            }

            return raw;
        }

        /// <summary>
        /// A point is inside or on the triangle when the three edge tests never disagree in sign;
        /// zeros from points on an edge don't count as either sign.
        /// </summary>
        private static bool PointInTriangle2D(Point3 pt, Point3 v1, Point3 v2, Point3 v3)
        {
            var d1 = Sign(pt, v1, v2);
            var d2 = Sign(pt, v2, v3);
            var d3 = Sign(pt, v3, v1);
            var hasNegative = (d1 < 0) || (d2 < 0) || (d3 < 0);
            var hasPositive = (d1 > 0) || (d2 > 0) || (d3 > 0);
            return !(hasNegative && hasPositive);
        }

        /// <summary>
        /// Cross product of p1−p3 and p2−p3 in XY, whose sign tells which side of the line through
        /// p2 and p3 the point p1 lies on.
        /// </summary>
        private static double Sign(Point3 p1, Point3 p2, Point3 p3) => (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
    }
}
