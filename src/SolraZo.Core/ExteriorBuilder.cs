/*
 * Builds a printable exterior from envelope meshes and window or door openings on one voxel grid
 * at pitch h. Sources are rasterized as flag 1 and opening boxes as flag 2, and the grid is
 * flood-filled into outdoor cells (4) and enclosed interior cells (8). Openings whose outer side
 * reaches outdoor air get a recess carved to outdoor and their backing thickness checked. The
 * solid cells then become the exterior surface, which is checked for deviation from the sources,
 * lost detail and thin exposed features. Each problem is collected as an issue rather than thrown,
 * apart from cancellation and errors raised by the callees.
 */
namespace SolraZo.Core;

public static class ExteriorBuilder
{
    public static ExteriorResult Build(
        IReadOnlyList<EnvelopeMesh> sources,
        IReadOnlyList<EnvelopeOpening> openings,
        PrintProfile profile,
        ExteriorOptions options,
        Action<string> progress,
        CancellationToken cancel = default)
    {
        profile.Validate();
        double h = options.Pitch(profile);
        Triangle[] envelopeTriangles = [.. sources.SelectMany(s => s.Triangles)];
        // Each opening becomes a closed box mesh tagged with its element id, so it can be
        // rasterized like any source.
        EnvelopeMesh[] openingMeshes = [.. openings.Select(o => new EnvelopeMesh([o.ElementId], ExteriorGeometry.Box(o)))];
        // The grid bounds include the opening boxes, so boxes that stick out past the walls still
        // land inside the grid.
        var grid = new ExteriorGrid(PrintMesh.BoundsOf(envelopeTriangles.Concat(openingMeshes.SelectMany(s => s.Triangles))), h);
        var issues = new List<ExteriorIssue>();

        foreach (var source in sources)
        {
            cancel.ThrowIfCancellationRequested();
            progress("Sampling source " + string.Join(", ", source.SourceIds));
            grid.Rasterize(source.Triangles, 1, progress, cancel);
        }
        // Opening boxes use flag 2. Solid() counts both 1 and 2, so boxes plug wall holes during
        // the fill.
        foreach (var source in openingMeshes)
            grid.Rasterize(source.Triangles, 2, progress, cancel);

        // Fill turns every empty cell reachable from the grid corner into 4 and every other empty
        // cell into 8, one region per enclosed pocket.
        var voids = grid.Fill(progress, cancel);
        int interiorCells = voids.Sum(r => r.Cells);
        if (interiorCells == 0)
            issues.Add(new ExteriorIssue(
                "NoEnclosedInterior",
                Array.Empty<long>(),
                "No enclosed interior was found. Check missing walls, open doors, floor/roof gaps and bottom closure. A bounding mass was not substituted.",
                true));

        var safeOpenings = new List<EnvelopeOpening>();
        foreach (var opening in openings)
        {
            cancel.ThrowIfCancellationRequested();
            if (opening.NeedsReview)
                issues.Add(new ExteriorIssue("OpeningApproximation", [opening.ElementId], opening.Explanation, false));

            // The probe sits two pitches outside the opening centre, and a point past the grid
            // edge also reads as 4. Only openings that face outdoor air are carved; any other
            // opening stays closed by its box.
            var outwardCell = grid.Get(opening.Center + ExteriorGeometry.Multiply(opening.Outward, h*2));
            if (outwardCell == 4)
            {
                safeOpenings.Add(opening);
                var box = PrintMesh.BoundsOf(ExteriorGeometry.Box(opening with
                    { SealDepth = Math.Max(opening.SealDepth, options.RecessDepthMm) }));
                // The cell range is the box padded by one cell on each side, and the loops clamp
                // it to the grid.
                var low = grid.At(new Point3(box.MinX - h, box.MinY - h, box.MinZ - h));
                var high = grid.At(new Point3(box.MaxX + h, box.MaxY + h, box.MaxZ + h));
                int carved = 0;
                for (int z = Math.Max(0, low.z); z <= Math.Min(grid.Z - 1, high.z); z++)
                    for (int y = Math.Max(0, low.y); y <= Math.Min(grid.Y - 1, high.y); y++)
                        for (int x = Math.Max(0, low.x); x <= Math.Min(grid.X - 1, high.x); x++)
                        {
                            var p = grid.Center(x, y, z);
                            // Carving replaces the whole cell byte with 4, which drops the solid
                            // flags so the recess counts as outdoor in every later test.
                            if (opening.Contains(p, 0, options.RecessDepthMm, 0) && ExteriorGrid.Solid(grid.Get(x, y, z)))
                            {
                                grid.Cells[grid.Index(x, y, z)] = 4;
                                carved++;
                            }
                        }
                // The recess backing must be supported at the minimum printable wall thickness.
                bool recessBackingOk = true;
                // The sampling stays one pitch inside each edge. Example: with recess 2, MinWall 1
                // and h 0.25, it probes depths 2.25, 2.5 and 2.75, and any one that is not solid
                // fails the check.
                for (double u=-opening.Width/2+h;u<opening.Width/2-h&&recessBackingOk;u+=h)
                    for (double v=-opening.Height/2+h;v<opening.Height/2-h&&recessBackingOk;v+=h)
                    {
                        var p0=opening.Center+ExteriorGeometry.Multiply(opening.Right,u)+ExteriorGeometry.Multiply(opening.Up,v);
                        for(double depth=options.RecessDepthMm+h;depth<options.RecessDepthMm+profile.MinWall;depth+=h)
                            if(!ExteriorGrid.Solid(grid.Get(p0-ExteriorGeometry.Multiply(opening.Outward,depth))))
                            {recessBackingOk=false;break;}
                    }
                if(!recessBackingOk)
                    issues.Add(new(
                        "ThinRecessBacking",[opening.ElementId],
                        "Recess backing does not meet the minimum thickness. Reduce recess depth or repair the enclosure; no outward frame was added.",true));
                // Example: with h = 0.5, an opening narrower or lower than 1.5 mm is reported even
                // if cells were carved.
                if (carved == 0 || opening.Width < 3 * h || opening.Height < 3 * h)
                    issues.Add(new(
                        "UnresolvedOpening",[opening.ElementId],
                        "Opening cannot be resolved at this sampling pitch.",true));
            }
        }

        foreach (var opening in safeOpenings)
        {
            // The probe is placed past the seal depth on the inner side. If it also reads as
            // outdoor, the opening joins outdoor air to outdoor air.
            var innerCell = grid.Get(opening.Center - ExteriorGeometry.Multiply(opening.Outward, opening.SealDepth + 2 * h));
            if (innerCell == 4)
                issues.Add(new ExteriorIssue(
                    "OutdoorPassage",
                    [opening.ElementId],
                    "Both sides of this proposed opening closure connect to outdoor air. Review the enclosure; passage was not certified as a window.",
                    true));
        }

        // The surface is taken over every cell that Solid() accepts, after carving, so recesses
        // show up in it.
        var surface = ExteriorSurface.Extract(grid, ExteriorGrid.Solid, progress, cancel, 2_000_000, true, false);
        var parts = ExteriorSurface.Components(surface, sources.SelectMany(s => s.SourceIds).Concat(safeOpenings.Select(o => o.ElementId)).Distinct().ToArray(), cancel);

        progress("Checking exterior deviation");
        var sourceDistance = new SurfaceDistance(envelopeTriangles.Concat(openingMeshes.SelectMany(s => s.Triangles)));
        double maxError = 0;
        // Each distinct vertex is sampled once. Vertices inside a carved recess, plus a margin of
        // one pitch, are skipped because they depart from the source on purpose.
        foreach (Point3 sample in surface.SelectMany(t => new[] { t.A, t.B, t.C }).Distinct())
        {
            cancel.ThrowIfCancellationRequested();
            if (safeOpenings.Any(o => o.Contains(sample, 0, options.RecessDepthMm, h)))
                continue;
            maxError = Math.Max(maxError, sourceDistance.Distance(sample, h * 2));
        }
        // The allowed deviation is one pitch plus a 1e-6 tolerance.
        if (maxError > h + 1e-6)
            issues.Add(new ExteriorIssue(
                "ExteriorDeviation",
                Array.Empty<long>(),
                $"Proposed exterior deviates by up to {maxError:F4} mm; allowed {h:F4} mm. Use finer sampling or detailed mode.",
                true));

        var exposedSurface = new SurfaceDistance(surface);
        var lost = new HashSet<long>();
        var unresolved = new HashSet<long>();
        foreach (var source in sources)
        {
            foreach (var triangle in source.Triangles)
            {
                cancel.ThrowIfCancellationRequested();
                Point3 center = ExteriorGeometry.Multiply(triangle.A + triangle.B + triangle.C, 1.0 / 3.0);
                Point3 normal = Point3.Cross(triangle.B - triangle.A, triangle.C - triangle.A);
                normal = ExteriorGeometry.Multiply(normal, 1 / normal.Length);
                // Only triangles whose normal side reads as outdoor two pitches out are checked,
                // and triangles inside a safe opening are skipped.
                if (grid.Get(center + ExteriorGeometry.Multiply(normal, 2 * h)) != 4
                    || safeOpenings.Any(o => o.Contains(center, 0, o.SealDepth, h)))
                    continue;
                if (exposedSurface.Distance(center, h * 2) > h + 1e-6)
                    foreach (long id in source.SourceIds) unresolved.Add(id);
                bool inSolid = false;
                double measured = 0;
                // The probe walks inward one pitch at a time and counts only the first run of
                // solid cells. Example: h = 0.5 and MinWall 2 give probes from 0.5 to 3.0. If only
                // two cells are solid before a gap, measured is 1.0, which is below 1.5, so the
                // feature is thin.
                for (double d = h; d <= profile.MinWall + 2 * h; d += h)
                    if (ExteriorGrid.Solid(grid.Get(center - ExteriorGeometry.Multiply(normal, d))))
                    {
                        inSolid = true;
                        measured += h;
                    }
                    else if (inSolid)
                        break;
                if (inSolid && measured < profile.MinWall - h)
                    foreach (long id in source.SourceIds) lost.Add(id);
            }
        }
        if (unresolved.Count > 0)
            issues.Add(new ExteriorIssue(
                "LostExteriorDetail",
                [.. unresolved],
                "Some exposed source surfaces exceed the sampling deviation limit. Reduce pitch or explicitly exclude/simplify these elements in scope review.",true));
        if (lost.Count > 0)
            issues.Add(new ExteriorIssue(
                "ExposedThinFeatures",
                [.. lost],
                "Sampled exposed features remain below the thickness target. Review roofs, stairs, balcony edges and railings. Retaining these requires explicit approval.",
                false));

        IReadOnlyList<Triangle> fillTriangles = Array.Empty<Triangle>();
        // The preview shows only cells carrying flag 8. If it goes over its 500,000 budget, a
        // bounds-only notice replaces the failure.
        if (interiorCells > 0)
        {
            try
            {
                bool FilledCell(byte value)=>(value&8)!=0;
                fillTriangles=ExteriorSurface.Extract(grid,FilledCell,_=>{},cancel,500_000,true,false);
            }
            catch(ExportBudgetException)
            {
                issues.Add(new ExteriorIssue("FillPreviewLimit",Array.Empty<long>(),"Filled-region surface preview exceeded its display budget; region bounds are shown instead.",false));
            }
        }

        return new ExteriorResult(
            parts,envelopeTriangles,fillTriangles,safeOpenings,issues,voids,h,grid.Cells.LongLength,interiorCells,maxError,grid.Origin);
    }
}
