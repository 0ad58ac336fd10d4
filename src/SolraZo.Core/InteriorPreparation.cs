/*
 * Prepares a print-ready solid from an enclosure reference and printable meshes. It voxelizes them
 * at one pitch, fills the enclosed interior, closes outdoor-facing openings and exclusions,
 * optionally carves recesses, then extracts and checks one exterior surface. Build reports most
 * problems as blocking or advisory issues together with closure proposals. RequireApproval must
 * then pass before export. InteriorSplit separately distributes prepared parts among split-plan
 * cells: parts that fit wholly in one cell pass through, and the rest are re-voxelized per cell.
 */
namespace SolraZo.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public static class InteriorPreparation {
    /// <summary>
    /// Cell values read back from the grids after Fill. Rasterized surfaces write 1 and closure
    /// patches write 2.
    /// </summary>
    private const byte Outdoor = 4, Interior = 8;

    public static InteriorPreparationResult Build(EnclosureReference reference, IReadOnlyList<EnvelopeMesh> printable, IReadOnlyList<ClosureProposal> exclusions, PrintProfile profile, ExteriorOptions options, bool recess, Action<string> progress, CancellationToken cancel = default) {
        profile.Validate(); var h = options.Pitch(profile);
        // Each opening becomes a box mesh so it blocks the enclosure fill like a wall. The boxes
        // also widen the shared bounds, so both grids cover every input.
        var openings = reference.Openings.Select(o => new EnvelopeMesh(new[] { o.ElementId }, ExteriorGeometry.Box(o))).ToArray();
        var all = reference.Meshes.Concat(printable).Concat(openings).SelectMany(m => m.Triangles).ToArray();
        if (all.Length == 0) throw new InvalidOperationException("No enclosure or printable geometry is available.");
        var bounds = PrintMesh.BoundsOf(all);
        var enclosure = new ExteriorGrid(bounds, h);
        // Only enclosure meshes and opening boxes act as walls here; printable meshes are left out
        // of this grid.
        foreach (var m in reference.Meshes.Concat(openings)) { cancel.ThrowIfCancellationRequested(); enclosure.Rasterize(m.Triangles, 1, progress, cancel); }
        var filled = enclosure.Fill(progress, cancel); var issues = reference.Issues.ToList(); var interiorCells = filled.Sum(r => r.Cells);
        if (interiorCells == 0) issues.Add(new("NoEnclosedInterior", Array.Empty<long>(), "No enclosed interior was found. Repair the enclosure or review supported local closures; a global bounding mass is never substituted.", true));
        // A triangle set is open when any non-degenerate triangle has outdoor air 2h along its
        // normal from its centroid. Dividing by the normal's length makes the probe distance
        // exactly 2h, e.g. 1 mm at h = 0.5.
        bool OpenAt(IReadOnlyList<Triangle> ts) => ts.Any(t => { var center=ExteriorGeometry.Multiply(t.A+t.B+t.C,1/3.0); var normal=Point3.Cross(t.B-t.A,t.C-t.A); return normal.Length>0 && enclosure.Get(center+ExteriorGeometry.Multiply(normal,2*h/normal.Length))==Outdoor; });
        var exclusionProposals = new List<ClosureProposal>();
        foreach (var e in exclusions) {
            // Only exclusions with no original geometry, or whose geometry faces outdoors, become
            // proposals. Unsupported ones are still proposed, so RequireApproval later rejects
            // them.
            if (e.Original.Count == 0 || OpenAt(e.Original)) { exclusionProposals.Add(e); if (!e.Supported) issues.Add(new("MissingEnclosure", e.ElementIds, "Excluded enclosure has no supported bounded planar closure. Retain or repair the element.", true)); }
        }
        var openingProposals = new List<EnvelopeOpening>();
        foreach (var o in reference.Openings) {
            // Probes 2h beyond the outward face and SealDepth + 2h behind it.
            cancel.ThrowIfCancellationRequested(); bool o1 = enclosure.Get(o.Center + ExteriorGeometry.Multiply(o.Outward, 2 * h)) == Outdoor, o2 = enclosure.Get(o.Center - ExteriorGeometry.Multiply(o.Outward, o.SealDepth + 2 * h)) == Outdoor;
            if (!o1 && !o2) continue;
            if (o1 && o2) issues.Add(new("OutdoorPassage", new[] { o.ElementId }, "Both sides of this closure connect to outdoor air. A passage or enclosure gap cannot be filled without a reliable boundary.", true));
            else {
                // When only the inner side is outdoor, the seal is mirrored. With center z = 10,
                // outward +z and SealDepth 2, the fill gets center z = 8 and outward -z.
                var fill = o1 ? o : o with { Center = o.Center - ExteriorGeometry.Multiply(o.Outward, o.SealDepth), Outward = ExteriorGeometry.Multiply(o.Outward, -1) };
                openingProposals.Add(fill); var patch = ExteriorGeometry.Box(fill);
                // The key "opening:" plus the element id is what RequireApproval looks up in the
                // approved set.
                exclusionProposals.Add(new("opening:" + o.ElementId, new[] { o.ElementId }, "Close the bounded host opening to preserve the interior solid. " + o.Explanation, patch, patch, true));
                if (o.NeedsReview) issues.Add(new("OpeningApproximation", new[] { o.ElementId }, o.Explanation, false));
            }
        }
        var repaired = new ExteriorGrid(bounds, h);
        // Only the enclosure's interior is copied. The enclosure walls are not, so the final shell
        // comes from printable meshes and patches.
        for (int c = 0; c < repaired.Cells.Length; c++) if (enclosure.Cells[c] == Interior) repaired.Cells[c] = Interior;
        foreach (var m in printable) { cancel.ThrowIfCancellationRequested(); repaired.Rasterize(m.Triangles, 1, progress, cancel); }
        // Unsupported proposals add nothing to the grid.
        foreach (var c in exclusionProposals.Where(c => c.Supported)) { cancel.ThrowIfCancellationRequested(); repaired.Rasterize(c.Patch, 2, progress, cancel); }
        // The fill result is discarded; only the updated cell states are used afterwards.
        repaired.Fill(progress, cancel);
        if (recess) foreach (var o in openingProposals) {
            var box = PrintMesh.BoundsOf(ExteriorGeometry.Box(o with { SealDepth = Math.Max(o.SealDepth, options.RecessDepthMm) }));
            // The scan box uses the deeper of seal and recess depth, padded by h and clamped to
            // the grid, so every cell the recess can reach is visited.
            var lo=repaired.At(new(box.MinX-h,box.MinY-h,box.MinZ-h)); var hi=repaired.At(new(box.MaxX+h,box.MaxY+h,box.MaxZ+h)); int n=0;
            for(int k=Math.Max(0,lo.z);k<=Math.Min(repaired.Z-1,hi.z);k++) for(int j=Math.Max(0,lo.y);j<=Math.Min(repaired.Y-1,hi.y);j++) for(int i=Math.Max(0,lo.x);i<=Math.Min(repaired.X-1,hi.x);i++)
                if(o.Contains(repaired.Center(i,j,k),0,options.RecessDepthMm,0) && ExteriorGrid.Solid(repaired.Get(i,j,k))) { repaired.Cells[repaired.Index(i,j,k)]=Outdoor; n++; }
            // A recess may not leave an unsupported printed shell: the backing behind it must reach the minimum wall.
            bool supported=true; for(double a=-o.Width/2+h;a<o.Width/2-h;a+=h) for(double b=-o.Height/2+h;b<o.Height/2-h;b+=h){ var point=o.Center+ExteriorGeometry.Multiply(o.Right,a)+ExteriorGeometry.Multiply(o.Up,b); for(double d=options.RecessDepthMm+h; d<options.RecessDepthMm+profile.MinWall; d+=h) if(!ExteriorGrid.Solid(repaired.Get(point-ExteriorGeometry.Multiply(o.Outward,d)))) {supported=false;break;} }
            // Sampling covers the face inset by h from each edge and probes depths from
            // RecessDepth + h up to, but not including, RecessDepth + MinWall. One non-solid probe
            // fails it. With h = 1 and MinWall = 2, only depth RecessDepth + 1 is probed.
            if(!supported) issues.Add(new("ThinRecessBacking",new[]{o.ElementId},"Recess backing is below the minimum thickness. Reduce recess depth or repair the enclosure.",true));
            // Also blocking when no cell was carved or a side spans under three cells, e.g. a 2 mm
            // wide opening at h = 1.
            if(n==0||o.Width<3*h||o.Height<3*h) issues.Add(new("UnresolvedOpening",new[]{o.ElementId},"Opening is too small at this sampling pitch.",true));
        }
        progress("Extracting unified filled print surface");
        // Extracts the boundary of every solid cell in the repaired grid under a 2,000,000
        // triangle budget.
        var exterior = ExteriorSurface.Extract(repaired, ExteriorGrid.Solid, progress, cancel, 2000000, true, true);
        if (exterior.Count == 0) throw new InvalidOperationException("No final printable surface remains.");
        // Component source ids include every proposed closure's elements, supported or not.
        var ids = printable.SelectMany(m => m.SourceIds).Concat(exclusionProposals.SelectMany(c => c.ElementIds)).Distinct().ToArray();
        progress($"Validating {exterior.Count:N0} exterior triangles and separating components");
        var separated = ExteriorSurface.Components(exterior, ids, cancel);
        // The accuracy reference is exactly what was rasterized into the repaired grid: printable
        // triangles plus supported patches.
        var sourceTriangles = printable.SelectMany(m => m.Triangles).Concat(exclusionProposals.Where(c => c.Supported).SelectMany(c => c.Patch)).ToArray();
        progress("Building surface indexes for exterior accuracy checks");
        double maxErr = 0;
        var source = new SurfaceDistance(sourceTriangles); var exteriorDistance=new SurfaceDistance(exterior);
        var lost = new HashSet<long>(); var thin = new HashSet<long>();
        var points = exterior.SelectMany(t => new[] { t.A, t.B, t.C }).Distinct();
        // Deviation is the largest distance from any distinct exterior vertex to that reference,
        // queried with a 2h reach. Recess-lip vertices are skipped because carving moves them away
        // from the source.
        foreach (var p in points) {
            cancel.ThrowIfCancellationRequested(); bool openingLip=recess&&openingProposals.Any(o=>o.Contains(p,0,options.RecessDepthMm,h)); if(!openingLip) maxErr=Math.Max(maxErr,source.Distance(p,2*h));
        }
        // Tolerance is one pitch plus 1e-6, e.g. 0.500001 mm at h = 0.5.
        if (maxErr > h + 1e-6) issues.Add(new("ExteriorDeviation", Array.Empty<long>(), $"Unified surface deviates by {maxErr:F4} mm; allowed {h:F4} mm. Review missing enclosure or use finer sampling.", true));
        foreach(var m in printable)
        foreach(var t in m.Triangles) {
            // Degenerate faces are skipped; the normal is scaled to unit length so probes land at
            // true distances.
            cancel.ThrowIfCancellationRequested(); var p=ExteriorGeometry.Multiply(t.A+t.B+t.C,1/3.0); var normal=Point3.Cross(t.B-t.A,t.C-t.A); if(normal.Length==0)continue; normal=ExteriorGeometry.Multiply(normal,1/normal.Length);
            // Only faces with outdoor air 2h outside them, and outside any recessed opening, are
            // checked. A face farther than h from the extracted surface marks every source id of
            // its mesh as lost.
            if(repaired.Get(p+ExteriorGeometry.Multiply(normal,2*h))==Outdoor && !(recess&&openingProposals.Any(o=>o.Contains(p,0,Math.Max(o.SealDepth,options.RecessDepthMm),h)))) {
                if(exteriorDistance.Distance(p,2*h)>h+1e-6) foreach(var id in m.SourceIds) lost.Add(id);
                // March inward from h up to MinWall + 2h, counting solid cells from the first
                // solid hit until the first gap. For example, with h = 1 and MinWall = 3, two
                // solid cells give measured = 2, which is not below 3 - 1, so the face is not
                // flagged.
                bool inSolid=false;double measured=0;for(double d=h;d<=profile.MinWall+2*h;d+=h){ if(ExteriorGrid.Solid(repaired.Get(p-ExteriorGeometry.Multiply(normal,d)))){inSolid=true;measured+=h;}else if(inSolid)break;}
                // A march that never meets solid does not flag the face.
                if(inSolid && measured<profile.MinWall-h) foreach(var id in m.SourceIds) thin.Add(id);
            }
        }
        if(lost.Count>0) issues.Add(new("LostExteriorDetail",lost.ToArray(),"Retained exterior detail exceeds the sampling tolerance. Refine resolution or explicitly simplify/exclude these elements.",true));
        if(thin.Count>0) issues.Add(new("ExposedThinFeatures",thin.ToArray(),"Exposed features remain below the wall target and require review.",false));
        progress("Preparing the optional filled-region preview");
        // The filled-region preview is optional; exceeding its budget must not fail the preparation.
        IReadOnlyList<Triangle> preview=Array.Empty<Triangle>();
        // The preview uses only the enclosure grid's Interior cells, with a 500,000 budget and
        // progress messages dropped.
        try { if(interiorCells>0)preview=ExteriorSurface.Extract(enclosure,v=>v==Interior,_=>{},cancel,500000,true,false); }
        catch(ExportBudgetException) { issues.Add(new("FillPreviewLimit",Array.Empty<long>(),"Filled-region preview is too large; inspect its listed region bounds.",false));}
        // Opening proposals are reported only when recessing. The closure proposals are returned
        // alongside for approval.
        var result=new ExteriorResult(separated,reference.Meshes.SelectMany(m=>m.Triangles).ToArray(),preview,recess?openingProposals:new List<EnvelopeOpening>(),issues,filled,h,repaired.Cells.LongLength,interiorCells,maxErr,repaired.Origin);
        return new(result,exclusionProposals);
    }
    /// <summary>
    /// Throws first on any blocking issue, then on any closure that is unsupported or whose Key is
    /// missing from approved. With no issues and no closures it passes.
    /// </summary>
    public static void RequireApproval(InteriorPreparationResult result, ISet<string> approved) {
        if(result.Exterior.Issues.Any(i=>i.Blocking)) throw new InvalidOperationException("Unresolved enclosure issues prevent export.");
        if(result.Closures.Any(c=>!c.Supported||!approved.Contains(c.Key))) throw new InvalidOperationException("Every proposed enclosure closure requires approval.");
    }
}

public static class InteriorSplit {
    /// <summary>
    /// For each plan cell, gathers parts whose offset-applied bounds strictly overlap the cell;
    /// touching only at a face does not count. Output ids run P0001, P0002 and so on across all
    /// cells. The export budget is checked before each addition.
    /// </summary>
    public static List<PrintPart> Split(IReadOnlyList<PrintPart> parts, SplitPlan plan, double pitch, Action<string> progress, CancellationToken cancel = default) {
        var result = new List<PrintPart>(); long triangles=0;
        foreach (var cell in plan.Cells) {
            cancel.ThrowIfCancellationRequested(); var b = cell.Bounds;
            var candidates = parts.Select(p => (p, tri: p.Triangles.Select(t => new Triangle(t.A+p.AssemblyOffsetMm,t.B+p.AssemblyOffsetMm,t.C+p.AssemblyOffsetMm)).ToArray())).Where(p => { var q=PrintMesh.BoundsOf(p.tri); return q.MinX<b.MaxX&&q.MaxX>b.MinX&&q.MinY<b.MaxY&&q.MaxY>b.MinY&&q.MinZ<b.MaxZ&&q.MaxZ>b.MinZ; }).ToArray();
            if(candidates.Length==0) continue;
            // When every overlapping part lies wholly inside the cell, each passes through with
            // its original, non-offset triangles, a new Id and the cell number.
            bool topologyPreserved=candidates.All(p=>{var q=PrintMesh.BoundsOf(p.tri);return q.MinX>=b.MinX&&q.MaxX<=b.MaxX&&q.MinY>=b.MinY&&q.MaxY<=b.MaxY&&q.MinZ>=b.MinZ&&q.MaxZ<=b.MaxZ;});
            if(topologyPreserved) { foreach(var p in candidates){triangles+=p.p.Triangles.Count;ExportBudget.Check(result.Count+1,triangles);result.Add(p.p with{Id=$"P{result.Count+1:D4}",Cell=cell.Number});} continue; }
            // Counts round up so spacing never exceeds pitch. For example, b.X = 10 and pitch = 3
            // give nx = 4 and hx = 2.5.
            int nx=(int)Math.Ceiling(b.X/pitch),ny=(int)Math.Ceiling(b.Y/pitch),nz=(int)Math.Ceiling(b.Z/pitch);
            double hx=b.X/nx,hy=b.Y/ny,hz=b.Z/nz;
            // Local maps the cell box to grid units 0 to n on each axis; World is its inverse.
            Point3 Local(Point3 p)=>new((p.X-b.MinX)/hx,(p.Y-b.MinY)/hy,(p.Z-b.MinZ)/hz);
            Point3 World(Point3 p)=>new(p.X*hx+b.MinX,p.Y*hy+b.MinY,p.Z*hz+b.MinZ);
            var grid=new ExteriorGrid(new(0,0,0,nx,ny,nz),1);
            foreach(var p in candidates) grid.Rasterize(p.tri.Select(t=>new Triangle(Local(t.A),Local(t.B),Local(t.C))).ToArray(),1,progress,cancel);
            // A 1 mm support layer lets exposed and cut cavities extract a closed compound surface.
            for(int z=0;z<grid.Z;z++)for(int y=0;y<grid.Y;y++)for(int x=0;x<grid.X;x++) if(x<2||y<2||z<2||x>=nx+2||y>=ny+2||z>=nz+2) grid.Cells[grid.Index(x,y,z)]=0;
            // Shell-only output must extract the raw compound block surface. Repeating the exterior
            // completion here can enlarge an open fragment and falsely report sampling deviation.
            var tris=ExteriorSurface.Extract(grid,ExteriorGrid.Solid,progress,cancel,2000000,true,false).Select(t=>new Triangle(World(t.A),World(t.B),World(t.C))).ToArray();
            // A cell whose clipped grid yields no surface contributes nothing.
            if(tris.Length==0) continue;
            var source=new SurfaceDistance(candidates.SelectMany(p=>p.tri));
            // Vertices within 1e-7 of any cell face are skipped. Any other vertex farther than
            // pitch from the offset source triangles aborts the whole split.
            foreach(var p in tris.SelectMany(t=>new[]{t.A,t.B,t.C}).Distinct()){cancel.ThrowIfCancellationRequested();if(Math.Min(Math.Abs(p.X-b.MinX),Math.Abs(p.X-b.MaxX))<1e-7||Math.Min(Math.Abs(p.Y-b.MinY),Math.Abs(p.Y-b.MaxY))<1e-7||Math.Min(Math.Abs(p.Z-b.MinZ),Math.Abs(p.Z-b.MaxZ))<1e-7)continue;if(source.Distance(p,2*pitch)>pitch+1e-6) throw new InvalidOperationException("Split sampling exceeds the surface tolerance. Export the unified whole-model STL for slicer cutting.");}
            // Each connected component becomes its own part, tagged with the candidates' distinct
            // source ids.
            foreach(var comp in ExteriorSurface.Components(tris,candidates.SelectMany(p=>p.p.CandidateSourceIds).Distinct().ToArray(),cancel)) { triangles+=comp.Triangles.Count;ExportBudget.Check(result.Count+1,triangles);result.Add(comp with{Id=$"P{result.Count+1:D4}",Cell=cell.Number});}
        }
        // Thrown when no cell yields any part.
        if(result.Count==0) throw new InvalidOperationException("Split produced no printable components.");
        return result;
    }
}
