using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolraZo.Core;

/// <summary>A slicer found on this machine: the product, its executable, its version and
/// whether it is the Store package.</summary>
public sealed record SlicerInstall(string App, string Exe, System.Version Version, bool Store)
{
    /// <summary>
    /// OpensPlates and PlainFile compare App against these exact strings.
    /// </summary>
    public const string Orca = "OrcaSlicer";
    public const string Bambu = "Bambu Studio";
    public const string Prusa = "PrusaSlicer";

    /// <summary>OrcaSlicer 2.5 and later open a .3mf they did not write.</summary>
    public bool OpensPlates => App == Orca && Version >= new System.Version(2, 5);

    public bool PlainFile => App == Prusa;

    /// <summary>
    /// Version 0.0, the fallback when no version could be parsed, shows the name alone. Build is -1
    /// for a two-part version, so 2.5 shows as "2.5" and 2.3.1 as "2.3.1".
    /// </summary>
    public string Shown => Version.Major <= 0 && Version.Minor <= 0
        ? App
        : App + " " + Version.ToString(Version.Build >= 0 ? 3 : 2);
}

public static class OrcaSlicerFinder
{
    /// <summary>The newest OrcaSlicer found, Store package or desktop install, or null when
    /// there is none.</summary>
    public static SlicerInstall? Find(
        IEnumerable<string> storePackages,
        string? storeAlias,
        string? desktopVersion,
        string? desktopIcon,
        string? programFiles,
        Func<string, bool> exists)
    {
        // Both kinds of install are collected, and the newest version wins.
        var found = new List<SlicerInstall>();

        //   An alias with no package behind it is a pointer, not this install.
        if (storeAlias is not null && exists(storeAlias))
        {
            // Packages without a parseable version drop out. Max over an empty sequence gives
            // null, so the Store entry is then skipped.
            var build = storePackages
                .Select(StoreVersion)
                .Where(v => v is not null)
                .Max();

            if (build is not null)
                found.Add(new SlicerInstall(SlicerInstall.Orca, storeAlias, build, Store: true));
        }

        // The registered icon path is preferred. The Program Files location is only a fallback
        // when the icon gives no existing file.
        var desktopExe = DesktopExe(desktopIcon);
        if (desktopExe is null || !exists(desktopExe))
            desktopExe = programFiles is null ? null : Path.Combine(programFiles, "OrcaSlicer", "orca-slicer.exe");

        // An unreadable desktop version becomes 0.0, so any Store build with a version outranks
        // it.
        if (desktopExe is not null && exists(desktopExe))
            found.Add(new SlicerInstall(SlicerInstall.Orca, desktopExe,
                ParseVersion(desktopVersion) ?? new System.Version(0, 0), Store: false));

        // The sort is stable, so on equal versions the Store entry, added first, wins. With
        // nothing found, the result is null.
        return found.OrderByDescending(f => f.Version).FirstOrDefault();
    }

    /// <summary>One product from the hive, so a machine with Bambu Studio and PrusaSlicer
    /// together reports both.</summary>
    public static SlicerInstall? Desktop(string app, string? version, string? icon, string? usualExe, Func<string, bool> exists)
    {
        var exe = DesktopExe(icon);
        // usualExe is used only when the icon gives no existing executable.
        if (exe is null || !exists(exe)) exe = usualExe is not null && exists(usualExe) ? usualExe : null;
        return exe is null
            ? null
            : new SlicerInstall(app, exe, ParseVersion(version) ?? new System.Version(0, 0), Store: false);
    }

    /// <summary>The version in a Store package folder name, which ends at the next underscore.</summary>
    public static System.Version? StoreVersion(string package)
    {
        // The match ignores case.
        const string prefix = "OrcaSlicer.OrcaSlicer_";
        if (!package.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;

        var rest = package.Substring(prefix.Length);
        var cut = rest.IndexOf('_');
        return ParseVersion(cut < 0 ? rest : rest.Substring(0, cut));
    }

    /// <summary>`…\orca-slicer.exe,0` to the bare path, or null when what is left is not an
    /// executable.</summary>
    public static string? DesktopExe(string? icon)
    {
        if (string.IsNullOrWhiteSpace(icon)) return null;

        var trimmed = icon.Trim();
        var at = trimmed.LastIndexOf(',');
        // The comma is cut only when it comes after the last backslash. An icon index like ",0" is
        // removed, but a comma inside a folder name stays.
        if (at > trimmed.LastIndexOf('\\')) trimmed = trimmed.Substring(0, at);

        trimmed = trimmed.Trim().Trim('"');

        // Anything before the drive letter is dropped. Using drive >= 1 ensures a letter precedes
        // ":\".
        var drive = trimmed.LastIndexOf(":\\", StringComparison.Ordinal);
        if (drive >= 1) trimmed = trimmed.Substring(drive - 1);

        // Only a path ending in .exe counts, so a .ico or DLL icon source gives null.
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? trimmed : null;
    }

    static System.Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Only leading digits and dots are kept, so "2.3.0-beta" becomes "2.3.0". A bare "2"
        // becomes "2.0" because Version needs two parts. Text with no leading digits fails and
        // gives null.
        var digits = new string(text.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
        return System.Version.TryParse(digits.IndexOf('.') < 0 ? digits + ".0" : digits, out var v) ? v : null;
    }
}
