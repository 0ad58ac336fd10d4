/*
 * Runs the add-in's one command. It first checks that a project document is open, then shows the
 * Studio window modally over and over. Whenever the window asks for a selection in Revit, the
 * command makes that pick and reopens the window with the result. It stops when a window closes
 * without such a request.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// The single, read-only SolraZo command. It owns one live Studio window.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class AnalyzeCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uiDoc = data.Application.ActiveUIDocument;
        // A missing active document or a family editor document is turned away before any window
        // opens.
        if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
        {
            TaskDialog.Show("SolraZo", "Open a Revit project and a 3D view first.");
            return Result.Cancelled;
        }

        try
        {
            var host = new StudioHost(data.Application);
            PickResult? pickResult = null;
            var committed = false;
            while (true)
            {
                var studio = WorkflowController.Owned(new StudioWindow(host, pickResult), data.Application);
                studio.ShowDialog();
                // This flag carries over every round, so a file saved in an earlier round still
                // gives Succeeded after a later round closes without saving.
                committed |= studio.SavedPath != null;
                var request = studio.PickRequest;
                if (request == null) return committed ? Result.Succeeded : Result.Cancelled;
                // The pick happens between two window instances, and its result is handed to the
                // next StudioWindow.
                pickResult = host.PickInRevit(
                    request.Candidates, request.Included, request.GenericOnly, request.Purpose);
            }
        }
        catch (Exception ex)
        {
            // STL export is file-only. Modal UI cancellation must not leave a pending Revit
            // document/selection change behind; return a normal cancelled result instead.
            message = ex.Message;
            TaskDialog.Show("SolraZo",
                $"SolraZo could not continue: {ex.Message}\n\nYour Revit model was not changed.\n{BuildInfo.Label}");
            return Result.Cancelled;
        }
    }
}
