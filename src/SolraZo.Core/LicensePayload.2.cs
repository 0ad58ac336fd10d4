namespace SolraZo.Core;

/// <summary>The facts a license certifies.</summary>
public sealed record LicensePayload(
    string Product,
    string Id,
    string Licensee,
    string Email,
    string Plan,
    int Seats,
    string Machine,
    DateTime Issued,
    DateTime? Expires);
