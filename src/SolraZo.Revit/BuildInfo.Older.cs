using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SolraZo.Revit;

/// <summary>
/// A fingerprint of the build actually loaded — the files beside it on disk, hashed in a fixed order.
/// Nothing hand-edited can drift it, and unlike a bare version number it changes with every changed
/// file: a stale install shows an exact, checkable name.
/// </summary>
internal static class BuildInfo
{
    public const string Version = "0.7.1";
    public const string Revit = "2025";

    private static string? id;

    /// <summary>
    /// The id is computed on first use and cached. Every later read returns the same string without
    /// touching the disk again.
    /// </summary>
    public static string Id => id ?? (id = Compute());

    public static string Label => $"SolraZo {Version} · Revit {Revit} · build {Id}";

    private static string Compute()
    {
        try
        {
            var folder = Path.GetDirectoryName(typeof(BuildInfo).Assembly.Location)!;

            // Without the engine DLL beside this assembly, the folder is treated as a development
            // build rather than an install.
            if (!File.Exists(Path.Combine(folder, "SolraZo.Engine.dll")))
                return "development";

            // The ordinal sort fixes the hashing order regardless of culture or file system
            // enumeration. Any added, removed or changed file changes the result.
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
            var hashes = new List<string>();
            foreach (var name in files)
            {
                using var stream = File.OpenRead(Path.Combine(folder, name!));
                hashes.Add(Convert.ToHexString(SHA256.HashData(stream)));
            }
            var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", hashes)));
            // Only the first 16 hex characters are kept, which is 8 bytes of the digest.
            return Convert.ToHexString(digest)[..16];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return "unknown";
        }
    }
}
