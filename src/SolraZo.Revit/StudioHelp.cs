/*
 * Holds the help text for each setting of the studio form and turns notes and setting keys into
 * links on the settings help page. Topics is a read-only table keyed by the page's fragment names;
 * each entry holds a title, an explanation and an optional default. The numbers inside some texts
 * are formatted once, when the type first initializes, using the current culture. A note's code
 * goes through ForNote to get a topic key, Url adds that key to Page as a fragment, and Open hands
 * the result to the shell. Apart from the table, which is built once and only read afterwards, no
 * state is shared, so the methods can be called in any order.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SolraZo.Revit;

/// Help texts for the studio form's settings, and links to the matching help pages on the site.
public static class StudioHelp
{
    /// Every setting topic, keyed by the same string the site page accepts as its fragment: anchor "elements" lands on
    /// settings.html#elements.
    public static readonly IReadOnlyDictionary<string, Topic> Topics = new Dictionary<string, Topic>
    {
        ["building"] = new("Building", "Prints the building as the 3D view shows it, without the site."),
        ["building-site"] = new("Building + site", "Adds the toposolid or topography, pads, site elements and planting around the building."),
        ["links-site"] = new("Building + links + site", "Also prints the linked Revit models you choose, such as a site or structure model. Needs the Pro or Studio plan."),
        ["view"] = new("View", "The view to print from: any 3D view in the project, or a section view. A section prints what it shows, from the section line to its far clip, with cut walls, floors and ground solid and the rooms it cuts open. Sections need the Pro or Studio plan.", Default: "The active view"),
        ["extent"] = new("Extent", "What part of the view to print: everything visible in the 3D view, only the elements you selected, or only what is inside the view's section box. A section view is always cut at the section. Hide things in the view to leave them out.", Default: "Visible in the view"),
        ["linked-models"] = new("Linked models", "The loaded Revit links in this project. Tick the ones to print with the building."),
        ["site-relief"] = new("Raise site details", $"Curbs, paving, parking and other thin floors at ground level are thinner than a print layer at site scales, so they are raised {0.6:0.#} mm above where they sit. Untick to print them true to scale.", Default: "On"),
        ["elements"] = new("Elements", "SolraZo decides what prints: walls, floors, roofs and other building elements print; furniture, fixtures, entourage and annotation are left out. Review elements lists everything, and Pick in Revit lets you choose in the 3D view."),
        ["left-out"] = new("Left-out categories", "Categories SolraZo leaves out by default. Click one to print all of its elements in this project; click again to leave them out."),
        ["pick-generic"] = new("Generic models only", "When you pick in Revit, only generic models can be picked, since most entourage, furniture and detail is modelled as generic models. Untick to pick any element.", Default: "On"),
        ["profile"] = new("Profile", "A saved set of printer, scale and print model settings. Save as… stores the current ones under a name."),
        ["printer"] = new("Printer", "Choose your printer to fill in its build volume, or type your own volume for a custom printer."),
        ["build-volume"] = new("Build volume", "The largest part your printer can print: width, depth and height in millimetres. Larger models are split into parts that fit."),
        ["scale"] = new("Scale", "1:100 means 1 mm printed is 100 mm in the building. Best fit picks the largest standard scale at which the whole model prints in one piece."),
        ["nozzle"] = new("Nozzle", "Your printer's nozzle diameter: one wall line is this wide. It also sets the finest detail SolraZo keeps and the gaps it closes.", Default: "0.4 mm"),
        ["min-wall"] = new("Thinnest wall", "How thick the thinnest parts print, in lines of your nozzle's width. Free-standing parts thinner than that are thickened so they print and don't break: parapets, fins, canopies, mullions. 3 lines make strong walls; 1 line stays closest to the model but breaks easily. Professional mode can also type an exact size.", Default: "1 line"),
        ["smart-split"] = new("Smart split", "Cuts the model just under each floor slab and under the roof. Every part prints standing on its own slab, so balconies, slab edges and eaves need no supports, and pegs line the parts up when you stack them. Needs the Pro or Studio plan.", Default: "Off"),
        ["plan-model"] = new("Plan model", "Each storey is also cut at plan height, so the walls above lift off and every room shows from above, hollow, like a Revit plan view. Includes smart split. 1:50 suits plan models best. Needs the Pro or Studio plan.", Default: "Off"),
        ["plan-cut"] = new("Plan cut height", $"How far above each floor the plan cut runs, {0.3:0.0} to {3d:0.0} m. Revit plan views cut at 1.2 m.", Default: "1.2 m"),
        ["furniture-kit"] = new("Furniture kit", "Furniture, casework, plumbing fixtures, specialty equipment and entourage print as separate numbered pieces on their own plates, grouped by floor. Each stands in a shallow outline cut into its floor; identical pieces share a number.", Default: "On"),
        ["kit-generic"] = new("Generic models", "Generic models (often used for furniture and people) print as kit pieces too. Leave unticked when generic models are part of the building.", Default: "Off"),
        ["kit-stand-ins"] = new("Printable pieces", "Each piece is rebuilt so it prints without supports, with the same footprint and height: whatever would overhang (table tops, chair seats, lamp shades) is filled down to its base, and thin parts are thickened inside the piece's outline.", Default: "On"),
        ["kit-merge"] = new("Merge tiny pieces", "Pieces too small to print well (vases, lamps, small fixtures) join the furniture within half a metre of them, as one set on a thin base.", Default: "Off"),
        ["printable-overhangs"] = new("Printable overhangs", "Wherever the model hangs out more than 45° over air (eaves, canopies, balconies, cantilevers), a 45° slope is filled in under it, so it prints without supports. Short openings with material at both ends, such as window heads, are left for the slicer to bridge. Needs the Pro or Studio plan.", Default: "Off"),
        ["keep-undersides"] = new("Keep as modelled", "Pick canopies, balconies or anything else you would rather support in your slicer: nothing is filled in under them, and the rest of the model still gets its slopes. Part of printable overhangs (Pro and Studio plans)."),
        ["bridge-openings"] = new("Bridge openings up to", "With printable overhangs: openings up to this wide (printed mm) with material at both ends, such as window and door heads, are left open for the slicer to bridge. 0 fills them too.", Default: $"{20d:0} mm"),
        ["interior-stairs"] = new("Interior stairs", "In a solid model you can't see inside, so stairs and railings inside the building are left out, and a stair opening that reaches a roof or terrace is closed level with the floor. Courtyards stay open, and each opening has Keep it open / Close it in the notes. Plan models keep every stair.", Default: "Leave out"),
        ["railings"] = new("Railings", "Balusters are thinner than a nozzle at model scales and print as lumps. Automatic rebuilds each railing along its path: a solid panel at 1:75 and smaller scales, a frame of rails and posts at larger ones. You can also leave railings out or print them as modelled.", Default: "Automatic"),
        ["recommended"] = new("Recommended settings", "SolraZo decides for you: enclosed interiors are filled, gaps narrower than two nozzle widths are closed, free-standing thin parts are thickened to your wall, parts below the lowest floor are cut so the model sits flat, and large models are split to fit your printer. Professional mode shows these settings."),
        ["detail-resolution"] = new("Detail resolution", "The smallest detail SolraZo keeps, in printed mm: anything smaller is merged. Finer detail takes longer to build. Leave it blank and SolraZo chooses for your nozzle and the size of the model.", Default: "Automatic"),
        ["close-gaps"] = new("Close gaps under", "Gaps narrower than this between elements (printed mm) are closed, since they can't print anyway. Blank uses two nozzle widths.", Default: "2 × nozzle"),
        ["thin-parts"] = new("Thin parts", "Parts thinner than your wall: thicken them to the wall (they print and don't break), or keep them as modelled (they may fail to print).", Default: "Thicken"),
        ["split-to-fit"] = new("Split to fit", "Models larger than your printer are split into closed parts that each fit, saved as numbered parts or one OrcaSlicer project with a plate per part. Needs the Pro or Studio plan.", Default: "On"),
        ["flat-base"] = new("Flat base", "Small parts below the lowest floor, such as lift pits and footings, are cut off so the model sits flat on the bed.", Default: "On"),
        ["align"] = new("Line up with walls", "Turns a building drawn at an angle to the project axes so its walls print straight instead of in small steps. Untick to keep the project orientation.", Default: "On"),
        ["colour-by"] = new("Colour by", "What SolraZo did shows your model and, in colour, what SolraZo added so it prints, with the material each takes. Model shows the model alone, in its print layers."),
        ["layer-lines"] = new("Layer lines", "Shades the model in bands of print layers, as it will look printed."),
        ["section"] = new("Section height", "Drag the slider down, or scroll over it, to cut the model at a height and look inside. The arrow keys move one 0.2 mm layer, Page Up and Page Down 1 mm. In the top view a cut shows the plan at that height; back at the top, the whole model shows."),
    };

    /// The page for a settings note, by its code: notes carry their topic so clicking one opens the right place.
    public static string? ForNote(string code)
    {
        // The first stage matches exact codes for thin parts, overhangs and stairs, then two
        // ordinal prefix guards. Any code starting "Opening|" goes to the stairs topic, and any
        // code starting "Railings", including "Railings" itself, goes to railings. The guards come
        // after the exact cases, and the first matching arm wins, so they only see codes that
        // matched nothing above them. The code must not be null, since a null would reach the
        // StartsWith guards and throw. Exact matches are ordinal and case-sensitive, so
        // "thickened" finds nothing.
        var topic = code switch
        {
            "Thickened" or "ThinKept" => "thin-parts",
            "Overhangs" or "OverhangsKept" or "OverhangsNone" => "printable-overhangs",
            "InteriorStairs" or "StairsKept" => "interior-stairs",
            _ when code.StartsWith("Opening|", StringComparison.Ordinal) => "interior-stairs",
            _ when code.StartsWith("Railings", StringComparison.Ordinal) => "railings",
            _ => null,
        };
        // The second switch runs only when the first gives null. No code appears in both, so
        // splitting the lookup into two stages doesn't change any result. For example,
        // "GapsSealed" misses every arm of the first stage, then maps to "close-gaps" here. Every
        // non-null result from either stage is a key in Topics, so callers can look up the topic
        // or build a link with Url. An unknown code gives null, which tells the caller there is no
        // page to open.
        return topic ?? code switch
        {
            "BaseCut" or "LowParts" => "flat-base",
            "TooLarge" or "Split" => "split-to-fit",
            "SiteRaised" or "SiteTrueScale" => "site-relief",
            "Aligned" => "align",
            "SmartSplit" or "SmartSplitNone" => "smart-split",
            "PlanModelNone" or "PlanModel" => "plan-model",
            "KitNone" or "KitSmall" or "Kit" => "furniture-kit",
            "Resolution" => "detail-resolution",
            "GapsSealed" => "close-gaps",
            _ => null,
        };
    }

    /// The site's address.
    public const string Site = "https://solrazo.com";

    /// The settings help page; each topic is a fragment on it.
    public const string Page = "https://solrazo.com/settings.html";

    /// Opens a page on the default browser; returns false when there is no browser to open it in.
    public static bool Open(string url)
    {
        // Only these two exception types are turned into false. Win32Exception covers the case
        // where the shell finds nothing to open the target with, and InvalidOperationException
        // covers a start the process API refuses. Any other exception reaches the caller
        // unchanged.
        try
        {
            // UseShellExecute is required. With it, the shell receives the string and chooses the
            // program registered for it, which for a web address is the default browser. Without
            // it, .NET would try to run the string itself as an executable and fail. The Process
            // object returned is not kept or waited on, so the method returns at once.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // True means only that the shell accepted the request, not that a browser opened or
            // the page loaded.
            return true;
        }
        catch (Win32Exception) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Builds a link by appending "#" and the key to Page without escaping or checking the key.
    /// Url("close-gaps"), for example, gives Page followed by "#close-gaps". The site scrolls to
    /// the matching section only for keys the page defines, which the Topics keys are meant to be.
    /// An unknown key still produces a link, one that points to the top of the page.
    /// </summary>
    public static string Url(string key) => Page + "#" + key;

    /// A setting's title, its explanation, and how it reads by default.
    public sealed record Topic(string Title, string Text, string? Default = null);
}
