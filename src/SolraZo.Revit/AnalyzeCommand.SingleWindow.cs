/*
 * Runs the studio as a Revit command. It refuses to start without an active project document, then
 * shows the studio window modally and reports success only when the window ends with a saved path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System;
namespace SolraZo.Revit;
/// <summary>Opens the SolraZo studio. The command is read-only, so the Revit model is not changed.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class AnalyzeCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        var ui = data.Application.ActiveUIDocument;
        // A family document is refused too, even though it has an active UI document.
        if (ui == null || ui.Document.IsFamilyDocument)
        {
            TaskDialog.Show("SolraZo", "Open a Revit project and a 3D view first.");
            return Result.Cancelled;
        }
        try
        {
            var window = WorkflowController.Owned(new StudioWindow(new StudioHost(data.Application)), data.Application);
            window.ShowDialog();
            // Closing the studio without saving counts as Cancelled.
            return window.SavedPath != null ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception ex)
        {
            // Setting message passes the error text back to Revit as well as showing it in the
            // dialog.
            message = ex.Message;
            TaskDialog.Show("SolraZo", "SolraZo could not continue: " + ex.Message +
                "\n\nYour Revit model was not changed.\n" + BuildInfo.Label);
            return Result.Cancelled;
        }
    }
}
