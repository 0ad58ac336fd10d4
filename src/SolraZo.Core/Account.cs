using System;

namespace SolraZo.Core;

public sealed record AccountResult(bool Ok, string Message);

/// <summary>The licence function's answer: its outcome, the lease as raw JSON text, and the paid-until date.</summary>
public sealed record LeaseResult(
    LeaseOutcome Outcome,
    string? Lease = null,
    DateTime? PaidUntil = null);

public static class AccountConfig
{
    /// <summary>
    /// The default account service. Point SolraZo at another
    /// instance with <c>SOLRAZO_ACCOUNT_URL</c> and <c>SOLRAZO_ACCOUNT_KEY</c>.
    /// </summary>
    public const string DefaultUrl = "https://project.supabase.example";
    public const string DefaultAnonKey = "YOUR_SUPABASE_ANON_KEY";

    public const string Site = "https://www.product-site.example";

    /// <summary>
    /// Trailing slashes are trimmed so request paths can be appended with a single slash.
    /// </summary>
    public static string Url =>
        (Environment.GetEnvironmentVariable("SOLRAZO_ACCOUNT_URL") ?? DefaultUrl).TrimEnd('/');

    public static string AnonKey =>
        Environment.GetEnvironmentVariable("SOLRAZO_ACCOUNT_KEY") ?? DefaultAnonKey;

    /// <summary>True when an account can do anything at all.</summary>
    public static bool Configured => Url.Length > 0 && Url != "off" && AnonKey.Length > 0;
}
