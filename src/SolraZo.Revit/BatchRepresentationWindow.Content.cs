/*
 * Wires one group card of the batch representation review. A shared action combo and an approval
 * checkbox drive the decisions of every issue in the group. An expander builds per-issue rows on
 * demand, each with its own combo, preview button and approve button. All edits go into the
 * window's choices map and replacementErrors set, then call Refresh so window-wide buttons and
 * counts follow. The syncing flags stop control updates made by code from feeding back into the
 * handlers that write decisions.
 */
namespace SolraZo.Revit;
using System;using System.Collections.Generic;using System.Linq;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using SolraZo.Core;
public sealed partial class BatchRepresentationWindow
{
    /// <summary>
    /// Returns syncAction so the card's combo can be resynced after decisions change outside it.
    /// prepareReplacement builds the summary text for one issue and may throw, and preview receives
    /// the element id when a preview is requested.
    /// </summary>
    Action WireGroupCard(RepresentationIssue[] group,CheckBox approve,ComboBox actionBox,Expander expand,StackPanel summaries,StackPanel individual,Func<RepresentationIssue,string> prepareReplacement,Action finishPreparation,Action<long> preview)
    {
        // Element ids of issues whose replacement preparation failed in the last reset; these
        // issues cannot be approved or previewed.
        var errors=new HashSet<long>();
        // Set while code assigns approve.IsChecked, so the Checked and Unchecked handlers do not
        // rewrite approvals.
        bool syncingApproval=false;
        // Set while code changes actionBox or rebuilds the rows, so the SelectionChanged handlers
        // skip writing decisions.
        bool syncing=false;
        void syncAction()
        {
            syncing=true;
            // Collects the distinct actions in the group; a single shared action selects its
            // label, while any mix leaves the combo at -1 so no label shows.
            var actions=group.Select(i=>choices[(i.ElementId,i.Reason)].Action).Distinct().ToArray();
            actionBox.SelectedIndex=actions.Length==1?(int)actions[0]:-1; // -1 = mixed
            syncing=false;
            /* Rebuild individual items so per-item actions are always applied */
            if(expand.IsExpanded)rebuild();
        }
        void resetSummaries()
        {
            summaries.Children.Clear();
            errors.Clear();
            // Clears this group's earlier failures from the window-wide set before preparing
            // again, so a changed action starts out unfailed.
            foreach(var issue in group)replacementErrors.Remove((issue.ElementId,issue.Reason));
            try{
                // Only issues set to review replacements are prepared. A failure unapproves that
                // issue, records it locally by element id and window-wide by key, and shows a
                // message in place of a summary. A cancellation sets DialogResult false and
                // returns without updating approval state.
                foreach(var issue in group.Where(i=>choices[(i.ElementId,i.Reason)].Action==RepresentationAction.ReviewApproximateReplacements))
                {try{summaries.Children.Add(Layout.Text(prepareReplacement(issue),12));}
                catch(OperationCanceledException)
                {
                    DialogResult=false;
                    return;}
                catch(Exception ex)
                {choices[(issue.ElementId,issue.Reason)]=choices[(issue.ElementId,issue.Reason)] with{ReplacementApproved=false};errors.Add(issue.ElementId);replacementErrors.Add((issue.ElementId,issue.Reason));summaries.Children.Add(Layout.Text($"{issue.ElementId}: Replacement unavailable - {ex.Message}. Choose retain or exclude.",12));}}
            }
            finally{
                // Runs after the preparation attempts, even when one was cancelled or failed.
                finishPreparation?.Invoke();
            }
            updateApprovalState();
            Refresh();
        }
        void updateApprovalState()
        {
            // An empty list hides the group checkbox and unchecks it; otherwise the box is checked
            // only when every approvable issue is already approved.
            var approvableIssues=group.Where(i=>choices[(i.ElementId,i.Reason)].Action==RepresentationAction.ReviewApproximateReplacements&&!errors.Contains(i.ElementId)).ToList();
            if(approvableIssues.Count==0){approve.Visibility=Visibility.Collapsed;syncingApproval=true;approve.IsChecked=false;syncingApproval=false;}
            else
            {
                approve.Visibility=Visibility.Visible;bool allApproved=approvableIssues.All(i=>choices[(i.ElementId,i.Reason)].ReplacementApproved);syncingApproval=true;approve.IsChecked=allApproved;syncingApproval=false;
            }
        }
        void applyApproval()
        {
            foreach(var issue in group)
            {
                var decision=choices[(issue.ElementId,issue.Reason)];
                // Checking the group box approves only review issues without a failure; unchecking
                // it sets each review issue in the group to unapproved.
                if(decision.Action==RepresentationAction.ReviewApproximateReplacements)
                    choices[(issue.ElementId,issue.Reason)]=decision with{ReplacementApproved=approve.IsChecked==true&&!errors.Contains(issue.ElementId)};
            }
            Refresh();
        }
        void rebuild()
        {
            syncing=true;
            // Rows are recreated from the current choices each time, and the keyed dictionaries
            // and reveal entries are overwritten with the new controls.
            individual.Children.Clear();
            foreach(var issue in group)
            {var key=(issue.ElementId,issue.Reason);var rowLabel=Layout.Text($"{issue.ElementId} · {issue.Reason}: {issue.PrintedDimensions}",12);individual.Children.Add(rowLabel);rowLabels[key]=rowLabel;
            // The combo index is the action's integer value, so Labels must stay in the same order
            // as RepresentationAction.
            var one=new ComboBox{ItemsSource=Labels,SelectedIndex=(int)choices[(issue.ElementId,issue.Reason)].Action};
            individual.Children.Add(one);
                    // A per-item change replaces the decision with an unapproved one, prepares the
                    // group's summaries again, and then resyncs the group combo, which rebuilds
                    // these rows.
                    one.SelectionChanged+=(_,_)=>{if(syncing)return;choices[(issue.ElementId,issue.Reason)]=new(issue,(RepresentationAction)one.SelectedIndex,false);resetSummaries();syncAction();updateApprovalState();};
            var previewButton=Layout.Button("Preview proposed replacement");
            previewButton.HorizontalAlignment=HorizontalAlignment.Left;
            previewButton.Margin=new Thickness(0,3,0,8);
            individual.Children.Add(previewButton);
            previewButtons[key]=previewButton;
            var approveOne=Layout.Button("Approve this replacement");
            approveOne.IsEnabled=choices[key].Action==RepresentationAction.ReviewApproximateReplacements&&!errors.Contains(issue.ElementId);
            individual.Children.Add(approveOne);
            approvalButtons[key]=approveOne;
            approveOne.Click+=(_,_)=>{if(approveOne.IsEnabled){choices[key]=choices[key] with{ReplacementApproved=true};updateApprovalState();Refresh();}};
            // Replaces the placeholder reveal. If the card is collapsed, expanding it fires
            // rebuild, which installs a fresh reveal for this key that the recursive call then
            // runs. It labels the row with the unresolved reason, highlights it, scrolls to it,
            // and focuses the approve button, or the combo when a replacement failed or another
            // action is chosen.
            reveal[key]=()=>{if(!expand.IsExpanded){expand.IsExpanded=true;reveal[key]();return;} rowLabel.Text=$"{issue.ElementId} · {issue.Reason}: {UnresolvedReason(key)}";rowLabel.Background=Brushes.LightGoldenrodYellow;individual.UpdateLayout();rowLabel.BringIntoView();if(choices[key].Action==RepresentationAction.ReviewApproximateReplacements&&!replacementErrors.Contains(key))approveOne.Focus();else one.Focus();};
            previewButton.Click+=(_,_)=>{if(choices[(issue.ElementId,issue.Reason)].Action==RepresentationAction.ReviewApproximateReplacements&&!errors.Contains(issue.ElementId))preview(issue.ElementId);};
            }
            syncing=false;
            Refresh();
        }
        foreach(var issue in group)
        {
            var key=(issue.ElementId,issue.Reason);
            // Placeholder used before the rows exist: expanding fires the Expanded handler below,
            // whose rebuild replaces this entry, so the call that follows runs the real reveal.
            reveal[key]=()=>{expand.IsExpanded=true;reveal[key]();};
        }
        expand.Expanded+=(_,_)=>rebuild();
        approve.Checked+=(_,_)=>{if(!syncingApproval)applyApproval();};
        approve.Unchecked+=(_,_)=>{if(!syncingApproval)applyApproval();};
        // Ignores changes made by code and the -1 mixed state. Otherwise every issue gets the
        // chosen action with approval cleared, summaries are prepared again, and open rows are
        // rebuilt.
        actionBox.SelectionChanged+=(_,_)=>{if(syncing||actionBox.SelectedIndex<0)return;foreach(var issue in group)choices[(issue.ElementId,issue.Reason)]=new(issue,(RepresentationAction)actionBox.SelectedIndex,false);resetSummaries();if(expand.IsExpanded)rebuild();};
        return syncAction;
    }
}
