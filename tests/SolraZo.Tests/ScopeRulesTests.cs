/*
 * Pins ScopeRules: the per-element default choice from the architectural and generic flags, the
 * element names and the site flags, and Validate's refusal of a set that is still undecided or has
 * nothing to print. Each case calls the static rules directly with literal arguments.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: deciding which model elements print (ScopeRules.Default / Validate).</summary>
public class ScopeRulesTests
{
    [Fact]
    public void Default_excludes_a_non_architectural_non_generic_element_whatever_its_name()
    {
        // A name containing "wall" does not rescue an element whose flags mark it neither
        // architectural nor generic.
        Assert.Equal(ScopeChoice.Exclude, ScopeRules.Default(false, false, "Wall", "Exterior wall"));
    }

    [Fact]
    public void Default_includes_terrain_reviews_other_site_and_generic_and_excludes_the_pool_table()
    {
        // Terrain on site is included even with both category flags false.
        Assert.Equal(ScopeChoice.Include, ScopeRules.Default(false, false, "Toposolid", "", isSite: true, isTerrainOrPaving: true));
        // A site element that is not terrain or paving goes to review.
        Assert.Equal(ScopeChoice.Review, ScopeRules.Default(true, false, "Fence", "", isSite: true));
        Assert.Equal(ScopeChoice.Review, ScopeRules.Default(false, true, "Planter", "Big"));
        // Odd separators, mixed case and a trailing space in the name still match the excluded
        // pool table.
        Assert.Equal(ScopeChoice.Exclude, ScopeRules.Default(false, true, "Pool-Table_Real ", "x"));
    }

    [Fact]
    public void Validate_needs_every_row_decided_and_one_included()
    {
        ScopeDecision Row(ScopeChoice c) => new(1, "Walls", "F", "T", c, "");

        // One included row and no Review row pass without throwing.
        ScopeRules.Validate([Row(ScopeChoice.Include), Row(ScopeChoice.Exclude)]);
        Assert.Throws<ArgumentException>(() => ScopeRules.Validate([Row(ScopeChoice.Include), Row(ScopeChoice.Review)]));
        // A set with every row decided but nothing included is refused too.
        Assert.Throws<ArgumentException>(() => ScopeRules.Validate([Row(ScopeChoice.Exclude)]));
    }
}
