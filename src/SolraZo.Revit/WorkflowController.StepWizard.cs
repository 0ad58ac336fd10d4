/*
 * Drives the conversion workflow as a loop over wizard steps. Each step either shows an owned
 * modal window or hands the shared WorkflowSession to another controller, then moves forward, back
 * or out according to the returned outcome. The session caches links, scope decisions, approved
 * elements, the analysis report and downstream geometry, so back navigation can reuse them. When
 * an earlier step changes an input, the code clears the cached results that depend on it and
 * disposes the geometry snapshot before dropping it. The run exits with Cancel or Restart, and the
 * session is disposed on every exit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using System.Linq;
using SolraZo.Core;
using System.Windows.Threading;
using System;

namespace SolraZo.Revit;

public static class WorkflowController {
  /// <summary>
  /// Parents the WPF window to Revit's main window handle so the modal dialog stays above Revit,
  /// and returns the same window so calls can be chained.
  /// </summary>
  internal static T Owned<T>(T window, UIApplication app) where T : System.Windows.Window {
    new WindowInteropHelper(window).Owner = app.MainWindowHandle; return window;
  }
  /// <summary>Runs the session as a back-navigable state machine. Source decisions are generated before repository matching, and the approved Revit elements are analyzed again only when their inputs change.</summary>
  public static NavigationOutcome Run(UIApplication application) {
    UIDocument? contextDoc=application.ActiveUIDocument;
    // A missing active document or a family document ends the run before any session is created.
    if(contextDoc is null||contextDoc.Document.IsFamilyDocument){TaskDialog.Show("SolraZo","Open a Revit project and a 3D view first."); return NavigationOutcome.Cancel;}
    // The using declaration disposes the session on every return from the loop, including early
    // cancels.
    using var session=new WorkflowSession(application); var step=WorkflowStep.Source;
    while(step!=WorkflowStep.Completed){switch(step){
    case WorkflowStep.Source:{
      var selectedIds=contextDoc.Selection.GetElementIds(); session.SelectedCount=selectedIds.Count;
      // Links and the draft are created only on the first visit, so returning to Source keeps the
      // user's earlier choices.
      session.AvailableLinks??=RevitSourceCollector.CollectLinkInstances(session.Document);
      // With a selection the default extent is ActiveView3D; without one it is WholeModel.
      session.SourceDraft??=new(SourcePreset.StandardArchitecture,true,false,null,session.SelectedCount>0?GeometryExtentMode.ActiveView3D:GeometryExtentMode.WholeModel);
      var source=Owned(new SourceSelectionWindow(session.AvailableLinks,session.SelectedCount,session.SourceDraft,session.SourceSummary),application);source.ShowDialog();
      if(source.Outcome!=NavigationOutcome.Next)return NavigationOutcome.Cancel;
      // Unless the extent mode is ActiveView3D, the active view must be a non-template View3D.
      if(source.Draft.ExtentMode!=GeometryExtentMode.ActiveView3D&&(contextDoc.ActiveView is not View3D source3d||source3d.IsTemplate)){TaskDialog.Show("SolraZo","Open a non-template 3D view, or select architectural elements before running SolraZo.");return NavigationOutcome.Cancel;}
      var source3dV=contextDoc.ActiveView as View3D;
      // Scope is collected again when no decisions exist yet or when SourceScopeNeedsRecompute
      // finds that the new draft differs from the stored one. For that reason the comparison runs
      // before the stored draft is overwritten.
      bool sourceChanged=session.ScopeDecisions is null||WorkflowNavigation.SourceScopeNeedsRecompute(session.SourceDraft,source.Draft);
      session.SourceDraft=source.Draft;
      if(sourceChanged){
        var scope=RevitSourceCollector.CollectScope(session.Document,source3dV,selectedIds.ToList(),session.SourceDraft,session.AvailableElements,out var sourceBounds);
        session.SourceSummary=new(scope.Count(c=>c.Choice==ScopeChoice.Include),scope.Count(c=>c.Choice==ScopeChoice.Exclude),sourceBounds,"Source scope");
        // Existing decisions are passed through RetainMatchingScope against the fresh scope
        // instead of being replaced. A null or empty list takes the fresh scope as it is.
        if(session.ScopeDecisions is { Count: > 0 })session.ScopeDecisions=WorkflowNavigation.RetainMatchingScope(session.ScopeDecisions,scope).ToList();else session.ScopeDecisions=scope;
        // A new scope invalidates every later result: enclosure, analysis, exterior data, geometry
        // snapshot, replacements, originals, and the batch and export drafts.
        session.ResetEnclosure();session.AnalysisReport=null;session.ExteriorInput=null;session.ExteriorResult=null;session.GeometrySnapshot?.Dispose();session.GeometrySnapshot=null;session.Replacements.Clear();session.Originals.Clear();session.BatchDraft=null;session.ExportOptionsDraft=null;}
      // Recorded so that Setup can tell whether its selection choice differs from the extent used
      // to collect the current scope.
      session.PreviousUseSelection=session.SourceDraft is { ExtentMode: GeometryExtentMode.ActiveView3D };
      step=WorkflowStep.Setup;break;}
    case WorkflowStep.Setup:{
      var selectedIds=contextDoc.Selection.GetElementIds(); session.SelectedCount=selectedIds.Count;
      // Saved setup values are reused, but ScopeIndex is recomputed on each visit. It is 0 when
      // the extent is ActiveView3D and something is selected, and 1 otherwise.
      var setupDraft=(session.SetupDraft??new(0,"1:100",0,"220","220","250","1.2","0.4")) with { ScopeIndex=session.SourceDraft is { ExtentMode: GeometryExtentMode.ActiveView3D} && session.SelectedCount>0?0:1 };
      var sourceText=WorkflowNavigation.FormatSourceSummary(session.SourceDraft);
      var setup=Owned(new SetupWindow(session.SelectedCount,setupDraft,sourceSelectionAvailable:true,sourceSummary:sourceText,preferences:session.ReviewPreferences),application);setup.ShowDialog();
      if(setup.Outcome==NavigationOutcome.Previous){step=WorkflowStep.Source;break;}
      if(setup.Outcome!=NavigationOutcome.Next)return NavigationOutcome.Cancel;
      // If the user chose not to use the selection, the active view must be a non-template 3D
      // view.
      if(!setup.UseSelection&&contextDoc.ActiveView is not View3D view|| !setup.UseSelection&&(contextDoc.ActiveView as View3D)!.IsTemplate){TaskDialog.Show("SolraZo","Open a non-template 3D view, or select architectural elements before running SolraZo.");return NavigationOutcome.Cancel;}
      var doc=session.Document;
      // A missing or different earlier choice switches the extent mode to match, collects scope
      // again and clears dependent results as the Source step does, but leaves the export options
      // draft unchanged.
      if(session.PreviousUseSelection is not { } prior||prior!=setup.UseSelection){
        var view3D=(contextDoc.ActiveView as View3D)!;
        var extentMode=setup.UseSelection?GeometryExtentMode.ActiveView3D:GeometryExtentMode.WholeModel;
        session.SourceDraft=(session.SourceDraft??new(SourcePreset.StandardArchitecture,true,false,null,GeometryExtentMode.WholeModel)) with { ExtentMode=extentMode };
        var scope=RevitSourceCollector.CollectScope(doc,view3D,selectedIds.ToList(),session.SourceDraft,session.AvailableElements,out var bounds);
        session.SourceSummary=new(scope.Count(c=>c.Choice==ScopeChoice.Include),scope.Count(c=>c.Choice==ScopeChoice.Exclude),bounds,WorkflowNavigation.FormatSourceSummary(session.SourceDraft));
        if(session.ScopeDecisions is { Count: > 0 })session.ScopeDecisions=WorkflowNavigation.RetainMatchingScope(session.ScopeDecisions,scope).ToList();else session.ScopeDecisions=scope;
        session.ResetEnclosure();session.AnalysisReport=null;session.ExteriorInput=null;session.ExteriorResult=null;session.GeometrySnapshot?.Dispose();session.GeometrySnapshot=null;session.Replacements.Clear();session.Originals.Clear();session.BatchDraft=null;session.PreviousUseSelection=setup.UseSelection;
      }
      // On a profile change, the representation session is updated only when Scale or MinWall
      // differ, and that update also drops the batch draft. Analysis, enclosure and exterior data
      // are cleared for any difference.
      if(session.Profile is not null&&session.Profile!=setup.Profile){
        if(session.RepresentationSession is not null){
          if(session.Profile.Scale!=setup.Profile.Scale||session.Profile.MinWall!=setup.Profile.MinWall){
            session.RepresentationSession.SetProfile(setup.Profile);
            session.BatchDraft=null;
          }
        }
        session.AnalysisReport=null;
        session.ResetEnclosure();session.ExteriorInput=null;session.ExteriorResult=null;session.GeometrySnapshot?.Dispose();session.GeometrySnapshot=null;
      }
      // A profile change asks massing to be recomputed automatically. Only in this case may an automatic coarsening be discarded.
      if(session.Profile!=setup.Profile&&session.MassingAutoCoarsened){session.MassingOptions=session.MassingOptions with {PitchMm=null};session.MassingAutoCoarsened=false;}
      session.Profile=setup.Profile;session.SetupDraft=setup.Draft;step=WorkflowStep.Scope;break;}
    case WorkflowStep.Scope:{
      // Decisions from the review window are stored before the outcome is checked, so edits
      // survive going back or cancelling.
      var scope=Owned(new ScopeReviewWindow(session.ScopeDecisions, session.ReviewPreferences),application);scope.ShowDialog();session.ScopeDecisions=scope.Decisions.ToList();
      if(scope.Outcome==NavigationOutcome.Previous){step=WorkflowStep.Setup;break;}
      if(scope.Outcome!=NavigationOutcome.Next)return NavigationOutcome.Cancel;
      // If available elements exist, the decisions resolve to entries that keep their source link.
      // Otherwise, or if that resolution yields nothing, elements are resolved from the host
      // document.
      var approved=session.AvailableElements.Count>0?ArchitectureScope.Resolve(session.ScopeDecisions,session.AvailableElements):null;
      session.ApprovedResolvedElements=approved; // Preserve source provenance for repository replacements. Multiple link instances can contain the same source ID.
      var elements=approved is { Count: > 0 }?approved.Select(r=>r.Element).ToList():ArchitectureScope.Resolve(session.Document,session.ScopeDecisions.ToArray());
      var previousElementIds=elements.Select(e=>e.Id.Value).ToList();
      // Compares the element IDs stored from the last analysis with the IDs just resolved.
      var analysisInputChanged=WorkflowNavigation.AnalysisNeedsRecompute(session.Profile,session.Profile,session.ApprovedElements?.Select(e=>e.Id.Value).ToList(),previousElementIds);
        // Analysis runs again only when its input changed or no report exists. A rerun stores the
        // exact elements used and clears the geometry, enclosure and exterior results derived from
        // the old report.
        if(analysisInputChanged||session.AnalysisReport is null){
          // Store the exact Revit element scope used by massing.
          session.ApprovedElements=elements;
          session.AnalysisReport=approved is { Count: > 0 }?ArchitectureScope.Analyze(approved,session.Profile):ArchitectureScope.Analyze(elements,session.Profile);session.GeometrySnapshot?.Dispose();session.GeometrySnapshot=null;session.ResetEnclosure();session.ExteriorInput=null;session.ExteriorResult=null;
        }
        step=WorkflowStep.Report;break;}
    // The subtitle names the extent source and how many elements scope excluded. Restart leaves
    // the run, and any outcome other than Previous, Restart or Next cancels.
    case WorkflowStep.Report:{var doc=session.Document;var report=Owned(new ReportWindow(session.AnalysisReport!,$"{doc.Title} — {(session.PreviousUseSelection==true?"Selection":"Active 3D view")} — {session.ScopeDecisions.Count(s=>s.Choice==ScopeChoice.Exclude)} excluded by scope. Curtain hosts own their components. Whole-element bounds are used, including geometry outside a section box."),application);report.ShowDialog();if(report.Outcome==NavigationOutcome.Previous){step=WorkflowStep.Scope;break;}if(report.Outcome==NavigationOutcome.Restart)return NavigationOutcome.Restart;if(report.Outcome!=NavigationOutcome.Next)return NavigationOutcome.Cancel;step=WorkflowStep.Massing;break;}
    // Previous returns to Report and BackToScope returns to Scope. Restart is passed up, and every
    // other result ends as Cancel.
    case WorkflowStep.Massing:{var result=MassingController.Run(session);if(result==NavigationOutcome.Previous)step=WorkflowStep.Report;else if(result==NavigationOutcome.BackToScope)step=WorkflowStep.Scope;else return result==NavigationOutcome.Restart?NavigationOutcome.Restart:NavigationOutcome.Cancel;break;}
    // The preparation draft is kept whatever the outcome. Standard mode goes through ExteriorSTL,
    // other modes go straight to ExportFolder, and Previous returns to Report.
    case WorkflowStep.Prepare:{var prepare=Owned(new PreparationWindow(session.Profile!,session.PreparationDraft),application);prepare.ShowDialog();session.PreparationDraft=prepare.Draft;if(prepare.Outcome==NavigationOutcome.Previous)step=WorkflowStep.Report;else if(prepare.Outcome!=NavigationOutcome.Next)return NavigationOutcome.Cancel;else if(session.PreparationDraft.Mode==PreparationMode.Standard)step=WorkflowStep.ExteriorSTL;else step=WorkflowStep.ExportFolder;break;}
    // Next continues to ExportFolder and Previous returns to Prepare; Restart is passed up and any
    // other result cancels.
    case WorkflowStep.ExteriorSTL:{var result=ExteriorExportController.Run(session);if(result==NavigationOutcome.Previous)step=WorkflowStep.Prepare;else if(result==NavigationOutcome.BackToScope)step=WorkflowStep.Scope;else if(result==NavigationOutcome.Next)step=WorkflowStep.ExportFolder;else return result==NavigationOutcome.Restart?NavigationOutcome.Restart:NavigationOutcome.Cancel;break;}
    // Previous returns to Prepare and BackToScope returns to Scope. Restart is passed up, and
    // every other result, Next included, ends as Cancel.
    case WorkflowStep.ExportFolder:{var result=ExportController.Run(session);if(result==NavigationOutcome.Previous)step=WorkflowStep.Prepare;else if(result==NavigationOutcome.BackToScope)step=WorkflowStep.Scope;else return result==NavigationOutcome.Restart?NavigationOutcome.Restart:NavigationOutcome.Cancel;break;}
    }}return NavigationOutcome.Restart;
  }
}
