/*
 * Helpers for the window's modes and bulk decisions. They seed a decision from an earlier pass,
 * switch between beginner guidance and professional group cards, and turn all pending issues into
 * kept originals before resyncing each group card.
 */
namespace SolraZo.Revit;
using System.Collections.Generic;using System.Linq;using System.Windows;using System.Windows.Controls;using SolraZo.Core;
public sealed partial class BatchRepresentationWindow
{
    /// <summary>
    /// Reuses the earlier decision for the same element and reason when one exists; otherwise the
    /// issue starts pending and unapproved.
    /// </summary>
    static RepresentationDecision InitialDecision(Dictionary<(long,RepresentationReason), RepresentationDecision> prevMap, RepresentationIssue issue)
        =>prevMap!=null&&prevMap.TryGetValue((issue.ElementId,issue.Reason),out var previous)?previous:new RepresentationDecision(issue,RepresentationAction.ChooseAction,false);

    void UpdateControlsVisibility(Button recommend, StackPanel guidance, StackPanel unresolvedActions)
    {recommend.IsEnabled=choices.Values.Any(d=>d.Action==RepresentationAction.ChooseAction);guidance.Visibility=preferences.Professional?Visibility.Collapsed:Visibility.Visible;foreach(var groupCard in groupCards)groupCard.Visibility=preferences.Professional?Visibility.Visible:Visibility.Collapsed;unresolvedActions.Visibility=preferences.Professional?Visibility.Visible:Visibility.Collapsed;Refresh();}

    /// <summary>
    /// Expects a WrapPanel whose second child is the professional radio button.
    /// </summary>
    static void SelectProfessionalMode(FrameworkElement mode)=>((RadioButton)((WrapPanel)mode).Children[1]).IsChecked=true;

    void DecideRemaining(Button recommend)
    {foreach(var key in choices.Keys.ToArray())if(choices[key].Action==RepresentationAction.ChooseAction)choices[key]=choices[key] with{Action=RepresentationAction.RetainOriginals};foreach(var group in refreshGroups)group();Refresh();recommend.IsEnabled=choices.Values.Any(d=>d.Action==RepresentationAction.ChooseAction);}
}
