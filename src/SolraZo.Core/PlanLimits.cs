namespace SolraZo.Core;

/// <summary>
/// What a plan saves: the largest model (footprint across and height, in metres), and whether it may
/// take linked models, split into parts and fill printable overhangs. Studio has no size limit.
/// </summary>
public sealed record PlanLimits(string Name, double FootprintM, double HeightM, bool Links, bool Parts,
    bool Unlimited = false, bool Overhangs = true)
{
    public static readonly PlanLimits Free = new("Free", 20, 15, false, false, Overhangs: false);
    public static readonly PlanLimits Pro = new("Pro", 100, 60, false, false);
    public static readonly PlanLimits Studio = new("Studio", double.PositiveInfinity, double.PositiveInfinity, true, true, Unlimited: true);
}

/// <summary>The first plan limit a model hits: a title and what to do about it.</summary>
public sealed record PlanLimitHit(string Title, string Detail);
