using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SolraZo.Revit;

/// <summary>
/// What the report tells a user about who printed it.
///
/// The id is derived from the shipped files themselves — reproducible from a clean build of the
/// same source — and only to 16 hex digits of a SHA-256 over the per-file hashes.
/// </summary>
internal static class BuildInfo
{
    // ==== STAMPED ==== by scripts/Release.ps1 (Release.cs StampScriptVersion); do not hand-edit the pair.
    public const string Version = "1.0";
    // ==== END STAMPED ====
    public const string Revit = "2025";

    /// <summary>
    /// The id is cached after the first call. Concurrent first calls may each compute it, with the
    /// same result.
    /// </summary>
    private static string? id;
    /// <summary>16 hex digits; "development" when running from a build tree rather than an install.</summary>
    public static string Id => id ??= Compute();
    /// <summary>What the report says: honest about release-versus-development even offline.</summary>
    public static string Label => $"SolraZo {Version} · Revit {Revit} · build {Id}";

    private static string Compute()
    {
        try
        {
            var here = Path.GetDirectoryName(typeof(BuildInfo).Assembly.Location)!;
            // Source-tree builds have no pipeline assemblies beside this one: say so rather than pretend.
            if (!File.Exists(Path.Combine(here, "SolraZo.Engine.dll"))) return "development";
            // Ordinal sorting makes the hash order independent of enumeration order and culture.
            // Every file in the folder is hashed, so adding any file changes the id.
            var shipped = Directory.GetFiles(here).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
            var hashes = new List<string>();
            foreach (var name in shipped)
                using (var s = File.OpenRead(Path.Combine(here, name!)))
                    hashes.Add(Convert.ToHexString(SHA256.HashData(s)));
            // File names affect only the order, not the hashed bytes. 16 hex digits keep 64 bits
            // of the digest.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", hashes)))).Substring(0, 16);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O and access failures become "unknown", and other exceptions propagate.
            return "unknown";
        }
    }
}
