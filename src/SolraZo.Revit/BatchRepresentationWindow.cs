/*
 * Holds the review window's decision state and the logic that reads it: one decision per element
 * and reason, plus per-key controls and reveal actions registered by the group cards. Refresh
 * recomputes button states, badge counts and status text from choices and replacementErrors. It is
 * called after each change. Find-next cycles through displayOrder to reveal the next unresolved
 * issue, and the navigation handlers set Outcome before closing.
 */
namespace SolraZo.Revit;
using System;using System.Collections.Generic;using System.Linq;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using SolraZo.Core;
public sealed partial class BatchRepresentationWindow:Window{readonly Dictionary<(long,RepresentationReason),RepresentationDecision>choices;static readonly string[]Labels={"Choose action","Retain originals","Exclude","Review approximate replacements"};readonly Button next;readonly TextBlock status;readonly Button unresolvedLink;readonly Button findNext;readonly List<(long,RepresentationReason)>displayOrder;readonly Dictionary<(long,RepresentationReason),Action>reveal;readonly Dictionary<(long,RepresentationReason),TextBlock>rowLabels;readonly HashSet<(long,RepresentationReason)>replacementErrors;readonly Dictionary<(long,RepresentationReason),Button>approvalButtons;readonly Dictionary<(long,RepresentationReason),Button>previewButtons;readonly Border beginnerSummaryCard;readonly TextBlock beginnerSummaryBody;readonly TextBlock beginnerSummaryStatus;readonly TextBlock resolvedBadgeText;readonly TextBlock needsBadgeText;readonly TextBlock failedBadgeText;readonly List<Action>refreshGroups;readonly List<FrameworkElement>groupCards;readonly ReviewPreferences preferences;Action showProfessional;int lastFound;
public IReadOnlyList<RepresentationDecision>Decisions=>choices.Values.ToArray();public(long,RepresentationReason)?HighlightedIssue{get;private set;}
/// <summary>
/// Starts one past lastFound and wraps. For example, with 5 issues and lastFound 3 it checks
/// indices 4, 0, 1, 2, 3, while the initial 0 starts the search at index 1. The first unresolved
/// issue clears older highlights and is revealed. When none remains, or the order is empty,
/// HighlightedIssue becomes null.
/// </summary>
public void FindNextUnresolved(){showProfessional();for(int offset=1;offset<=displayOrder.Count;offset++){int index=(lastFound+offset)%displayOrder.Count;var key=displayOrder[index];if(!RepresentationSession.IsResolved(choices[key])){foreach(var row in rowLabels.Values)row.Background=Brushes.Transparent;lastFound=index;HighlightedIssue=key;reveal[key]();return;}}HighlightedIssue=null;}
/// <summary>
/// A failed replacement takes priority; any chosen action other than choose-action is reported as
/// awaiting approval.
/// </summary>
string UnresolvedReason((long,RepresentationReason)key)=>replacementErrors.Contains(key)?"Replacement failed: choose retain or exclude.":choices[key].Action!=RepresentationAction.ChooseAction?"Replacement approval is required.":"Choose an action.";
/// <summary>
/// Any failed replacement blocks continuing, even if every decision counts as resolved.
/// </summary>
public bool CanContinue=>replacementErrors.Count==0&&choices.Values.All(RepresentationSession.IsResolved);
public NavigationOutcome Outcome{get;private set;}
void GoBack(object sender,RoutedEventArgs e){Outcome=NavigationOutcome.Back;DialogResult=false;Close();}
/// <summary>
/// In beginner mode, pending issues are first set to retain originals and the group cards are
/// resynced; CanContinue must still hold afterwards. Professional mode never fills them in.
/// </summary>
void ContinueToExport(object sender,RoutedEventArgs e){if(!preferences.Professional&&choices.Values.Any(d=>d.Action==RepresentationAction.ChooseAction)){foreach(var key in choices.Keys.ToArray())if(choices[key].Action==RepresentationAction.ChooseAction)choices[key]=choices[key] with{Action=RepresentationAction.RetainOriginals};foreach(var group in refreshGroups)group();Refresh();}if(CanContinue){Outcome=NavigationOutcome.Continue;DialogResult=true;Close();}}
/// <summary>
/// Cancel only closes and leaves DialogResult unset, while Back sets it false first.
/// </summary>
void CancelReview(object sender,RoutedEventArgs e){Outcome=NavigationOutcome.Cancel;Close();}
/// <summary>
/// Approve buttons show only for review actions and are disabled once approved or failed; preview
/// buttons show for review actions and are disabled only on failure.
/// </summary>
void Refresh(){foreach(var pair in approvalButtons){var decision=choices[pair.Key];pair.Value.Visibility=decision.Action==RepresentationAction.ReviewApproximateReplacements?Visibility.Visible:Visibility.Collapsed;pair.Value.IsEnabled=decision.Action==RepresentationAction.ReviewApproximateReplacements&&!decision.ReplacementApproved&&!replacementErrors.Contains(pair.Key);pair.Value.Content=decision.ReplacementApproved?"Replacement approved":"Approve this replacement";}foreach(var pair in previewButtons){var decision=choices[pair.Key];pair.Value.Visibility=decision.Action==RepresentationAction.ReviewApproximateReplacements?Visibility.Visible:Visibility.Collapsed;pair.Value.IsEnabled=decision.Action==RepresentationAction.ReviewApproximateReplacements&&!replacementErrors.Contains(pair.Key);}
// Beginner mode may continue with pending issues, since ContinueToExport retains them, but not
// with a failure or any other unresolved decision; professional mode needs CanContinue. The
// beginner summary is updated only when its text blocks exist. Its status reports failed or
// unapproved replacements before pending ones.
var canContinueBeginner=choices.Values.All(d=>d.Action==RepresentationAction.ChooseAction||RepresentationSession.IsResolved(d))&&!replacementErrors.Any();next.IsEnabled=preferences.Professional?CanContinue:canContinueBeginner;int unresolved=choices.Values.Count(d=>!RepresentationSession.IsResolved(d));int resolved=choices.Values.Count(RepresentationSession.IsResolved);int failed=replacementErrors.Count;resolvedBadgeText.Text=$"✓ Resolved: {resolved}";needsBadgeText.Text=$"⚠ Needs decision: {unresolved}";failedBadgeText.Text=$"✕ Failed: {failed}";if(failedBadgeText.Parent is Border failedBadge)failedBadge.Visibility=failed>0?Visibility.Visible:Visibility.Collapsed;unresolvedLink.Content=$"{unresolved} unresolved issues";unresolvedLink.IsEnabled=findNext.IsEnabled=unresolved>0;status.Text=unresolved>0?"Use beginner decisions for pending items, or Professional for manual choices and replacement approvals.":$"Ready: {choices.Values.Count(d=>d.Action==RepresentationAction.RetainOriginals)} kept original · {choices.Values.Count(d=>d.Action==RepresentationAction.Exclude)} excluded · {choices.Values.Count(d=>d.Action==RepresentationAction.ReviewApproximateReplacements)} replacements approved.";if(unresolved==0){HighlightedIssue=null;foreach(var row in rowLabels.Values)row.Background=Brushes.Transparent;} if(beginnerSummaryBody!=null&&beginnerSummaryStatus!=null){int retainedCount=choices.Values.Count(d=>d.Action==RepresentationAction.RetainOriginals);int pendingCount=choices.Values.Count(d=>d.Action==RepresentationAction.ChooseAction);int excludedCount=choices.Values.Count(d=>d.Action==RepresentationAction.Exclude);int replacementCount=choices.Values.Count(d=>d.Action==RepresentationAction.ReviewApproximateReplacements);beginnerSummaryBody.Text=$"Retained original: {retainedCount} · Excluded: {excludedCount} · Replacements: {replacementCount}.";if(failed>0||choices.Values.Any(d=>d.Action==RepresentationAction.ReviewApproximateReplacements&&!d.ReplacementApproved))beginnerSummaryStatus.Text="Replacement decisions still need attention. Switch to Professional to review approvals or choose how to handle failed replacements.";else if(pendingCount>0)beginnerSummaryStatus.Text=$"Pending details: {pendingCount} issues. Click 'Continue to export →' or 'Decide remaining items for me' to keep original geometry.";else beginnerSummaryStatus.Text="✓ All model details resolved. Ready for export.";}}
}
