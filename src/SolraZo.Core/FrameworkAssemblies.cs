using System;
using System.Reflection;
using System.IO;

namespace SolraZo.Core;

/// <summary>
/// Revit loads add-ins from their own folder and ignores app.config fallback paths. Keep this assembly
/// self-contained while using the .NET Framework BCL already shipped with Revit 2024+.
/// </summary>
public static class FrameworkAssemblies
{
    static readonly string Folder = Path.GetDirectoryName(typeof(FrameworkAssemblies).Assembly.Location)!;
    static bool installed;

    public static void Install()
    {
        // Subscribing twice would run Resolve twice for every failed load.
        if (installed) return;
        installed = true;
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
    }

    static Assembly? Resolve(object? sender, ResolveEventArgs args)
    {
        var requested = new AssemblyName(args.Name);
        var path = Path.Combine(Folder, requested.Name + ".dll");
        if (!File.Exists(path)) return null;
        try
        {
            var bundled = AssemblyName.GetAssemblyName(path);
            // An older bundled copy cannot satisfy the request, and returning null lets the load
            // fail as usual.
            if (requested.Version != null && bundled.Version < requested.Version) return null;
            // Reuse an assembly already loaded from this same file instead of loading it a second
            // time.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (!loaded.IsDynamic && string.Equals(loaded.Location, path,
                        StringComparison.OrdinalIgnoreCase)) return loaded;
            return Assembly.LoadFrom(path);
        }
        catch (Exception e) when (e is IOException or BadImageFormatException or
                                          UnauthorizedAccessException) { return null; }
    }
}
