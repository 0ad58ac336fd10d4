using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace SolraZo.Core;

/// <summary>
/// What was found in the model and whether it counts toward the estimate,
/// written as the engineer's own judgement.
///
/// Measuring and deciding are kept apart. The numbers sent are what the model
/// says, because quietly correcting them is not something SolraZo does; the
/// decisions travel alongside, and alrevio.store is what acts on them.
/// </summary>
public sealed record AlrevioContents(
    IReadOnlyList<AlrevioCategory> Included,
    IReadOnlyList<AlrevioCategory> LeftOut,
    int Unreadable)
{
    /// <summary>
    /// Folds what the engineer kept or left out into the two lists alrevio.store
    /// reads, grouped on each decision's category; a blank category counts
    /// as Other.
    /// </summary>
    public static AlrevioContents From(IEnumerable<ScopeDecision> decisions, int unreadable)
    {
        // The decisions are listed once because they are walked twice below.
        var all = decisions.ToList();
        // Categories are trimmed, and blank ones become "Other". An element that appears in
        // several decisions of one category is counted once. Grouping is case-sensitive, but ties
        // in count are ordered ignoring case.
        List<AlrevioCategory> Count(IEnumerable<ScopeDecision> d) => d
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Category) ? "Other" : x.Category.Trim())
            .Select(g => new AlrevioCategory(g.Key, g.Select(x => x.ElementId).Distinct().Count()))
            .OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Every choice other than Exclude counts as included. A negative unreadable count is sent
        // as 0.
        return new AlrevioContents(Count(all.Where(d => d.Choice != ScopeChoice.Exclude)),
            Count(all.Where(d => d.Choice == ScopeChoice.Exclude)), Math.Max(0, unreadable));
    }

    /// <summary>
    /// Each list is cut to 60 entries; since they are sorted by count, the largest categories are
    /// the ones kept.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["included"] = new JsonArray(Included.Take(60).Select(c => (JsonNode)new JsonObject
            { ["name"] = c.Name, ["count"] = c.Count }).ToArray()),
        ["leftOut"] = new JsonArray(LeftOut.Take(60).Select(c => (JsonNode)new JsonObject
            { ["name"] = c.Name, ["count"] = c.Count }).ToArray()),
        ["unreadable"] = Unreadable
    };
}

/// <summary>One row of the review: a category, how many distinct elements it had.</summary>
public sealed record AlrevioCategory(string Name, int Count);
