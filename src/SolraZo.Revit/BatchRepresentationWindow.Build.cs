/*
 * Builds the batch review window in one constructor. It seeds a decision for each issue, keyed by
 * element id and reason and reusing any earlier decision for that key. It then lays out the footer
 * buttons, the count badges, the guidance and summary panel, the unresolved-issue buttons and the
 * mode switch. Last it adds one card per issue group. The collections set up here are shared with
 * the other members of this partial class: each card's refresh action goes into refreshGroups, and
 * displayOrder keeps the keys in on-screen order.
 */
namespace SolraZo.Revit;
using System.Windows;using System.Windows.Controls;using System.Windows.Media;using SolraZo.Core;
public sealed partial class BatchRepresentationWindow
{
    /// <summary>
    /// One card per category, family, type and reason. Decisions from an earlier pass are kept for
    /// the issues that reappear; prepareReplacement describes a replacement (or throws when there is
    /// none), finishPreparation runs after each preparation round and preview shows one element.
    /// </summary>
    public BatchRepresentationWindow(IReadOnlyList<RepresentationIssue> issues, ReviewPreferences preferences, IReadOnlyList<RepresentationDecision>? previous,
        Func<RepresentationIssue, string> prepareReplacement, Action finishPreparation, Action<long> preview)
    {
        this.preferences = preferences;
        // Keying by element id and reason means a previous decision carries over only when the
        // same element comes back with the same reason. A later duplicate in previous overwrites
        // an earlier one, and a null previous counts as empty.
        var prevMap = new Dictionary<(long, RepresentationReason), RepresentationDecision>();
        foreach (var decision in previous ?? []) prevMap[(decision.Issue.ElementId, decision.Issue.Reason)] = decision;
        // Every collection is created before any card is wired, because the sync actions and click
        // handlers built below read and fill them.
        choices = new(); displayOrder = new(); reveal = new(); rowLabels = new(); replacementErrors = new();
        approvalButtons = new(); previewButtons = new(); refreshGroups = new(); groupCards = new(); lastFound = -1;
        // Issues that share an element id and reason keep a single entry, and the last one wins.
        foreach (var issue in issues) choices[(issue.ElementId, issue.Reason)] = InitialDecision(prevMap, issue);

        Layout.Style(this, "SolraZo | Model details review", 1040, 760);
        var root = new DockPanel { Margin = new Thickness(28, 22, 28, 18) }; Content = root;
        var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        status = Layout.Text("", 12); footer.Children.Add(status);
        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0) }; footer.Children.Add(actions);
        var back = Layout.BackButton("← Back"); back.Click += GoBack; DockPanel.SetDock(back, Dock.Left); actions.Children.Add(back);
        var cancel = Layout.Button("Cancel"); cancel.IsCancel = true; cancel.Click += CancelReview; DockPanel.SetDock(cancel, Dock.Right); actions.Children.Add(cancel);
        // IsDefault makes Enter run ContinueToExport, just as IsCancel on the cancel button maps
        // Escape to CancelReview.
        next = Layout.Button("Continue to export →"); next.IsDefault = true; next.Background = Layout.Accent; next.Foreground = Brushes.White; next.Click += ContinueToExport; actions.Children.Add(next);

        var stack = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var title = Layout.Text("Model details", 24); title.FontWeight = FontWeights.SemiBold; stack.Children.Add(title);
        stack.Children.Add(Layout.Text("Some details cannot print as modelled at this scale. Choose how each prints; your Revit model stays unchanged.", 13));
        var badges = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) }; stack.Children.Add(badges);
        // Each badge is added to the wrap panel, and the TextBlock inside it is returned so its
        // count text can be rewritten later. The cast assumes Layout.Badge returns a border whose
        // child is a TextBlock.
        TextBlock Badge(string text, Color back, Color ink) { var badge = Layout.Badge(text, back, ink); badge.Margin = new Thickness(0, 0, 10, 0); badges.Children.Add(badge); return (TextBlock)badge.Child; }
        resolvedBadgeText = Badge("✓ Resolved: 0", StudioTheme.Light.GoodBack, StudioTheme.Light.Good);
        needsBadgeText = Badge("⚠ Needs decision: 0", StudioTheme.Light.WarnBack, StudioTheme.Light.Warn);
        failedBadgeText = Badge("✕ Failed: 0", Color.FromRgb(250, 219, 216), StudioTheme.Light.Bad);

        var guidance = new StackPanel();
        guidance.Children.Add(Layout.Text("Let SolraZo decide the pending details: they keep their original geometry. Replacements still need your approval in Professional mode.", 13));
        var recommend = Layout.Button("Decide remaining items for me"); recommend.Click += (_, _) => DecideRemaining(recommend); guidance.Children.Add(recommend);
        var summaryPanel = new StackPanel();
        var summaryTitle = Layout.Text("DETAIL DECISION SUMMARY", 11); summaryTitle.Foreground = Layout.Accent; summaryTitle.FontWeight = FontWeights.Bold; summaryPanel.Children.Add(summaryTitle);
        beginnerSummaryBody = Layout.Text("", 13); summaryPanel.Children.Add(beginnerSummaryBody);
        beginnerSummaryStatus = Layout.Text("", 12); summaryPanel.Children.Add(beginnerSummaryStatus);
        beginnerSummaryCard = Layout.Card(summaryPanel); guidance.Children.Add(beginnerSummaryCard);
        var unresolvedActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        unresolvedLink = Layout.Button("0 unresolved issues"); unresolvedLink.Click += (_, _) => FindNextUnresolved(); unresolvedActions.Children.Add(unresolvedLink);
        findNext = Layout.Button("Find next unresolved ➔"); findNext.Click += (_, _) => FindNextUnresolved(); unresolvedActions.Children.Add(findNext);
        // Switching review mode reruns UpdateControlsVisibility, so the guidance and unresolved
        // controls follow the chosen mode.
        var mode = Layout.ReviewMode(preferences, _ => UpdateControlsVisibility(recommend, guidance, unresolvedActions));
        // The delegate is stored so code elsewhere in the class can switch the mode control to
        // Professional.
        showProfessional = () => SelectProfessionalMode(mode);
        stack.Children.Add(mode); stack.Children.Add(guidance); stack.Children.Add(unresolvedActions);

        foreach (var group in RepresentationSession.Group(issues))
        {
            var items = group.ToArray();
            var card = new StackPanel();
            var heading = Layout.Text($"{group.Key.Category} · {group.Key.Family} · {group.Key.Type} ({items.Length})", 15); heading.FontWeight = FontWeights.SemiBold; card.Children.Add(heading);
            // The first item's explanation stands for the whole group.
            card.Children.Add(Layout.Text($"{group.Key.Reason}: {items[0].Explanation}", 12));
            var actionBox = new ComboBox { ItemsSource = Labels, Margin = new Thickness(0, 6, 0, 6) }; card.Children.Add(actionBox);
            var approve = new CheckBox { Content = "Approve these replacements" }; card.Children.Add(approve);
            var summaries = new StackPanel(); card.Children.Add(summaries);
            var individual = new StackPanel();
            var expand = new Expander { Header = "Individual elements", Content = individual }; card.Children.Add(expand);
            var border = Layout.Card(card); groupCards.Add(border); stack.Children.Add(border);
            // WireGroupCard attaches the card's controls to the group's items and returns the
            // action that redraws the card from the current choices.
            var sync = WireGroupCard(items, approve, actionBox, expand, summaries, individual, prepareReplacement, finishPreparation, preview);
            // The sync action runs once at once, so each card shows the seeded decisions before
            // the user touches anything.
            refreshGroups.Add(sync); sync();
            displayOrder.AddRange(items.Select(i => (i.ElementId, i.Reason)));
        }
        // This runs after every card exists, so the first visibility pass covers the finished
        // layout.
        UpdateControlsVisibility(recommend, guidance, unresolvedActions);
    }
}
