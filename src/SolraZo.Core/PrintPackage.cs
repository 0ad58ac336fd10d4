/*
 * Packages a set of print parts into one ZIP: validates the inputs, writes each part's triangles
 * as an STL entry, then adds a manifest.json describing the run and an assembly.html guide for
 * people. The archive is built in a temporary file beside the destination and moved over the
 * destination only after it is closed and no cancellation was requested. AssemblyHtml and Entry
 * are helpers called only by Write, and the nullable decision, failure and replacement lists are
 * treated as empty wherever they are read.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
namespace SolraZo.Core;
public static class PrintPackage{
 public static void Write(string destination,string project,AnalysisReport report,SplitPlan plan,IReadOnlyList<PrintPart> parts,Point3 sourceOriginMm,IReadOnlyList<string> notes,Action<string>? progress=null,CancellationToken cancellation=default,bool requiresSlicerRepair=false,RemodelingOptions? remodeling=null,IReadOnlyList<GeometryFailure>? failures=null,IReadOnlyList<GeometryReplacement>? replacements=null,IReadOnlyList<ScopeDecision>? scope=null,bool largeExportApproved=false,IReadOnlyList<RepresentationDecision>? representationDecisions=null){
 if(representationDecisions!=null&&representationDecisions.Any(d=>!RepresentationSession.IsResolved(d)))throw new ArgumentException("Unresolved representation decisions prevent publication.");
 // Exports that ExportBudget flags for review by part count are refused unless the caller passes
 // largeExportApproved.
 if(ExportBudget.RequiresReview(parts.Count)&&!largeExportApproved)throw new ArgumentException("Approve the large export before publishing more than 512 parts.");
 // Triangle counts are summed as long so totals across many large parts cannot overflow int before
 // the budget check.
 ExportBudget.Check(parts.Count,parts.Sum(p=>(long)p.Triangles.Count));
 if(parts.Count==0)throw new ArgumentException("No parts were generated.");
 // Each ID must be exactly 'P' plus four ASCII digits and unique, e.g. "P0042" passes while "P42",
 // "p0042" or a repeated "P0042" fail; IDs become entry names and HTML links, so they must stay
 // distinct.
 if(parts.Select(p=>p.Id).Distinct().Count()!=parts.Count||parts.Any(p=>p.Id.Length!=5||p.Id[0]!='P'||p.Id[1..].Any(c=>!char.IsAsciiDigit(c))))throw new ArgumentException("Part IDs must be unique P0001-style labels.");
 // The temporary name sits in the destination's own directory, and the GUID makes it unlikely to
 // exist; CreateNew throws rather than overwrite if it does.
 string full=Path.GetFullPath(destination),temp=Path.Combine(Path.GetDirectoryName(full)!,".solrazo-"+Guid.NewGuid().ToString("N")+".tmp");
 try{using (var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write))using (var zip=new ZipArchive(stream,ZipArchiveMode.Create)){
 // Cancellation is checked and progress reported once per part, before its STL entry is opened;
 // Fastest compression is used for these entries only.
 foreach(var part in parts){cancellation.ThrowIfCancellationRequested();progress?.Invoke("Writing "+part.Id);using var entry=zip.CreateEntry(part.Id+".stl",CompressionLevel.Fastest).Open();PrintMesh.WriteStl(entry,part.Triangles);}
     // Null optional lists are written as empty arrays so the manifest shape stays constant; the
     // part and triangle totals repeat the figures passed to the budget check.
     Entry(zip,"manifest.json",JsonSerializer.Serialize(new{
         schemaVersion=4,
         representationDecisions=representationDecisions??Array.Empty<RepresentationDecision>(),
         representationDecisionGroups=RepresentationSession.Summarize(representationDecisions??Array.Empty<RepresentationDecision>()),
         scope=scope??Array.Empty<ScopeDecision>(),
         touchedElements=new{parts=parts.Count,triangles=parts.Sum(p=>(long)p.Triangles.Count)},
         exportLimits=new{maxParts=ExportBudget.MaxParts,maxTriangles=ExportBudget.MaxTriangles,maxMeshTriangles=2000000,maxElementsPerPart=256},
         failures=failures??Array.Empty<GeometryFailure>(),
         replacements=replacements??Array.Empty<GeometryReplacement>(),
concept="0.5.0",
modelState=requiresSlicerRepair?"RequiresSlicerUnionRepair":"ExportedForSlicerReview",
         remodeling,
         units="millimeters",project,generated=DateTime.UtcNow,sourceOriginMm,
         transform="STL local vertex + AssemblyOffsetMm = assembled print coordinate. Multiply by scale and add SourceOriginMm to recover Revit model millimeters.",
         profile=report.Profile,grid=new{plan.Columns,plan.Rows,plan.Layers},cells=plan.Cells,planNotes=plan.Notes,
         parts=parts.Select(p=>new{
             id=p.Id,path=p.Id+".stl",cell=p.Cell,
             p.AssemblyOffsetMm,
             bounds=PrintMesh.BoundsOf(p.Triangles),
             triangles=p.Triangles.Count,
candidateSourceIds=p.CandidateSourceIds
         }),notes,preflight=report},new JsonSerializerOptions{WriteIndented=true}));
    // The guide's review list is the caller's notes followed by lines tagged REPRESENTATION,
    // SCOPE, RECOVERY and REPLACEMENT, each built from the same lists the manifest records.
    Entry(zip,"assembly.html",AssemblyHtml(project,report,plan,parts,notes.Concat(RepresentationSession.Summarize(representationDecisions??Array.Empty<RepresentationDecision>()).Select(g=>$"REPRESENTATION: {g.Category} / {g.Family} / {g.Type}, {g.Reason}: {g.Action}; {g.ElementIds.Length} elements: {string.Join(", ",g.ElementIds)}")).Concat((scope??Array.Empty<ScopeDecision>()).Select(s=>$"SCOPE: {s.ElementId} {s.Family} {s.Type}: {s.Choice}; {s.Reason}")).Concat((failures??Array.Empty<GeometryFailure>()).Select(f=>$"RECOVERY: elements {string.Join(", ",f.ElementIds)}, cell {f.Cell}, {f.Stage}: {f.Detail}")).Concat((replacements??Array.Empty<GeometryReplacement>()).Select(r=>$"REPLACEMENT: element {r.ElementId} ({r.Name}), {r.Kind}: {string.Join(" ",r.Warnings)}")).ToArray()));
 }
 // The using block has closed the archive by here, so a finished file replaces the destination; a
 // cancellation now leaves the destination unchanged, and the finally removes the temp file on any
 // failure.
 cancellation.ThrowIfCancellationRequested();File.Move(temp,full,true);
 }finally{if(File.Exists(temp))File.Delete(temp);}
}
 static string AssemblyHtml(string project,AnalysisReport report,SplitPlan plan,IReadOnlyList<PrintPart> parts,IReadOnlyList<string> notes){
 // H escapes every caller-supplied string placed in markup; N prints up to three decimals with
 // invariant culture, so 12.3456 becomes "12.346" and 2.0 becomes "2".
 static string H(string x)=>WebUtility.HtmlEncode(x);static string N(double z)=>z.ToString("0.###",CultureInfo.InvariantCulture);
 var b=new StringBuilder("<!doctype html><html lang='en'><meta charset='utf-8'><title>SolraZo assembly guide</title><style>body{font:16px system-ui;max-width:1100px;margin:40px auto;padding:0 24px;background:#f6f8fa;color:#182330}table{border-collapse:collapse;width:100%;background:white}td,th{border:1px solid #ccd3dc;padding:9px;text-align:left}svg{max-width:100%;background:white;border:1px solid #ccd3dc}li{margin:8px 0}code{font-size:14px}</style>");
 b.Append($"<h1>{H(project)} — assembly guide</h1><p>{parts.Count} STL parts · scale 1:{N(report.Profile.Scale)} · coordinates in millimeters.</p><p>Extract the ZIP before opening STL files. Import at 100% in millimeters. Each part sits at its own local origin; the table records where it belongs in the assembly. Parts keep Revit's XYZ orientation. Dry-fit before gluing. No pins, glue clearance, automatic supports, or part labels on the geometry are generated.</p><h2>Review before printing</h2><ul>");
 // Plan notes may be null and are then skipped.
 foreach(var n in notes.Concat(plan.Notes??[]))b.Append($"<li>{H(n)}</li>");
 b.Append("</ul><h2>Grid map — viewed from above, +Y up</h2><p>The grid is schematic, not to scale; use the placement table and manifest for exact dimensions. Cells are numbered C1, C2, …; empty cells produce no parts. Multiple pieces in one cell remain separately numbered. Layers increase along +Z.</p>");
 // One SVG is drawn per distinct Z value, in the order layers first appear in plan.Cells.
 foreach(var layer in plan.Cells.GroupBy(c=>c.Z)){
  // Every cell occupies a fixed 125 × 100 unit box, so the map is schematic regardless of real
  // cell size.
  double w=plan.Columns*125,h=plan.Rows*100;b.Append($"<h3>Layer {layer.Key}</h3><svg viewBox='0 0 {N(w)} {N(h)}' width='{N(w)}' role='img' aria-label='Assembly grid layer {layer.Key}'>");
  foreach(var cell in layer){
   // Rows are flipped so +Y points up: with Rows = 3, a cell at Y = 3 is drawn at y = 0 and one at
   // Y = 1 at y = 200.
   int x=(cell.X-1)*125,y=(plan.Rows-cell.Y)*100;
var labels=parts.Where(p=>p.Cell==cell.Number).Select(p=>p.Id).ToArray();
   // Only the first part ID is printed in the box, followed by an ellipsis when the cell holds
   // more.
   b.Append($"<g><rect x='{x+2}' y='{y+2}' width='121' height='96' fill='{(labels.Length>0?"#deecfa":"#f4f4f4")}' stroke='#8b9aab'/><text x='{x+9}' y='{y+23}' font-size='15'>C{cell.Number}</text><text x='{x+9}' y='{y+46}' font-size='12'>{labels.Length} parts</text><text x='{x+9}' y='{y+69}' font-size='11'>{(labels.Length>0?H(labels[0])+(labels.Length>1?" …":""):"empty")}</text></g>");
  }
  b.Append("</svg>");}
 b.Append("<h2>Part placement</h2><table><tr><th>STL</th><th>Cell</th><th>Size X × Y × Z (mm)</th><th>Assembly offset X, Y, Z (mm)</th></tr>");
 // Links are relative to the HTML entry, so they resolve only once the ZIP is extracted with the
 // STL files alongside.
 foreach(var part in parts){var bd=PrintMesh.BoundsOf(part.Triangles);var o=part.AssemblyOffsetMm;b.Append($"<tr><td><a href='{part.Id}.stl'>{part.Id}</a></td><td>C{part.Cell}</td><td>{N(bd.X)} × {N(bd.Y)} × {N(bd.Z)}</td><td>{N(o.X)}, {N(o.Y)}, {N(o.Z)}</td></tr>");}
 b.Append("</table><p>See manifest.json for source element candidates, original model origin, exact cell boundaries and preflight findings. Source IDs list the contributing candidates for each joined group or recovered constituent, not a face-level correspondence.</p></html>");return b.ToString();}
 /// <summary>
 /// UTF-8 is written without a byte-order mark.
 /// </summary>
 static void Entry(ZipArchive zip,string name,string content){using var stream=zip.CreateEntry(name).Open();using var writer=new StreamWriter(stream,new UTF8Encoding(false));writer.Write(content);}
}
