/*
 * Builds, entirely in code, the print-setup step of a guided flow: a left progress rail and a
 * scrolling column of cards for model scale, printer build volume, nozzle and wall-line target,
 * plus an advanced section for build dimensions, minimum wall and model scope. Edits to the scale,
 * nozzle and minimum-wall fields, and clicks on the wall-line radios, feed UpdateScalePreview and
 * UpdatePrintabilityPreview. Those two methods recompute the printed reference size, derived wall
 * thickness, status badge and rail summary from the current text. Analyze parses everything into a
 * validated PrintProfile and records a SetupDraft of the raw texts. Back, Cancel and Analyze each
 * set Outcome for the caller, and a draft passed back into the constructor restores what the user
 * typed.
 */
namespace SolraZo.Revit;
using SolraZo.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Modal setup dialog. Callers read Outcome to choose the next step, and read Profile, Draft and
/// UseSelection after it closes.
/// </summary>
public class SetupWindow : Window {
    public PrintProfile? Profile { get; private set; }
    /// <summary>
    /// True when the "Selected elements" entry is chosen. That entry is disabled when nothing is
    /// selected, so the constructor picks index 1 in that case.
    /// </summary>
    public bool UseSelection => scope.SelectedIndex == 0;
    /// <summary>
    /// Starts as Cancel, so closing the window with the title-bar button also reports Cancel.
    /// </summary>
    public NavigationOutcome Outcome { get; private set; } = NavigationOutcome.Cancel;
    /// <summary>
    /// Matches the controls' initial texts, so a dialog closed without Analyze still hands back a
    /// usable draft to reopen with.
    /// </summary>
    public SetupDraft Draft { get; private set; } = new(0, "1:100", 0, "220", "220", "250", "1.2", "0.4", null);
    private readonly ComboBox scope, scale, printer, nozzle;
    /// <summary>
    /// Index order is width, depth, height, minimum wall. The OK handler passes v[0..3] to
    /// PrintProfile in this order.
    /// </summary>
    private readonly TextBox[] inputs = new TextBox[4];

    private readonly TextBlock printabilityStatusText;
    private readonly Border printabilityStatusBadge;
    private readonly TextBlock derivedThicknessLabel;
    private readonly TextBlock realThicknessLabel;
    private readonly TextBlock sourceDimLabel;
    private readonly TextBlock printedDimLabel;
    private readonly Button wallTargetBtn;
    /// <summary>
    /// Delegate handed back by CreateGuidedRail through an out parameter. Each preview refresh
    /// calls it to rewrite the rail's summary line.
    /// </summary>
    private readonly Action<string> updateRailSummary;
    private readonly TextBlock status;
    private readonly StackPanel stack;
    /// <summary>
    /// Caller-supplied description of what is being printed, appended to every rail summary.
    /// </summary>
    private readonly string summaryLabel;

    /// <summary>
    /// Number of perimeter lines the derived thickness is based on. It starts at 3 to match the
    /// radio button that is checked initially.
    /// </summary>
    private int targetWallLines = 3;

    /// <summary>
    /// selectedCount decides whether the selection scope can be chosen. draft restores earlier
    /// entries, and canGoBack adds a Back button.
    /// </summary>
    public SetupWindow(int selectedCount, SetupDraft? draft = null, bool canGoBack = false, string sourceSummary = "Building only", ReviewPreferences? preferences = null) {
        preferences ??= new ReviewPreferences();
        Layout.Style(this, "SolraZo | Print Setup", 1020, 740);
        // A window built without XAML has no name scope of its own. Named calls RegisterName,
        // which needs one to register the controls under their names.
        NameScope.SetNameScope(this, new NameScope());
        var layout = new Grid();
        Content = layout;
        layout.ColumnDefinitions.Add(new() { Width = new GridLength(280) });
        layout.ColumnDefinitions.Add(new());
        summaryLabel = sourceSummary;
        // This initial summary only mirrors the default 1:100 scale and 0.4 mm nozzle.
        // UpdatePrintabilityPreview replaces it with live values.
        var guideRail = Layout.CreateGuidedRail(2, $"1:100 · 0.4 mm nozzle · {summaryLabel}", out updateRailSummary);
        Grid.SetColumn(guideRail, 0);
        layout.Children.Add(guideRail);
        var main = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };
        Grid.SetColumn(main, 1);
        layout.Children.Add(main);
        // The action area is docked to the bottom and added before the scroll viewer. Because the
        // last child of a DockPanel fills what is left, the cards scroll while the status line and
        // buttons stay in view.
        var actions = new StackPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        main.Children.Add(actions);
        // Error line shared by the wall-target button and the Analyze button. A successful derive
        // clears it.
        status = Layout.Text("", 12); status.Foreground = Brushes.Firebrick; status.Margin = new(0, 4, 0, 0);
        actions.Children.Add(status);
        var buttons = new DockPanel { Margin = new(0, 8, 0, 0) };
        actions.Children.Add(buttons);
        if (canGoBack) {
            var back = Layout.BackButton("← Back");
            DockPanel.SetDock(back, Dock.Left);
            buttons.Children.Add(back);
            // Back reports its own outcome so the caller can reopen the previous step instead of
            // ending the flow.
            back.Click += (_, _) => { Outcome = NavigationOutcome.Back; DialogResult = false; Close(); };
        }
        var cancel = Layout.Button("Cancel"); cancel.IsCancel = true; DockPanel.SetDock(cancel, Dock.Right); buttons.Children.Add(cancel);
        // IsCancel lets Esc trigger this handler, so Esc also reports Cancel.
        cancel.Click += (_, _) => { Outcome = NavigationOutcome.Cancel; Close(); };
            // IsDefault makes Enter run the same parse-and-validate path as clicking Analyze.
            var ok = Named(Layout.Button("Analyze model →"), "AnalyzeButton"); ok.IsDefault = true; ok.Background = Layout.Accent; ok.Foreground = Brushes.White; ok.BorderBrush = Layout.Accent; buttons.Children.Add(ok);
        stack = new StackPanel();
        main.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var pageTitle = Layout.Text("PRINT SETUP", 11); pageTitle.Foreground = Layout.Accent; pageTitle.FontWeight = FontWeights.Bold;
        stack.Children.Add(pageTitle);
        var headline = Layout.Text("Configure your print", 26); headline.FontWeight = FontWeights.SemiBold; stack.Children.Add(headline);
        stack.Children.Add(Layout.Text("Choose model scale and printer limits. Wall thickness and printability update live.", 13));

        // Advanced settings follow the Guided/Professional switch.
        advancedExpander = null;

        var reviewMode = Layout.ReviewMode(preferences, isPro => {
            // Switching to Guided collapses the advanced section. Switching to Professional leaves
            // it as the user set it.
            if (advancedExpander != null && !isPro) advancedExpander.IsExpanded = false;
        });
        stack.Children.Add(reviewMode);

        // CARD 1: MODEL SCALE
        var cardScale = Card("01  Model scale");
        // The scale picker is editable, so any text is accepted here. ParseScale accepts both
        // "87.5" and "1:87.5".
        scale = Named(new ComboBox {
            IsEditable = true,
            ItemsSource = new[] { "1:20", "1:25", "1:50", "1:75", "1:100", "1:150", "1:200", "1:250", "1:300", "1:400", "1:500", "1:600", "1:750", "1:1000", "1:2000" },
            Text = "1:100",
            ToolTip = "Choose a preset or enter a custom denominator, e.g. 87.5 or 1:87.5."
        }, "ScalePicker");
        cardScale.Children.Add(scale);

        var preset = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; cardScale.Children.Add(preset);
        // Each foreach iteration gets its own n, so every preset button writes its own value.
        foreach (var n in new[] { 50, 100, 200, 500, 600, 1000 }) {
            // Each preset writes to the editable text, which triggers the same preview refresh
            // as typing.
            var b = Layout.Button("1:" + n); b.MinWidth = 60; b.Padding = new Thickness(8, 6, 8, 6); b.Click += (_, _) => scale.Text = "1:" + n;
            preset.Children.Add(b);
        }

        // Source / printed dimension callout inside Card 1
        var callout = new Border { Background = new SolidColorBrush(Color.FromRgb(241, 255, 250)), BorderBrush = new SolidColorBrush(Color.FromRgb(199, 230, 217)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 10, 0, 0) };
        var calloutPanel = new StackPanel();
        // Placeholder texts for the default 1:100 scale: a 10 m reference edge gives 100 mm.
        // UpdateScalePreview overwrites both labels.
        sourceDimLabel = new TextBlock { Text = "Source reference: 10.0 × 10.0 × 10.0 m", FontSize = 12, Foreground = Layout.Ink };
        printedDimLabel = new TextBlock { Text = "Printed size: 100.0 × 100.0 × 100.0 mm", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Layout.Ink, Margin = new Thickness(0, 2, 0, 2) };
        var calloutHint = new TextBlock { Text = "Pre-scaled in millimeters for direct 100% slicer import (no slicer scaling required).", FontSize = 11, Foreground = Brushes.Gray };
        calloutPanel.Children.Add(sourceDimLabel); calloutPanel.Children.Add(printedDimLabel); calloutPanel.Children.Add(calloutHint);
        callout.Child = calloutPanel;
        cardScale.Children.Add(callout);

        // CARD 2: PRINTER & BUILD VOLUME
        var cardPrinter = Card("02  Printer & build volume");
        printer = Named(new ComboBox { ItemsSource = new[] { "Custom FDM", "Bambu Lab A1", "Original Prusa MK4S" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 8) }, "PrinterPicker");
        cardPrinter.Children.Add(printer);

        // Build volume dims placed inside Advanced Expander
        var dims = new Grid();
        for (int i = 0; i < 3; i++) dims.ColumnDefinitions.Add(new());
        string[] labels = { "Width   mm", "Depth   mm", "Height   mm", "Minimum wall   mm" };
        string[] values = { "220", "220", "250", "1.2" };
        for (int i = 0; i < 4; i++) {
            // All four boxes are created here, but only width, depth and height go into the
            // dimension grid. The minimum-wall box is placed separately in the advanced section.
            inputs[i] = Named(new TextBox { Text = values[i] }, new[] { "BuildWidth", "BuildDepth", "BuildHeight", "MinWall" }[i]);
        }
        for (int i = 0; i < 3; i++) {
            var item = new StackPanel { Margin = new Thickness(0, 0, i == 2 ? 0 : 12, 0) };
            item.Children.Add(Layout.Text(labels[i], 12)); item.Children.Add(inputs[i]); Grid.SetColumn(item, i); dims.Children.Add(item);
        }

        // CARD 3: PRINTABILITY TARGET & WALL THICKNESS
        var cardWall = Card("03  Printability target");
        var wallStack = new StackPanel();

        var nozzleRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        nozzleRow.ColumnDefinitions.Add(new() { Width = new GridLength(140) });
        nozzleRow.ColumnDefinitions.Add(new() { Width = new GridLength(160) });
        nozzleRow.ColumnDefinitions.Add(new());
        nozzleRow.Children.Add(new TextBlock { Text = "Nozzle diameter (mm):", VerticalAlignment = VerticalAlignment.Center });
        nozzle = Named(new ComboBox { IsEditable = true, ItemsSource = new[] { "0.2", "0.25", "0.3", "0.4", "0.5", "0.6", "0.8" }, Text = "0.4" }, "NozzlePicker");
        Grid.SetColumn(nozzle, 1);
        nozzleRow.Children.Add(nozzle);
        wallStack.Children.Add(nozzleRow);

        var wallLinesRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        wallLinesRow.Children.Add(new TextBlock { Text = "Target wall lines:  ", VerticalAlignment = VerticalAlignment.Center });
        foreach (var lines in new[] { 1, 2, 3 }) {
            // RadioButtons sharing a parent panel form one group without a GroupName, so checking
            // one clears the others.
            var rb = new RadioButton {
                Content = $"{lines} {(lines == 1 ? "line" : "lines")}",
                IsChecked = lines == 3,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            rb.Click += (_, _) => {
                targetWallLines = lines;
                UpdatePrintabilityPreview();
            };
            wallLinesRow.Children.Add(rb);
        }
        wallStack.Children.Add(wallLinesRow);

        var derivedBox = new Border { Background = new SolidColorBrush(Color.FromRgb(241, 255, 250)), BorderBrush = new SolidColorBrush(Color.FromRgb(199, 230, 217)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10) };
        var derivedStack = new StackPanel();
        // Placeholder texts for 3 lines of a 0.4 mm nozzle at 1:100. They are replaced by the
        // first successful preview refresh.
        derivedThicknessLabel = new TextBlock { Text = "Derived printed minimum: 1.2 mm", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Layout.Ink };
        realThicknessLabel = new TextBlock { Text = "Required real-world thickness: 120 mm (0.12 m)", FontSize = 12, Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 0, 6) };
        derivedStack.Children.Add(derivedThicknessLabel);
        derivedStack.Children.Add(realThicknessLabel);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        printabilityStatusBadge = Layout.Badge("Prints well", Color.FromRgb(212, 239, 223), Color.FromRgb(14, 98, 81));
        printabilityStatusText = new TextBlock { Text = "  Multiple perimeter passes ensure robust architectural walls.", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = Layout.Ink };
        statusRow.Children.Add(printabilityStatusBadge); statusRow.Children.Add(printabilityStatusText);
        derivedStack.Children.Add(statusRow);

        derivedBox.Child = derivedStack;
        wallStack.Children.Add(derivedBox);

        // Copies the derived thickness into the minimum-wall box. The click handler below parses
        // the nozzle itself and reports out-of-range values in the status line.
        wallTargetBtn = Named(Layout.Button("Use derived target as wall target"), "WallTargetButton");
        wallTargetBtn.MinWidth = 200;
        wallStack.Children.Add(wallTargetBtn);

        cardWall.Children.Add(wallStack);

        // COMBINED ADVANCED EXPANDER: Custom Build Dimensions, Minimum Wall Target & Model Scope
        advancedExpander = new Expander { Header = "Advanced print settings & custom volume", IsExpanded = preferences.Professional, Margin = new Thickness(0, 4, 0, 0) };
        var advStack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        advStack.Children.Add(Layout.Text("Custom build dimensions (mm):", 12));
        advStack.Children.Add(dims);

        var minWallRow = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        minWallRow.Children.Add(Layout.Text("Minimum wall target (mm) — manually entered values are never overwritten:", 12));
        minWallRow.Children.Add(inputs[3]);
        advStack.Children.Add(minWallRow);

        var scopeStack = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        scopeStack.Children.Add(Layout.Text("Model scope:", 12));
        scope = Named(new ComboBox(), "ScopePicker");
        scope.Items.Add(new ComboBoxItem { Content = $"Selected elements ({selectedCount})", IsEnabled = selectedCount > 0 });
        scope.Items.Add(new ComboBoxItem { Content = "Architectural elements in active 3D view" });
        // Selects index 0 only when something is selected and there is no draft, or the draft
        // chose index 0. Example: selectedCount 0 always gives index 1, so the disabled entry is
        // never preselected.
        scope.SelectedIndex = (draft?.ScopeIndex is 0 && selectedCount > 0) || (draft is null && selectedCount > 0) ? 0 : 1;
        scopeStack.Children.Add(scope);
        advStack.Children.Add(scopeStack);

        var noticeLabel = Layout.Text("Door swings, clearance zones, and furniture are excluded by default.", 12);
        noticeLabel.Foreground = Layout.Accent;
        noticeLabel.Margin = new Thickness(0, 8, 0, 0);
        advStack.Children.Add(noticeLabel);

        advancedExpander!.Content = advStack;
        stack.Children.Add(Layout.Card(advancedExpander));

        // EVENT WIRING
        printer.SelectionChanged += (_, _) => {
            // Printer presets overwrite width, depth and height: index 1 gives 256×256×256 and
            // index 2 gives 250×210×220. Custom FDM maps to null and leaves the typed values
            // alone.
            string[]? v = printer.SelectedIndex switch { 1 => new[] { "256", "256", "256" }, 2 => new[] { "250", "210", "220" }, _ => null };
            if (v != null) for (int i = 0; i < 3; i++) inputs[i].Text = v[i];
        };
        // An editable ComboBox's text lives in its inner TextBox. The routed TextChanged event
        // bubbles up to the ComboBox, so typing refreshes the preview.
        scale.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdateScalePreview()));
        // SelectionChanged fires before the ComboBox copies the picked item into Text. Deferring
        // through the dispatcher lets UpdateScalePreview read the new text.
        scale.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(UpdateScalePreview));
        nozzle.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdatePrintabilityPreview()));
        nozzle.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(UpdatePrintabilityPreview));
        inputs[3].AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((s, e) => UpdatePrintabilityPreview()));

        wallTargetBtn.Click += (_, _) => {
            try {
                double nozzleDia = Parse(nozzle.Text);
                // Any nozzle outside 0.2 to 0.8 mm takes the same path as unparseable text and
                // shows the range message in the catch.
                if (!double.IsFinite(nozzleDia) || nozzleDia < 0.2 || nozzleDia > 0.8) throw new FormatException();
                double derived = PrintabilityCalculator.DerivePrintedThickness(nozzleDia, targetWallLines);
                // Written in the current culture. For example, 1.2 becomes "1,2" under a
                // comma-decimal culture, which Parse and the preview read back through their
                // current-culture attempt.
                inputs[3].Text = derived.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                status.Text = "";
                UpdatePrintabilityPreview();
            } catch { status.Text = "Enter a nozzle diameter between 0.2 and 0.8 mm."; }
        };

        ok.Click += (_, _) => {
            try {
                // Parse throws FormatException on text that neither culture reads. The filtered
                // catch below turns that into a status message instead of closing.
                var v = inputs.Select(t => Parse(t.Text)).ToArray();
                Profile = new PrintProfile(ParseScale(scale.Text), v[0], v[1], v[2], v[3], Parse(nozzle.Text), printer.SelectedItem?.ToString() ?? "Custom FDM");
                // The draft keeps the raw texts, not parsed numbers, so reopening shows exactly
                // what was typed. Setting DialogResult on a window shown with ShowDialog closes
                // it.
                Profile.Validate(); Draft = new SetupDraft(scope.SelectedIndex, scale.Text, printer.SelectedIndex, inputs[0].Text, inputs[1].Text, inputs[2].Text, inputs[3].Text, nozzle.Text, Profile); Outcome = NavigationOutcome.Continue; DialogResult = true;
            } catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException) { Profile = null; status.Text = "Check your scale and dimensions: use positive numbers and a nozzle from 0.2 to 0.8 mm."; }
        };

        if (draft != null) {
            if (draft.ScopeIndex is 0 && selectedCount > 0)
                scope.SelectedIndex = 0;
            else
                scope.SelectedIndex = 1;
            scale.Text = draft.ScaleText;
            // The printer index is restored before the build texts because its SelectionChanged
            // handler can overwrite them with preset sizes. The draft's own texts written next
            // win. Clamp keeps an out-of-range saved index on a real item.
            printer.SelectedIndex = Math.Clamp(draft.PrinterIndex, 0, printer.Items.Count - 1);
            inputs[0].Text = draft.BuildWidthText;
            inputs[1].Text = draft.BuildDepthText;
            inputs[2].Text = draft.BuildHeightText;
            inputs[3].Text = draft.MinWallText;
            nozzle.Text = draft.NozzleText;
            if (draft.Profile is not null) Profile = draft.Profile;
            Draft = draft;
            // Called explicitly so the labels reflect the restored texts. When the scale is valid,
            // it also runs the printability refresh.
            UpdateScalePreview();
        } else {
            UpdateScalePreview();
        }
    }

    /// <summary>
    /// Trims, strips one leading "1:", then parses the rest. "1:87.5" and "87.5" both give 87.5,
    /// but "1 : 50" keeps its spaces around the colon and fails to parse.
    /// </summary>
    public static double ParseScale(string value) { var text = value.Trim(); if (text.StartsWith("1:", StringComparison.Ordinal)) text = text[2..].Trim(); return Parse(text); }
    /// <summary>
    /// Tries the current culture first, then falls back to invariant parsing, which throws
    /// FormatException when that also fails. NumberStyles.Float allows a sign and an exponent but
    /// no thousands separators.
    /// </summary>
    private static double Parse(string value) => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var n) ? n : double.Parse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Sets the element's Name and registers it in the window's name scope so it can be found by
    /// name. Returns the control so it can be used inline in initializers.
    /// </summary>
    private T Named<T>(T control, string name) where T : FrameworkElement { control.Name = name; RegisterName(name, control); return control; }

    private void UpdateScalePreview() {
        try {
            var scaleDenom = ParseScale(scale.Text);
            // Zero, negative, NaN and infinite denominators are routed to the catch so they never
            // reach the division.
            if (!double.IsFinite(scaleDenom) || scaleDenom <= 0) throw new FormatException();
            // A 10 m reference edge is 10000 mm divided by the denominator. For example, 1:100
            // gives 100 mm, 1:250 gives 40 mm and 1:87.5 gives 114.29 mm.
            double printedMm = 10000.0 / scaleDenom;
            sourceDimLabel.Text = "Source reference: 10.0 × 10.0 × 10.0 m";
            printedDimLabel.Text = $"Printed size at 1:{scaleDenom:g}: {printedMm:0.##} × {printedMm:0.##} × {printedMm:0.##} mm";
            // Printability is refreshed only for a valid scale. After a bad scale, the thickness
            // labels keep their previous values.
            UpdatePrintabilityPreview();
        } catch {
            sourceDimLabel.Text = "Custom scale entered.";
            printedDimLabel.Text = "Enter a valid positive scale denominator.";
        }
    }

    private void UpdatePrintabilityPreview() {
        double nozzleDia = 0.4;
        // Invariant culture is tried before the current culture here, the reverse of Parse. Text
        // outside 0.2 to 0.8 mm, such as "1.0", leaves the preview on 0.4.
        if (double.TryParse(nozzle.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double nd) && nd >= 0.2 && nd <= 0.8)
            nozzleDia = nd;
        else if (double.TryParse(nozzle.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double ndCur) && ndCur >= 0.2 && ndCur <= 0.8)
            nozzleDia = ndCur;

        double scaleVal = 100.0;
        // An unreadable scale keeps 1:100 for the preview rather than blanking it. Error text for
        // the scale is shown by UpdateScalePreview.
        try { scaleVal = ParseScale(scale.Text); } catch { }

        // The printed thickness ignores scale. The real-world figure also takes the scale, so
        // changing 1:100 to 1:200 changes only the second label.
        double derived = PrintabilityCalculator.DerivePrintedThickness(nozzleDia, targetWallLines);
        double required = PrintabilityCalculator.DeriveRequiredRealThickness(nozzleDia, targetWallLines, scaleVal);

        if (derivedThicknessLabel != null)
            derivedThicknessLabel.Text = $"Derived printed minimum: {derived:0.###} mm ({targetWallLines} × {nozzleDia:0.##} mm)";
        if (realThicknessLabel != null)
            realThicknessLabel.Text = $"Required real-world thickness: {required:0.##} mm ({required / 1000.0:0.##} m)";

        // An empty or non-positive minimum-wall entry is evaluated as if the derived target had
        // been used.
        double currentMinWall = derived;
        if (double.TryParse(inputs[3].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double cMin) && cMin > 0)
            currentMinWall = cMin;
        else if (double.TryParse(inputs[3].Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double cMinCur) && cMinCur > 0)
            currentMinWall = cMinCur;

        var statusLevel = PrintabilityCalculator.EvaluateStatus(currentMinWall, nozzleDia);
        var statusText = PrintabilityCalculator.StatusLabel(statusLevel);

        (Color bg, Color fg) = statusLevel switch {
            PrintabilityStatus.PrintsWell => (Color.FromRgb(212, 239, 223), Color.FromRgb(14, 98, 81)),
            PrintabilityStatus.Marginal => (Color.FromRgb(252, 243, 207), Color.FromRgb(125, 102, 8)),
            _ => (Color.FromRgb(250, 219, 216), Color.FromRgb(120, 40, 31))
        };

        if (printabilityStatusBadge != null) {
            printabilityStatusBadge.Background = new SolidColorBrush(bg);
            // Only the badge's text and colour are replaced. A badge whose child is not a
            // TextBlock keeps its old label while its background still changes.
            if (printabilityStatusBadge.Child is TextBlock tb) {
                tb.Text = statusText;
                tb.Foreground = new SolidColorBrush(fg);
            }
        }
        if (printabilityStatusText != null)
            printabilityStatusText.Text = "  " + PrintabilityCalculator.StatusExplanation(statusLevel, currentMinWall, nozzleDia);

        if (wallTargetBtn != null)
            wallTargetBtn.Content = $"Use derived target ({derived:0.###} mm)";

        // With default values this produces "1:100 · 0.4 mm nozzle · Building only". An unreadable
        // scale appears as 1:100.
        updateRailSummary?.Invoke($"1:{scaleVal:g} · {nozzleDia:0.##} mm nozzle · {summaryLabel}");
    }
    /// <summary>
    /// Not readonly because it is assigned after the ReviewMode callback that reads it has been
    /// created.
    /// </summary>
    private Expander? advancedExpander;

    /// <summary>
    /// Appends a titled card to stack in call order and returns the inner panel for its contents.
    /// It must run after stack is assigned.
    /// </summary>
    private StackPanel Card(string title) { var card = new StackPanel(); var label = Layout.Text(title, 16); label.FontWeight = FontWeights.SemiBold; card.Children.Add(label); stack.Children.Add(Layout.Card(card)); return card; }
}
