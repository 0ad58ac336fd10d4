using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace SolraZo.Core;

/// <summary>One quote somebody has asked for on this machine, with the project and scale it was asked for.</summary>
public sealed record AlrevioBookEntry(
    string Id, string Url, string Token,
    string Project, double Scale, DateTime SentUtc);

/// <summary>
/// The quotes somebody has asked for on this machine, so they can look at one again.
/// Entries are only read and added; adding one with an Id that is already there
/// replaces it, so the same quote twice is one quote, not two.
///
/// Per user, not per project: the list lives in the user's local application data.
/// </summary>
public sealed class AlrevioBook
{
    /// <summary>
    /// The cut is by list position, not by date: Add puts each write at the front and drops the
    /// tail.
    /// </summary>
    const int Keep = 300;   // older ones drop off the list

    readonly string path;

    public AlrevioBook(string? path = null)
    {
        // An explicit path wins over the environment variable, which wins over the default.
        path ??= Environment.GetEnvironmentVariable("SOLRAZO_ALREVIO_BOOK")
                 ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraZo", "alrevio-quotes.dat");
        this.path = path;
    }

    /// <summary>Every one written down, in stored order. An empty list when there is no file yet, or when it cannot be read.</summary>
    public IReadOnlyList<AlrevioBookEntry> All()
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<AlrevioBookEntry>();
            // Anything but a JSON array reads as empty. Entries without id or token are skipped, a
            // missing scale reads 0 and a missing sent reads as tick 0 in UTC. A field of the
            // wrong JSON kind makes its cast throw, and the whole list then reads as empty.
            return ((JsonNode.Parse(Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(path)))) as JsonArray) ?? new())
                   .Select(n => n is null ? null : new AlrevioBookEntry(
                       (string?)n["id"] ?? "", (string?)n["url"] ?? "", (string?)n["token"] ?? "",
                       (string?)n["project"] ?? "", (double?)n["scale"] ?? 0,
                       new DateTime((long?)n["sent"] ?? 0, DateTimeKind.Utc)))
                   .Where(e => e is not null && e.Id.Length > 0 && e.Token.Length > 0).Select(e => e!)
                   .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                    or InvalidOperationException or FormatException or Win32Exception)
        { return Array.Empty<AlrevioBookEntry>(); }
    }

    /// <summary>The ones to show — same project, same place it was asked of, newest first.</summary>
    public IReadOnlyList<AlrevioBookEntry> For(string project, string siteUrl) =>
        All().Where(e => string.Equals(e.Project, project, StringComparison.OrdinalIgnoreCase)
                      && e.Url.StartsWith(siteUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
             .OrderByDescending(e => e.SentUtc).ToList();

    /// <summary>Write one down at the front, keeping at most the newest <see cref="Keep"/> — one with the same Id is replaced rather than added twice.</summary>
    public void Add(AlrevioBookEntry entry)
    {
        // With 300 stored and a new Id, the last stored one drops. With that Id already stored,
        // the count stays the same. An unreadable file reads as empty here, so it is replaced by
        // this one entry.
        var keep = All().Where(e => e.Id != entry.Id).Prepend(entry).Take(Keep)
            .Select(e => (JsonNode)new JsonObject
            {
                // The keys must match what All reads, and ticks bring SentUtc back exactly.
                ["id"] = e.Id, ["url"] = e.Url, ["token"] = e.Token,
                ["project"] = e.Project, ["scale"] = e.Scale, ["sent"] = e.SentUtc.Ticks,
            })
            .ToArray();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, Dpapi.Protect(Encoding.UTF8.GetBytes(new JsonArray(keep).ToJsonString())));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        { /* The quote was still asked for — only the local list is not updated. */ }
    }
}
