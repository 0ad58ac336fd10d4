/*
 * Checks the planning rules that run before any file is written. They fix the scale a bounding box
 * gets on a bed, the printed wall thickness and its rating in nozzle widths, and preset lookup by
 * bed size. They also cover thickening and mullion rules, cut placement along an axis, bed-sized
 * split cells with facade warnings, and plan limits and how a licence picks them. Further tests
 * cover the preflight report and orientation fit, batch commits of representation decisions,
 * window frame sizes, when workflow steps recompute, and which scope answers survive. Most use a
 * 1:100 profile with a 256 mm cube bed and a 0.8 mm printed wall.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: suggesting a print scale (ScaleAdvisor.Suggest).</summary>
public class ScaleAdvisorTests
{
    /// <summary>
    /// Scale 1:100 on a 256 mm cube bed.
    /// </summary>
    static readonly PrintProfile Bed = new(100, 256, 256, 256, 0.8);

    [Fact]
    public void Suggest_gives_the_finest_standard_scale_that_fits_the_bed_with_margin()
    {
        // At 1:100 the 30 m side prints at 300 mm; at 1:150 it is 200 mm plus the 4 mm margin.
        Assert.Equal(150, ScaleAdvisor.Suggest(new Bounds(0, 0, 0, 30_000, 20_000, 10_000), Bed));
    }

    [Fact]
    public void Suggest_falls_back_to_the_coarsest_scale_when_nothing_fits()
    {
        // Even 1:5000 leaves the 5,000,000 mm side at 1000 mm, too long for the bed, so the
        // coarsest scale is returned anyway.
        Assert.Equal(5000, ScaleAdvisor.Suggest(new Bounds(0, 0, 0, 5_000_000, 10, 10), Bed));
    }
}

/// <summary>Job: rating wall thickness against the nozzle (PrintabilityCalculator).</summary>
public class PrintabilityCalculatorTests
{
    [Fact]
    public void Derives_thickness_from_lines_and_rates_walls_by_nozzle_widths()
    {
        // A 0.4 mm nozzle × 3 lines = 1.2 mm printed.
        Assert.Equal(1.2, PrintabilityCalculator.DerivePrintedThickness(0.4, 3));
        // 1.2 mm printed × 100 = 120 mm in the real building.
        Assert.Equal(120, PrintabilityCalculator.DeriveRequiredRealThickness(0.4, 3, 100));
        // 0.3 mm is under one 0.4 mm nozzle width, 0.6 mm is 1.5 widths and 0.8 mm is two widths;
        // the three ratings bracket the thresholds.
        Assert.Equal(PrintabilityStatus.TooThin, PrintabilityCalculator.EvaluateStatus(0.3, 0.4));
        Assert.Equal(PrintabilityStatus.Marginal, PrintabilityCalculator.EvaluateStatus(0.6, 0.4));
        Assert.Equal(PrintabilityStatus.PrintsWell, PrintabilityCalculator.EvaluateStatus(0.8, 0.4));
    }

    [Fact]
    public void Clamps_nozzle_lines_and_scale_to_their_floors()
    {
        // A zero nozzle and zero lines still give 0.1 mm rather than zero.
        Assert.Equal(0.1, PrintabilityCalculator.DerivePrintedThickness(0, 0));
        // A scale of 0.5 gives the same 1.2 as 0.4 × 3 × 1, so scales below 1 count as 1.
        Assert.Equal(1.2, PrintabilityCalculator.DeriveRequiredRealThickness(0.4, 3, 0.5));
    }
}

/// <summary>Job: naming the printer a bed size belongs to (PrinterPresets.Match).</summary>
public class PrinterPresetsTests
{
    [Fact]
    public void Match_names_the_first_preset_of_that_size_and_nothing_for_other_sizes()
    {
        // The first preset with a 256 mm cube bed is named, and ?.Name lets a null match fail the
        // comparison instead of throwing.
        Assert.Equal("Bambu Lab A1", PrinterPresets.Match(256, 256, 256)?.Name);
        // No preset has a 300 mm cube bed, so the match is null.
        Assert.Null(PrinterPresets.Match(300, 300, 300));
    }
}

/// <summary>Job: thickness, mullion and cut rules (PrintRules).</summary>
public class PrintRulesTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);

    [Fact]
    public void Thickens_to_the_printable_wall_and_drops_thin_mullions()
    {
        // The profile's 0.8 mm printed wall at 1:100 is 80 mm in the model, so a 50 mm wall is
        // thickened to 80.
        Assert.Equal(80, PrintRules.TargetModelThickness(50, Profile), 9);
        // A wall already thicker than 80 mm stays at 200.
        Assert.Equal(200, PrintRules.TargetModelThickness(200, Profile));
        // A 50 mm mullion is below the 80 mm target and is dropped, while one of 80 mm meets the
        // target and is kept.
        Assert.False(PrintRules.KeepMullion(50, 100, Profile));
        Assert.True(PrintRules.KeepMullion(80, 100, Profile));
        // Zero thickness is refused.
        Assert.Throws<ArgumentException>(() => PrintRules.TargetModelThickness(0, Profile));
    }

    [Fact]
    public void AxisCuts_snaps_to_a_preferred_seam_within_reach_and_spaces_the_rest()
    {
        // With 300 as the third argument, 1000 mm splits evenly into four spans of 250; the cut at
        // 250 moves to the seam at 280, while 5000 lies outside 0 to 1000 and is ignored.
        Assert.Equal([0, 280, 500, 750, 1000], PrintRules.AxisCuts(0, 1000, 300, [280, 5000]));
        // A third argument of 1 over 1000 mm is refused.
        Assert.Throws<ArgumentException>(() => PrintRules.AxisCuts(0, 1000, 1, []));
    }
}

/// <summary>Job: planning the cells a model is cut into (SplitPlanner.Create).</summary>
public class SplitPlannerTests
{
    /// <summary>
    /// Scale 1 makes model millimetres equal print millimetres.
    /// </summary>
    static readonly PrintProfile Profile = new(1, 256, 256, 256, 0.8);

    [Fact]
    public void Create_cuts_a_long_model_into_bed_sized_cells()
    {
        // 500 mm is longer than the 256 mm bed, so X needs two columns, while Y and Z each fit in
        // one.
        var plan = SplitPlanner.Create(new Bounds(0, 0, 0, 500, 200, 100), Profile, true);

        Assert.Equal((2, 1, 1), (plan.Columns, plan.Rows, plan.Layers));
        // The two columns split X evenly at 250.
        Assert.Equal([new Bounds(0, 0, 0, 250, 200, 100), new Bounds(250, 0, 0, 500, 200, 100)], plan.Cells.Select(c => c.Bounds));
    }

    [Fact]
    public void Create_warns_of_cuts_across_the_facade_and_refuses_too_many_or_empty_cells()
    {
        // The facade faces negative Y, and the cut at X = 250 runs across it, which adds a note
        // starting with FACADE REVIEW.
        var plan = SplitPlanner.Create(new Bounds(0, 0, 0, 500, 200, 100), Profile, true, new CutPreferences(Facade: PresentationFace.NegativeY));

        Assert.Contains(plan.Notes!, n => n.StartsWith("FACADE REVIEW"));
        // 5000 × 5000 × 500 on a 256 mm bed needs at least 20 × 20 × 2 = 800 cells, and a plan
        // that large is refused.
        Assert.Throws<ArgumentException>(() => SplitPlanner.Create(new Bounds(0, 0, 0, 5000, 5000, 500), Profile, true));
        // Bounds with zero Y depth give no cell and are refused.
        Assert.Throws<ArgumentException>(() => SplitPlanner.Create(new Bounds(0, 0, 0, 500, 0, 100), Profile, false));
    }
}

/// <summary>Job: which plan a model needs (PlanCheck.Check).</summary>
public class PlanCheckTests
{
    [Fact]
    public void Check_passes_a_model_within_the_plan()
    {
        // The Pro plan passes this model when it has neither links nor parts.
        Assert.Null(PlanCheck.Check(PlanLimits.Pro, 100, 60, false, false));
    }

    [Fact]
    public void Check_names_the_first_limit_hit_size_then_links_then_parts()
    {
        // On the Free plan the first number, 30, already fails, so the size message wins even
        // though links and parts are also asked for.
        var size = PlanCheck.Check(PlanLimits.Free, 30, 10, true, true);
        Assert.StartsWith("This model is larger", size.Title);
        Assert.Contains("Upgrade to Pro", size.Detail);
        // Pro also has a size limit, hit at 150, and its message points to Studio.
        Assert.Contains("Upgrade to Studio (no size limit)", PlanCheck.Check(PlanLimits.Pro, 150, 10, false, false).Detail);
        // Once size passes, links are checked before parts.
        Assert.Equal("Linked models are a Studio feature", PlanCheck.Check(PlanLimits.Pro, 10, 10, true, true).Title);
        Assert.Equal("Splitting into parts is a Studio feature", PlanCheck.Check(PlanLimits.Pro, 10, 10, false, true).Title);
        // Studio passes even at 1000 with links and parts.
        Assert.Null(PlanCheck.Check(PlanLimits.Studio, 1000, 500, true, true));
    }
}

/// <summary>Job: the licence and plan gate before a print file is written (PlanCheck.Limits).</summary>
public class SaveGateTests
{
    [Fact]
    public void Limits_follow_the_plan_only_while_the_licence_saves()
    {
        // A saving state (Licensed or Trial) uses the plan named in the status, and Assert.Same
        // shows the plan limits are shared instances.
        Assert.Same(PlanLimits.Studio, PlanCheck.Limits(new LicenseStatus(LicenseState.Licensed, "", "", Plan: "Studio")));
        Assert.Same(PlanLimits.Pro, PlanCheck.Limits(new LicenseStatus(LicenseState.Trial, "", "", Plan: "Pro")));
        // An expired licence falls back to Free whatever plan it names, and so does an unknown
        // plan name on a valid licence.
        Assert.Same(PlanLimits.Free, PlanCheck.Limits(new LicenseStatus(LicenseState.Expired, "", "", Plan: "Studio")));
        Assert.Same(PlanLimits.Free, PlanCheck.Limits(new LicenseStatus(LicenseState.Licensed, "", "", Plan: "Enterprise")));
    }
}

/// <summary>Job: the preflight report and bed fit (Analyzer.Analyze / Fits).</summary>
public class AnalyzerTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);

    [Fact]
    public void Analyze_measures_the_model_and_flags_thin_unmeasured_and_oversized_elements()
    {
        // The wall is 200 mm thick, or 2 mm printed; the fin is 50 mm, or 0.5 mm printed, which is
        // under the 0.8 mm wall; the roof has no thickness and spans 30 m.
        ModelElement[] elements =
        [
            new(1, "Wall", "Walls", new Bounds(0, 0, 0, 10_000, 200, 3000), 200),
            new(2, "Fin", "Walls", new Bounds(0, 0, 0, 50, 1000, 3000), 50),
            new(3, "Roof", "Roofs", new Bounds(0, 0, 3000, 30_000, 10_000, 4000), null),
        ];

        var report = Analyzer.Analyze(elements, Profile);

        // Overall bounds of 30000 × 10000 × 4000 mm at 1:100 are 300 × 100 × 40 mm.
        Assert.Equal((300, 100, 40), (report.PrintX, report.PrintY, report.PrintZ));
        // The findings are the fin's thin thickness, then for the roof its 300 mm that exceeds the
        // 256 mm bed and a detail review for its missing thickness; the wall raises none.
        Assert.Equal([(2L, "Thin nominal thickness"), (3, "Build volume"), (3, "Detail review")], report.Findings.Select(f => (f.ElementId, f.Check)));
        // An empty element list is refused.
        Assert.Throws<ArgumentException>(() => Analyzer.Analyze([], Profile));
    }

    [Fact]
    public void Fits_tries_every_axis_aligned_orientation()
    {
        // A bed of 200 × 250 × 400 mm.
        var p = Profile with { BedX = 200, BedY = 250, BedZ = 400 };
        // The 300 mm side fits only upright along the 400 mm Z axis, and the other two sides then
        // fit in X and Y.
        Assert.True(Analyzer.Fits(300, 50, 100, p));
        // Two 300 mm sides would need two axes of at least 300, and only Z has that.
        Assert.False(Analyzer.Fits(300, 300, 100, p));
    }
}

/// <summary>Job: storing representation decisions (RepresentationSession.Commit).</summary>
public class RepresentationSessionTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);
    /// <summary>
    /// An undersized-opening issue on element 5.
    /// </summary>
    static readonly RepresentationIssue Issue = new(5, "Windows", "Casement", "600", RepresentationReason.UndersizedOpening, "", "");

    [Fact]
    public void Commit_stores_resolved_decisions_until_the_scale_changes()
    {
        var session = new RepresentationSession(Profile);

        session.Commit([new RepresentationDecision(Issue, RepresentationAction.RetainOriginals)]);

        Assert.True(session.Resolved(Issue));
        // Setting a profile at 1:200 clears the stored decisions.
        session.SetProfile(Profile with { Scale = 200 });
        Assert.Empty(session.Decisions);
    }

    [Fact]
    public void Commit_refuses_a_batch_with_an_unapproved_replacement_and_stores_none_of_it()
    {
        var session = new RepresentationSession(Profile);
        // The same issue on element 6.
        var other = Issue with { ElementId = 6 };

        // The Exclude row is valid on its own, but the unapproved replacement in the same batch
        // fails the whole commit.
        Assert.Throws<ArgumentException>(() => session.Commit([new(other, RepresentationAction.Exclude),
            new(Issue, RepresentationAction.ReviewApproximateReplacements)]));
        // Nothing from the failed batch is kept, not even its valid row.
        Assert.Empty(session.Decisions);
        // Once the replacement is approved, the same action resolves the issue.
        session.Commit([new(Issue, RepresentationAction.ReviewApproximateReplacements, ReplacementApproved: true)]);
        Assert.True(session.Resolved(Issue));
    }
}

/// <summary>Job: sizing an open window frame (FrameRecipe.Create).</summary>
public class FrameRecipeTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);

    [Fact]
    public void Create_scales_the_opening_and_uses_the_wall_target_for_bars()
    {
        // 1200 × 1500 mm at 1:100 gives a 12 × 15 mm opening, and both bars take the 0.8 mm
        // printed wall.
        Assert.Equal(new FrameRecipe(12, 15, 0.8, 0.8), FrameRecipe.Create(1200, 1500, Profile));
    }

    [Fact]
    public void Create_refuses_an_undersized_or_invalid_opening()
    {
        // A 240 mm opening is 2.4 mm at print size and is undersized.
        Assert.Throws<UndersizedOpeningException>(() => FrameRecipe.Create(240, 1500, Profile));
        // NaN is refused as bad input, not as an undersized opening.
        var e = Assert.Throws<ArgumentException>(() => FrameRecipe.Create(double.NaN, 1500, Profile));
        Assert.IsNotType<UndersizedOpeningException>(e);
    }
}

/// <summary>Job: when the workflow recomputes and which scope it keeps (WorkflowNavigation).</summary>
public class WorkflowNavigationTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);

    [Fact]
    public void AnalysisNeedsRecompute_compares_profiles_and_approved_keys_as_sets()
    {
        // A copied profile is equal, and duplicate or reordered keys form the same set, so nothing
        // recomputes.
        Assert.False(WorkflowNavigation.AnalysisNeedsRecompute(Profile, Profile with { }, ["a", "b", "a"], ["b", "a"]));
        // Changing the scale forces a recompute.
        Assert.True(WorkflowNavigation.AnalysisNeedsRecompute(Profile, Profile with { Scale = 50 }, ["a"], ["a"]));
        // A missing approved-key list differs from a list that holds a key.
        Assert.True(WorkflowNavigation.AnalysisNeedsRecompute(Profile, Profile, new long[] { 1 }, null));
        // A changed remodelling option, here coarse doors, makes detailed geometry recompute.
        Assert.True(WorkflowNavigation.DetailedGeometryNeedsRecompute(new RemodelingOptions(), new RemodelingOptions(CoarseDoors: false), Profile, Profile, ["a"], ["a"]));
        // Identical exterior options and profiles do not recompute.
        Assert.False(WorkflowNavigation.ExteriorNeedsRecompute(new ExteriorOptions(1), new ExteriorOptions(1), Profile, Profile));
    }

    [Fact]
    public void SourceScopeNeedsRecompute_ignores_noise_and_link_order()
    {
        var draft = new SourceScopeDraft(SelectedLinkInstancePaths: ["b", "a"], TerrainBaseThicknessMm: 2);

        // A 0.00005 mm change and swapped link order count as no change.
        Assert.False(WorkflowNavigation.SourceScopeNeedsRecompute(draft, draft with { TerrainBaseThicknessMm = 2.00005, SelectedLinkInstancePaths = ["a", "b"] }));
        // A 0.001 mm change does count, so the tolerance lies between the two.
        Assert.True(WorkflowNavigation.SourceScopeNeedsRecompute(draft, draft with { TerrainBaseThicknessMm = 2.001 }));
    }

    [Fact]
    public void RetainMatchingScope_keeps_earlier_answers_in_the_new_order_and_drops_the_gone()
    {
        // Builds rows that differ only in element id and choice.
        ScopeDecision Row(long id, ScopeChoice c) => new(id, "Walls", "F", "T", c, "");

        // The first list holds the earlier answers and the second holds the new scope.
        var kept = WorkflowNavigation.RetainMatchingScope([Row(1, ScopeChoice.Exclude), Row(9, ScopeChoice.Include)],
            [Row(2, ScopeChoice.Review), Row(1, ScopeChoice.Include)]);

        // Element 2 keeps its new Review, element 1 keeps its earlier Exclude in its new place,
        // and element 9, gone from the new scope, is dropped.
        Assert.Equal([Row(2, ScopeChoice.Review), Row(1, ScopeChoice.Exclude)], kept);
    }
}
