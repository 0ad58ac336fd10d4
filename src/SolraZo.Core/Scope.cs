/*
 * Keeps one representation decision per element and reason, and drops them all when the print
 * profile's scale or minimum wall changes. Commit stores a batch only if every decision in it is
 * resolved. Group and Summarize bucket issues and decisions by category, family, type and reason
 * for display. ScopeRules picks a default scope choice per element, and Validate blocks continuing
 * until no Review rows remain. ExportBudget rejects exports that exceed the part or triangle caps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace SolraZo.Core;
public sealed class RepresentationSession {
    /// <summary>
    /// Both start at 0, so the constructor's SetProfile call records the profile and clears an
    /// already empty map.
    /// </summary>
    double scale,thickness;
    /// <summary>
    /// Keyed by element id and reason, so one element can hold a separate decision for each reason;
    /// a later commit for the same key overwrites the earlier one.
    /// </summary>
    readonly Dictionary<(long,RepresentationReason),RepresentationDecision> decisions=new();
    public RepresentationSession(PrintProfile profile){SetProfile(profile);}
    public void SetProfile(PrintProfile profile){
        if(scale!=profile.Scale||thickness!=profile.MinWall){decisions.Clear();scale=profile.Scale;thickness=profile.MinWall;}
    }
    
    /// <summary>
    /// Returns a snapshot array, so later commits do not change a list already handed out.
    /// </summary>
    public IReadOnlyList<RepresentationDecision> Decisions=>decisions.Values.ToArray();
    public bool Resolved(RepresentationIssue issue)=>decisions.TryGetValue((issue.ElementId,issue.Reason),out var d)&&IsResolved(d);
    /// <summary>
    /// ChooseAction, with no action chosen yet, never counts as resolved, and an approximate replacement counts only once
    /// ReplacementApproved is set.
    /// </summary>
    public static bool IsResolved(RepresentationDecision d)=>d.Action!=RepresentationAction.ChooseAction&&(d.Action!=RepresentationAction.ReviewApproximateReplacements||d.ReplacementApproved);
    public void Commit(IEnumerable<RepresentationDecision> batch){
        var items=batch.ToArray();
        // Every item is checked before any is stored, so a failing batch leaves the stored
        // decisions untouched.
        if(items.Any(d=>!IsResolved(d)))throw new ArgumentException("Resolve and approve every representation issue before continuing.");
        foreach(var d in items)decisions[(d.Issue.ElementId,d.Issue.Reason)]=d;
    }
    public static IEnumerable<IGrouping<(string Category,string Family,string Type,RepresentationReason Reason),RepresentationIssue>> Group(IEnumerable<RepresentationIssue> issues)
        =>issues.GroupBy(i=>(i.Category,i.Family,i.Type,i.Reason));
    public static RepresentationDecisionGroup[] Summarize(IEnumerable<RepresentationDecision> items)=>
        items.GroupBy(d=>(d.Issue.Category,d.Issue.Family,d.Issue.Type,d.Issue.Reason,d.Action))
        .Select(g=>new RepresentationDecisionGroup(g.Key.Category,g.Key.Family,g.Key.Type,g.Key.Reason,g.Key.Action,g.Select(d=>d.Issue.ElementId).Distinct().ToArray())).ToArray();
}

public static class ScopeRules {
    public static ScopeChoice Default(bool architectural,bool generic,string family,string type,bool isSite=false,bool isTerrainOrPaving=false){
        // Lowercases, turns each run of characters outside a-z and 0-9 into one space, then trims,
        // e.g. "Pool_Table-Real " becomes "pool table real".
        string N(string s)=>Regex.Replace(s.ToLowerInvariant(),"[^a-z0-9]+"," ").Trim();
        // The site check comes first and overrides both the architectural and generic flags.
        if(isSite) return isTerrainOrPaving?ScopeChoice.Include:ScopeChoice.Review;
        if(generic && (N(family)=="pool table real"||N(type)=="pool table real"))return ScopeChoice.Exclude;
        // A non-generic element is included only if architectural; a generic one not matched above
        // falls through to Review.
        if(!generic) return architectural?ScopeChoice.Include:ScopeChoice.Exclude;
        return ScopeChoice.Review;
    }
    public static ScopeChoice Default(bool architectural,bool generic,string family,string type)=>Default(architectural,generic,family,type,false,false);
    public static void Validate(IEnumerable<ScopeDecision> scope) {
        // An empty scope passes this check and then fails the next one.
        if(scope.Any(s=>s.Choice==ScopeChoice.Review))throw new ArgumentException("Resolve every Review row before continuing.");
        if(!scope.Any(s=>s.Choice==ScopeChoice.Include))throw new ArgumentException("Include at least one architectural element.");
    }
}
public sealed class ExportBudgetException:Exception{public ExportCounts Counts{get;}public string Limit{get;}
    public ExportBudgetException(string limit,ExportCounts counts):base($"This export passes the {limit} limit ({counts.Parts} parts, {counts.Triangles:N0} triangles). Narrow the selection or use a coarser pitch."){Limit=limit;Counts=counts;}}
public static class ExportBudget{
    public const int ReviewParts=512,MaxParts=2048,MaxTriangles=2_000_000,MaxCells=256;
    /// <summary>
    /// Strictly greater, so 512 parts needs no review and 513 does.
    /// </summary>
    public static bool RequiresReview(int parts)=>parts>ReviewParts;
    /// <summary>
    /// Values equal to a cap still pass; when both caps are exceeded the part limit is reported,
    /// e.g. 3000 parts and 3,000,000 triangles give "part".
    /// </summary>
    public static void Check(int parts,long triangles,int? cell=null,long[]? ids=null){if(parts<=MaxParts&&triangles<=MaxTriangles)return;var c=new ExportCounts(parts,triangles,cell,ids);if(parts>MaxParts)throw new ExportBudgetException("part",c);throw new ExportBudgetException("triangle",c);}
}
