using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace SolraZo.Core;

/// <summary>
/// The saved connection to the quote service: its code, a name and the shop.
/// This part only deals in codes by themselves: normalising what somebody typed,
/// and reading or writing the one saved entry.
/// </summary>
public sealed record AlrevioConnection(string Code, string Name, string Shop)
{
    /// <summary>Environment variable first, so a workstation can be repointed without rebuilding anything.</summary>
    static string FilePath =>
        Environment.GetEnvironmentVariable("SOLRAZO_ALREVIO_CONNECTION")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolraZo", "alrevio-connection.dat");

    /// <summary>
    /// What somebody typed, with everything but letters and digits dropped and letters
    /// upper-cased, or null when what is left is not 8 to 24 characters of A–Z and 0–9.
    /// A code pasted with dashes or spaces still works.
    /// </summary>
    public static string? Clean(string? typed)
    {
        // IsLetterOrDigit also keeps letters outside A–Z, such as accented ones, so these are not
        // dropped but make the check below reject the whole code. "ab12-cd34 ef56" becomes
        // "AB12CD34EF56".
        var code = new string((typed ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // Null input becomes "" and fails the length check.
        return code.Length is >= 8 and <= 24 && code.All(ch => ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9')) ? code : null;
    }

    /// <summary>Null when nothing is saved, or when what is saved cannot be read.</summary>
    public static AlrevioConnection? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var saved = JsonNode.Parse(Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(FilePath))));
            // The saved code goes through Clean again, so a malformed code reads as nothing saved.
            // A missing name falls back to "" and a missing shop to "ALREVIO".
            return Clean((string?)saved?["code"]) is { } code
                ? new(code, (string?)saved?["name"] ?? "", (string?)saved?["shop"] ?? "ALREVIO")
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                    or InvalidOperationException or FormatException or Win32Exception)
        { return null; }
    }

    /// <summary>
    /// Errors are not caught here, and the whole file is replaced. Load re-checks Code with Clean,
    /// so only a code that passes Clean can be read back.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, Dpapi.Protect(Encoding.UTF8.GetBytes(
            new JsonObject { ["code"] = Code, ["name"] = Name, ["shop"] = Shop }.ToJsonString())));
    }

    /// <summary>No error when there was never one to remove.</summary>
    public static void Clear()
    { try { File.Delete(FilePath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// Four–four–four — the way somebody reads a code off one screen and types it into
    /// another. A code that is not twelve long is shown exactly as it is.
    /// </summary>
    public string Shown => Code.Length == 12 ? $"{Code.Substring(0, 4)}-{Code.Substring(4, 4)}-{Code.Substring(8)}" : Code;
}
