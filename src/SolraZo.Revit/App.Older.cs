/*
 * Builds the ribbon entry at startup. It creates one panel with one push button that runs
 * AnalyzeCommand from this same assembly, and gives the button a tooltip, a long description and,
 * when the quick-start page sits beside the assembly, contextual help. The button is kept in a
 * field so its icons can be replaced whenever Revit's theme changes.
 */
using System;
using System.IO;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
namespace SolraZo.Revit;
/// <summary>
/// Registers the SolraZo ribbon panel and its single button at Revit startup.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// Null until OnStartup creates the button; the theme handler reads it later.
    /// </summary>
    PushButton? button;
    public Result OnStartup(UIControlledApplication app)
    {
        RibbonPanel panel = app.CreateRibbonPanel("SolraZo");
        button = (PushButton)panel.AddItem(new PushButtonData(
            "SolraZoStudio", "Print\nStudio", typeof(App).Assembly.Location, typeof(AnalyzeCommand).FullName!));
        button.ToolTip = "Turns the model into a watertight, scaled STL for 3D printing, with a live preview. " +
            "Your Revit model is not changed.";
        button.LongDescription = "Choose what to print, your printer and the scale; SolraZo fills interiors, closes leaks, " +
            "thickens thin parts and checks the file before you save it.\n\n" + BuildInfo.Label;
        string help = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location)!, "SolraZo-QuickStart.html");
        // The help link is added only when the HTML file exists in the assembly's folder.
        if (File.Exists(help))
        {
            button.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, new Uri(help).AbsoluteUri));
        }
        ApplyIcons();
        // Re-picks the icons on every theme switch so they match the new light or dark ribbon.
        app.ThemeChanged += (_, _) => ApplyIcons();
        return Result.Succeeded;
    }
    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
    /// <summary>Picks the ribbon icons that fit the current Revit theme.</summary>
    void ApplyIcons()
    {
        // Without a button there is nothing to update.
        if (button == null) return;
        bool light = UIThemeManager.CurrentTheme == UITheme.Light;
        button.LargeImage = Brand.RibbonIcon(32, light);
        button.Image = Brand.RibbonIcon(16, light);
    }
}
