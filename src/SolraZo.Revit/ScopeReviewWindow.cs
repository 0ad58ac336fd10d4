/*
 * Shows a WPF dialog where the user reviews per-element scope decisions, grouped into cards, and
 * sets each group to Include, Exclude or Review. The constructor groups the incoming decisions
 * into ScopeRow entries and builds one card with a choice picker for each. Every picker change
 * writes into the shared rows list, then refreshes the counters, badges and filter from it. A
 * guided mode shows a summary and an auto-decide button, while the professional mode shows the
 * filters and the card queue. Continue validates the choices expanded back to one decision per
 * element with ScopeRules.Validate; Back returns them unvalidated, and Cancel leaves Decisions
 * empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SolraZo.Core;

namespace SolraZo.Revit;

public sealed class ScopeReviewWindow : Window
{
    /// <summary>
    /// Palette used for cards, badges and highlights. Find next marks its target card with
    /// HighlightLine and WarnBack and resets every other card to Line and Panel.
    /// </summary>
    private static readonly Color Panel = StudioTheme.Light.Panel; private static readonly Color Line = StudioTheme.Light.Border;
    private static readonly Color Muted = StudioTheme.Light.Muted; private static readonly Color IncludedBack = StudioTheme.Light.GoodBack;
    private static readonly Color IncludedText = StudioTheme.Light.Good; private static readonly Color NeutralBack = Color.FromRgb(234, 242, 238);
    private static readonly Color CategoryBack = Color.FromRgb(227, 246, 238); private static readonly Color HighlightLine = Color.FromRgb(217, 162, 27);
    /// <summary>
    /// Each entry is one group of source decisions that share category, family, type, choice,
    /// reason and source. While the window is open, this list is the only place choices are stored,
    /// and the counters, filter, find-next and CollectDecisions all read it.
    /// </summary>
    private readonly List<ScopeRow> rows;
    /// <summary>
    /// updateRailSummary is filled through the out parameter of CreateGuidedRail. The counter
    /// TextBlocks are the child text blocks of the summary badges, and UpdateCounters rewrites
    /// them.
    /// </summary>
    private readonly Action<string> updateRailSummary; private readonly TextBlock includedCounter, reviewCounter, excludedCounter, totalSummary, errorText;
    private readonly CheckBox unresolvedOnlyCheck; private readonly ComboBox categoryFilter, statusFilter, sourceFilter; private readonly Button findNextBtn;
    private readonly TextBlock beginnerSummaryBody; private readonly TextBlock beginnerSummaryStatus;
    /// <summary>
    /// Cursor into the current list of Review rows for Find next. It starts at -1 so the first
    /// click lands on index 0. It is never reset when that list shrinks, so the modulo on each
    /// click keeps it in range.
    /// </summary>
    private int lastFoundIndex = -1;
    /// <summary>
    /// Stays empty on Cancel. It is set on Back, and on Continue only after validation passes.
    /// </summary>
    public IReadOnlyList<ScopeDecision> Decisions { get; private set; } = [];
    /// <summary>
    /// Defaults to Cancel, so closing the window any other way than through Back or Continue
    /// reports Cancel.
    /// </summary>
    public NavigationOutcome Outcome { get; private set; } = NavigationOutcome.Cancel;
    public ScopeReviewWindow(IReadOnlyList<ScopeDecision> source, ReviewPreferences? preferences = null)
    {
        preferences ??= new ReviewPreferences();
        Layout.Style(this, "SolraZo | Architectural Scope Review", 1140, 780);
        StudioTheme.Light.Apply(this);
        // Gives the window its own name scope, so the RegisterName calls in Named have a scope to
        // register controls into.
        NameScope.SetNameScope(this, new NameScope());
        var shell = new Grid();
        // Two columns: a fixed 280-unit guided rail on the left, and the review content filling
        // the rest.
        Content = shell; shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) }); shell.ColumnDefinitions.Add(new ColumnDefinition());
        // Step 3 of the rail. The out callback lets UpdateCounters push the short "included · need
        // decision" summary into the rail.
        var rail = Layout.CreateGuidedRail(3, "Scope review", out updateRailSummary); Grid.SetColumn(rail, 0); shell.Children.Add(rail);
        var root = new DockPanel { Margin = new Thickness(28, 22, 28, 18) }; Grid.SetColumn(root, 1); shell.Children.Add(root);
        // Footer and header are docked before the scroll viewer is added last. The DockPanel's
        // last child takes the remaining space, so reordering these additions would change the
        // layout.
        var footer = new StackPanel(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        // Shared line for both errors and information messages. Each caller sets its own
        // foreground before writing text, and a picker change clears it.
        errorText = Layout.Text("", 12); errorText.Foreground = Brush(StudioTheme.Light.Bad); errorText.Margin = new Thickness(0,4,0,4); footer.Children.Add(errorText);
        var actions = new DockPanel { Margin = new Thickness(0, 6, 0, 0) }; footer.Children.Add(actions);
        var back = Named(Layout.BackButton("← Back"), "BackButton"); DockPanel.SetDock(back, Dock.Left); actions.Children.Add(back);
        // IsCancel lets Escape trigger this. It sets Outcome to Cancel and closes without setting
        // DialogResult or Decisions.
        var cancel = Layout.Button("Cancel"); cancel.IsCancel = true; DockPanel.SetDock(cancel, Dock.Right); actions.Children.Add(cancel); cancel.Click += (_, _) => { Outcome = NavigationOutcome.Cancel; Close(); };
        var continueButton = Named(Layout.Button("Analyze approved scope →"), "ContinueButton"); continueButton.IsDefault = true; continueButton.Background = Layout.Accent; continueButton.Foreground = new SolidColorBrush(Brand.Mint); continueButton.BorderBrush = Layout.Accent; actions.Children.Add(continueButton);
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) }; DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var step = Layout.Text("STEP 03 — REVIEW", 11); step.Foreground = Layout.Accent; step.FontWeight = FontWeights.Bold; header.Children.Add(step);
        var titleText = Layout.Text("Architectural scope review", 24); titleText.FontWeight = FontWeights.SemiBold; header.Children.Add(titleText); header.Children.Add(Layout.Text("Choose how much control you want. Your Revit model stays unchanged.", 13));

        // Decision summary card
        var summaryCard = new ChamferBorder { Fill = Brush(Panel), Stroke = Brush(Line), Cut = 10, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 10, 0, 10) };
        var summaryGrid = new Grid(); summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); summaryGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // The cast assumes Badge returns a border whose Child is a TextBlock. The "0" text here is
        // replaced by the first UpdateCounters call.
        var includedBadge = Layout.Badge("✓ Included: 0", IncludedBack, IncludedText); includedBadge.Margin = new Thickness(0, 0, 10, 0); includedCounter = (TextBlock)includedBadge.Child; Grid.SetColumn(includedBadge, 0); summaryGrid.Children.Add(includedBadge);
        var reviewBadge = Layout.Badge("⚠ Needs decision: 0", StudioTheme.Light.WarnBack, StudioTheme.Light.Warn); reviewBadge.Margin = new Thickness(0, 0, 10, 0); reviewCounter = (TextBlock)reviewBadge.Child; Grid.SetColumn(reviewBadge, 1); summaryGrid.Children.Add(reviewBadge);
        var excludedBadge = Layout.Badge("⊘ Excluded: 0", NeutralBack, Muted); excludedBadge.Margin = new Thickness(0, 0, 10, 0); excludedCounter = (TextBlock)excludedBadge.Child; Grid.SetColumn(excludedBadge, 2); summaryGrid.Children.Add(excludedBadge);
        totalSummary = new TextBlock { Text = "0 elements in 0 groups", FontSize = 12, Foreground = Layout.Ink, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(totalSummary, 3); summaryGrid.Children.Add(totalSummary);
        summaryCard.Child = summaryGrid; header.Children.Add(summaryCard);

        // Filter and Action Bar card
        var filterCard = new ChamferBorder { Fill = Brush(Panel), Stroke = Brush(Line), Cut = 10, Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 10) };
        var filterPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        unresolvedOnlyCheck = Named(new CheckBox { Content = "Unresolved only", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) }, "UnresolvedOnlyCheck"); filterPanel.Children.Add(unresolvedOnlyCheck);
        filterPanel.Children.Add(new TextBlock { Text = "Category:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), FontSize = 12 });
        // "All categories" is item 0 and also the literal sentinel that ApplyFilter compares
        // against, so both must change together.
        categoryFilter = Named(new ComboBox { MinWidth = 130, Margin = new Thickness(0, 0, 14, 0) }, "CategoryFilter"); categoryFilter.Items.Add("All categories"); filterPanel.Children.Add(categoryFilter);
        filterPanel.Children.Add(new TextBlock { Text = "Status:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), FontSize = 12 });
        // These item texts are matched literally in ApplyFilter to pick the ScopeChoice to keep,
        // so renaming one here requires the same change there.
        statusFilter = Named(new ComboBox { MinWidth = 120, Margin = new Thickness(0, 0, 14, 0) }, "StatusFilter"); statusFilter.Items.Add("All statuses"); statusFilter.Items.Add("Needs decision"); statusFilter.Items.Add("Include"); statusFilter.Items.Add("Exclude"); statusFilter.SelectedIndex = 0; filterPanel.Children.Add(statusFilter);
        filterPanel.Children.Add(new TextBlock { Text = "Source:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), FontSize = 12 });
        sourceFilter = Named(new ComboBox { MinWidth = 120, Margin = new Thickness(0, 0, 14, 0) }, "SourceFilter"); sourceFilter.Items.Add("All sources"); filterPanel.Children.Add(sourceFilter);
        findNextBtn = Named(Layout.Button("Find next unresolved ➔"), "FindNextButton");
        findNextBtn.Padding = new Thickness(10, 4, 10, 4); findNextBtn.FontWeight = FontWeights.SemiBold; filterPanel.Children.Add(findNextBtn);
        filterCard.Child = filterPanel;

        // Holds one card per row and is visible only in professional mode.
        var queuePanel = new StackPanel();
        var guidance = new StackPanel();
        guidance.Children.Add(Layout.Text("Let SolraZo finish the scope decisions. Uncertain items will be included so potential building details are preserved. Existing exclusions and your choices stay as they are.", 13));
        var recommend = Named(Layout.Button("Decide remaining items for me"), "RecommendButton");
        guidance.Children.Add(recommend);

        var summaryBox = new ChamferBorder { Fill = Brush(Panel), Stroke = Brush(Line), Cut = 10, Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 12, 0, 0) };
        var boxPanel = new StackPanel();
        var summaryTitle = Layout.Text("SCOPE DECISION SUMMARY", 11); summaryTitle.Foreground = Layout.Accent; summaryTitle.FontWeight = FontWeights.Bold; summaryTitle.Margin = new Thickness(0, 0, 0, 6); boxPanel.Children.Add(summaryTitle);
        beginnerSummaryBody = Layout.Text("", 13); beginnerSummaryBody.Margin = new Thickness(0, 0, 0, 6); boxPanel.Children.Add(beginnerSummaryBody);
        beginnerSummaryStatus = Layout.Text("", 12); beginnerSummaryStatus.Foreground = Brush(Muted); boxPanel.Children.Add(beginnerSummaryStatus);
        summaryBox.Child = boxPanel; guidance.Children.Add(summaryBox);

        // Professional mode shows the filter card and the card queue and hides the guidance panel;
        // guided mode does the reverse. It runs on every mode change and once at the end of
        // construction.
        void ApplyMode() { filterCard.Visibility = preferences.Professional ? Visibility.Visible : Visibility.Collapsed; guidance.Visibility = preferences.Professional ? Visibility.Collapsed : Visibility.Visible; queuePanel.Visibility = preferences.Professional ? Visibility.Visible : Visibility.Collapsed; }
        // The find-next handler casts this control to a WrapPanel and checks its second child as a
        // RadioButton to switch mode, so it depends on the layout ReviewMode returns.
        var mode = Layout.ReviewMode(preferences, _ => ApplyMode()); header.Children.Add(mode);
        header.Children.Add(guidance); header.Children.Add(filterCard);
        // Choice and Reason are part of the key, so elements of one type with different reasons or
        // choices become separate rows. A null DocumentTitle groups as "Host". Rows sort Review,
        // then Include, then Exclude, then by category and family. Example: three doors of one
        // type, two Review and one Include, give two rows, and the Review row with Count 2 lists
        // first.
        rows = [.. source.GroupBy(s => new { s.Category, s.Family, s.Type, s.Choice, s.Reason, Source = s.DocumentTitle ?? "Host" }).Select(g => new ScopeRow { Category = g.Key.Category, Family = g.Key.Family, Type = g.Key.Type, Source = g.Key.Source, Choice = g.Key.Choice, Reason = g.Key.Reason, Count = g.Count(), ElementIds = string.Join(", ", g.Select(s => s.ElementId)), Items = [.. g] }).OrderBy(r => r.Choice == ScopeChoice.Review ? 0 : r.Choice == ScopeChoice.Include ? 1 : 2).ThenBy(r => r.Category).ThenBy(r => r.Family)];
        
        // Lists each non-empty category once, sorted. SelectedIndex is set before the
        // SelectionChanged handlers are attached, which matters because ApplyFilter would reach
        // rows whose CardBorder is not yet assigned.
        foreach (var cat in rows.Select(r => r.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c)) categoryFilter.Items.Add(cat);
        categoryFilter.SelectedIndex = 0;
        foreach (var src in rows.Select(r => r.Source).Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s)) sourceFilter.Items.Add(src);
        sourceFilter.SelectedIndex = 0;

        // Added last, so it fills the space left between the header and the footer.
        root.Children.Add(new ScrollViewer { Content = queuePanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        
        foreach (var row in rows)
        {
            // The card, picker, badge and expander are stored on the row so later handlers can
            // restyle, hide or focus them without searching the tree.
            var card = new ChamferBorder { Fill = Brush(Panel), Stroke = Brush(Line), Cut = 10, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8) };
            row.CardBorder = card;
            var cardPanel = new StackPanel();
            
            // Row 1: Dock card actions horizontally
            var topRow = new DockPanel();
            // Offers every ScopeChoice value. The initial selection is set before SelectionChanged
            // is attached, so building the cards fires no change handling.
            var picker = new ComboBox { ItemsSource = Enum.GetValues<ScopeChoice>(), SelectedItem = row.Choice, MinWidth = 110, FontWeight = FontWeights.SemiBold };
            DockPanel.SetDock(picker, Dock.Right); topRow.Children.Add(picker);
            row.ActionPicker = picker;
            
            // Left-side content panel inside topRow
            var leftRowContent = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var badge = Layout.Badge("Status", Colors.LightGray, Colors.Black);
            row.StatusBadge = badge;
            row.StatusText = (TextBlock)badge.Child;
            // Needs StatusBadge and StatusText assigned first, because it writes to both.
            UpdateRowStatusBadge(row);
            leftRowContent.Children.Add(badge);
            
            var catBadge = Layout.Badge(row.Category, CategoryBack, Brand.Forest);
            catBadge.Margin = new Thickness(6, 0, 6, 0);
            leftRowContent.Children.Add(catBadge);
            
            // Singular "item" only when the count is exactly 1.
            var countBadge = Layout.Badge($"{row.Count} {(row.Count == 1 ? "item" : "items")}", NeutralBack, Layout.Ink.Color);
            countBadge.Margin = new Thickness(0, 0, 10, 0);
            leftRowContent.Children.Add(countBadge);
            
            var famType = new TextBlock { Text = row.Family + "  —  " + row.Type, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Layout.Ink, VerticalAlignment = VerticalAlignment.Center };
            leftRowContent.Children.Add(famType);

            topRow.Children.Add(leftRowContent);
            cardPanel.Children.Add(topRow);

            // Row 2: Reason details
            var reasonPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            var reasonText = new TextBlock { Text = row.Reason, FontSize = 12, Foreground = Brush(Muted), TextWrapping = TextWrapping.Wrap };
            reasonPanel.Children.Add(reasonText);
            // The source line appears only for elements from another document, because "Host" is
            // the fallback that grouping gives to elements without a document title.
            if (!string.IsNullOrEmpty(row.Source) && row.Source != "Host")
            {
                var src = new TextBlock { Text = "Source model: " + row.Source, FontSize = 11, Foreground = Layout.Accent, Margin = new Thickness(0, 2, 0, 0) };
                reasonPanel.Children.Add(src);
            }
            cardPanel.Children.Add(reasonPanel);

            // Row 3: Expander for IDs and diagnostics
            var expander = new Expander { Header = $"Element IDs & diagnostics ({row.Count} elements)", IsExpanded = false, Foreground = Brush(Muted), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
            row.DetailsExpander = expander;
            var idsText = new TextBlock { Text = "Revit Element IDs: " + row.ElementIds, FontSize = 11, Foreground = Brush(Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 4, 4, 4) };
            expander.Content = idsText;
            cardPanel.Children.Add(expander);

            card.Child = cardPanel;
            queuePanel.Children.Add(card);
            // A choice change updates the row and everything derived from it. ApplyFilter can
            // collapse this card right away, for example when Unresolved only is checked and the
            // row leaves Review.
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.SelectedItem is ScopeChoice selected)
                {
                    row.Choice = selected;
                    UpdateRowStatusBadge(row);
                    errorText.Text = "";
                    // The auto-decide button stays enabled only while at least one row is still in
                    // Review.
                    recommend.IsEnabled = rows.Any(r => r.Choice == ScopeChoice.Review);
                    UpdateCounters();
                    ApplyFilter();
                }
            };
        }
        // Setting each picker fires its SelectionChanged handler, which updates the row, clears
        // errorText and refreshes counters, so the information message is written after the loop.
        // Only Review rows are changed; existing Include and Exclude choices stay.
        recommend.Click += (_, _) => { foreach (var row in rows.Where(r => r.Choice == ScopeChoice.Review)) row.ActionPicker.SelectedItem = ScopeChoice.Include; errorText.Foreground = Brush(Muted); errorText.Text = "SolraZo included the undecided items. Switch to Professional to inspect or change any choice."; recommend.IsEnabled = rows.Any(r => r.Choice == ScopeChoice.Review); };

        // Click is used because it fires on user toggles but not when IsChecked is set from code,
        // as find-next does.
        unresolvedOnlyCheck.Click += (_, _) => ApplyFilter();
        categoryFilter.SelectionChanged += (_, _) => ApplyFilter();
        statusFilter.SelectionChanged += (_, _) => ApplyFilter();
        sourceFilter.SelectionChanged += (_, _) => ApplyFilter();

        findNextBtn.Click += (_, _) => {
            ((RadioButton)((WrapPanel)mode).Children[1]).IsChecked = true;
            // Rebuilt on every click, so rows that were decided since the last click drop out of
            // the cycle.
            var unresolved = rows.Where(r => r.Choice == ScopeChoice.Review).ToList();
            if (unresolved.Count == 0)
            {
                errorText.Foreground = Brush(Muted);
                errorText.Text = "All scope items have been decided.";
                return;
            }
            // Advances cyclically. Example: with 3 unresolved rows and lastFoundIndex 2, (2 + 1) %
            // 3 = 0 wraps to the first; if the list has shrunk to 2 rows, (2 + 1) % 2 = 1.
            lastFoundIndex = (lastFoundIndex + 1) % unresolved.Count;
            var targetRow = unresolved[lastFoundIndex];
            // A hidden target cannot be scrolled to, so every filter is reset to its "All" item.
            // The explicit ApplyFilter call also covers the checkbox, because setting IsChecked
            // from code raises no Click.
            if (targetRow.CardBorder.Visibility != Visibility.Visible)
            {
                unresolvedOnlyCheck.IsChecked = false;
                categoryFilter.SelectedIndex = 0;
                statusFilter.SelectedIndex = 0;
                sourceFilter.SelectedIndex = 0;
                ApplyFilter();
            }
            // Clears the previous highlight on every card first, so only one card is marked at a
            // time.
            foreach (var r in rows) { r.CardBorder.Stroke = Brush(Line); r.CardBorder.Fill = Brush(Panel); }
            targetRow.CardBorder.Stroke = Brush(HighlightLine);
            targetRow.CardBorder.Fill = Brush(StudioTheme.Light.WarnBack);
            // Makes the enclosing ScrollViewer scroll the card into view. Focusing the picker then
            // lets the user change the choice from the keyboard.
            targetRow.CardBorder.BringIntoView();
            targetRow.ActionPicker.Focus();
        };

        // Back returns the current choices without validation, with DialogResult false and Outcome
        // Back.
        back.Click += (_, _) => { Decisions = CollectDecisions(); Outcome = NavigationOutcome.Back; DialogResult = false; Close(); };
        continueButton.Click += (_, _) =>
        {
            // In guided mode, any remaining Review rows are set to Include before validation.
            // ToList takes the set of rows before the picker changes start rewriting row choices.
            // In professional mode, Review rows go to validation unchanged.
            if (!preferences.Professional && rows.Any(r => r.Choice == ScopeChoice.Review)) { foreach (var row in rows.Where(r => r.Choice == ScopeChoice.Review).ToList()) row.ActionPicker.SelectedItem = ScopeChoice.Include; UpdateCounters(); }
            var decisions = CollectDecisions();
            // Window state is set only if Validate returns without an ArgumentException. On
            // failure, the message is shown in the error color and a Find next click is raised to
            // move to an unresolved row.
            try { ScopeRules.Validate(decisions); Decisions = decisions; Outcome = NavigationOutcome.Continue; DialogResult = true; Close(); }
            catch (ArgumentException ex) { errorText.Foreground = Brush(StudioTheme.Light.Bad); errorText.Text = ex.Message; findNextBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }
        };
        // Runs once after every row has its card and every handler is wired, bringing the
        // counters, mode visibility and filter in line with the initial choices.
        UpdateCounters(); ApplyMode(); ApplyFilter();
        recommend.IsEnabled = rows.Any(r => r.Choice == ScopeChoice.Review);
    }

    /// <summary>
    /// Sets the control's Name and registers it in the window's name scope so it can be found by
    /// name. Registering the same name twice in one scope throws.
    /// </summary>
    private T Named<T>(T control, string name) where T : FrameworkElement
    {
        control.Name = name;
        RegisterName(name, control);
        return control;
    }

    private static SolidColorBrush Brush(Color c) => StudioTheme.Light.Brush(c);

    /// <summary>
    /// Each of the three choices gets its own colors and label. Any other value leaves the badge as
    /// it was.
    /// </summary>
    private void UpdateRowStatusBadge(ScopeRow row)
    {
        switch (row.Choice)
        {
            case ScopeChoice.Review:
                row.StatusBadge.Background = Brush(StudioTheme.Light.WarnBack);
                row.StatusText.Text = "Needs decision";
                row.StatusText.Foreground = Brush(StudioTheme.Light.Warn);
                break;
            case ScopeChoice.Include:
                row.StatusBadge.Background = Brush(IncludedBack);
                row.StatusText.Text = "Included";
                row.StatusText.Foreground = Brush(IncludedText);
                break;
            case ScopeChoice.Exclude:
                row.StatusBadge.Background = Brush(NeutralBack);
                row.StatusText.Text = "Excluded";
                row.StatusText.Foreground = Brush(Muted);
                break;
        }
    }

    /// <summary>
    /// Counts are element totals summed from each row's Count, not row counts. Example: Include
    /// rows of 3 and 2 and one Review row of 4 give Included 5, Needs decision 4, and "9 elements
    /// in 3 groups". Find next is disabled when nothing is unresolved.
    /// </summary>
    private void UpdateCounters()
    {
        int included = rows.Where(r => r.Choice == ScopeChoice.Include).Sum(r => r.Count);
        int unresolved = rows.Where(r => r.Choice == ScopeChoice.Review).Sum(r => r.Count);
        int excluded = rows.Where(r => r.Choice == ScopeChoice.Exclude).Sum(r => r.Count);
        int total = rows.Sum(r => r.Count);
        includedCounter.Text = $"✓ Included: {included}";
        reviewCounter.Text = $"⚠ Needs decision: {unresolved}";
        excludedCounter.Text = $"⊘ Excluded: {excluded}";
        totalSummary.Text = $"{total} elements in {rows.Count} groups";
        findNextBtn.IsEnabled = unresolved > 0;
        findNextBtn.Content = unresolved > 0 ? $"Find next unresolved ({unresolved}) ➔" : "All resolved ✓";
        updateRailSummary?.Invoke($"{included} included · {unresolved} need decision");
        if (beginnerSummaryBody is not null && beginnerSummaryStatus is not null)
        {
            // Include rows are already ordered by category, and Distinct keeps first occurrences,
            // so this lists up to the first six categories alphabetically and drops the rest.
            var includedCategories = rows.Where(r => r.Choice == ScopeChoice.Include)
                                         .Select(r => r.Category)
                                         .Distinct()
                                         .Take(6)
                                         .ToList();
            string categoriesStr = includedCategories.Count > 0 ? string.Join(", ", includedCategories) : "None";
            beginnerSummaryBody.Text = $"Included: {included} elements ({categoriesStr}) · Excluded: {excluded} elements.";
            if (unresolved > 0)
            {
                beginnerSummaryStatus.Text = $"Pending decision: {unresolved} elements. Click 'Analyze approved scope →' or 'Decide remaining items for me' to include them and continue.";
            }
            else
            {
                beginnerSummaryStatus.Text = "✓ All scope decisions are resolved. Ready to proceed to printability analysis.";
            }
        }
    }
    /// <summary>
    /// Every criterion must hold for a card to stay visible: unresolved-only, category, status and
    /// source. Each non-matching card is collapsed, not removed, so it can reappear when filters
    /// change.
    /// </summary>
    private void ApplyFilter()
    {
        bool unresolvedOnly = unresolvedOnlyCheck.IsChecked == true;
        // A missing selection counts as the "All" item for that filter, so it never hides
        // anything.
        string selectedCategory = categoryFilter.SelectedItem?.ToString() ?? "All categories";
        string selectedStatus = statusFilter.SelectedItem?.ToString() ?? "All statuses";
        string selectedSource = sourceFilter.SelectedItem?.ToString() ?? "All sources";

        foreach (var row in rows)
        {
            bool match = true;
            if (unresolvedOnly && row.Choice != ScopeChoice.Review) match = false;
            if (match && selectedCategory != "All categories" && row.Category != selectedCategory) match = false;
            if (match && selectedStatus != "All statuses")
            {
                // Maps each status label to its ScopeChoice. A label that is not one of these
                // three filters nothing out.
                if (selectedStatus == "Needs decision" && row.Choice != ScopeChoice.Review) match = false;
                else if (selectedStatus == "Include" && row.Choice != ScopeChoice.Include) match = false;
                else if (selectedStatus == "Exclude" && row.Choice != ScopeChoice.Exclude) match = false;
            }
            // Source compares against the grouped name, so selecting "Host" keeps the rows whose
            // DocumentTitle was null.
            if (match && selectedSource != "All sources" && row.Source != selectedSource) match = false;
            row.CardBorder.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Expands each group back into one decision per element, all carrying the group's current
    /// choice. UserOverride stays true if it was already true, and also becomes true when the
    /// choice differs from the element's incoming one. Example: an element that arrived as Review
    /// and was set to Include gets UserOverride true and the reason "User scope decision; " plus
    /// its old reason. An element whose choice is unchanged keeps its reason as it was.
    /// </summary>
    private ScopeDecision[] CollectDecisions() =>
        [.. rows.SelectMany(r => r.Items.Select(s => s with
        {
            Choice = r.Choice,
            UserOverride = s.UserOverride || s.Choice != r.Choice,
            Reason = s.Choice == r.Choice ? s.Reason : "User scope decision; " + s.Reason
        }))];
}
