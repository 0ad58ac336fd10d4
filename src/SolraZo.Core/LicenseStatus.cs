namespace SolraZo.Core;

/// <summary>Where SolraZo stands with its license, as the user experiences it.</summary>
public sealed record LicenseStatus(
    LicenseState State,
    string Title,
    string Detail,
    string? Licensee = null,
    string? Plan = null,
    DateTime? Expires = null,
    bool FromServer = false,
    int FreeLeft = 0,
    int FreeLimit = 0,
    DateTime? FreeRenews = null)
{
    /// <summary>Whether saving may go through.</summary>
    public bool CanSave => State is LicenseState.Trial or LicenseState.Licensed;

    /// <summary>Whether outputs carry the mark.</summary>
    public bool Marked => State == LicenseState.Trial;
}
