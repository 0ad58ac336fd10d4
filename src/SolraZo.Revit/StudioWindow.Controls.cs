using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SolraZo.Core;

// The studio: the floating Settings window. Plain code instead of XAML.

namespace SolraZo.Revit;

public sealed partial class StudioWindow : Window
{
    // The plain button style from the theme resources.
    Style Plain => (Style)FindResource(typeof(Button));

    SolidColorBrush B(Color c) => theme.Brush(c);

    // Values fill straight into number fields; keep decimal points whatever the
    // PC language is set to.
    static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    T Named<T>(T element, string name) where T : FrameworkElement
    {
        element.Name = name;
        // Registers the name in the window's name scope so it can be found by name. Registering
        // the same name twice throws.
        RegisterName(name, element);
        return element;
    }

    // A segment of the two or three way choice buttons; they share a GroupName
    // so exactly one is ever down.
    RadioButton Segment(string text, string group, string name)
    {
        var b = new RadioButton { Content = text, GroupName = group, Style = (Style)Resources["Segment"] };
        return Named(b, name);
    }

    // Every topic key this window used, for tests.
    public IReadOnlyCollection<string> HelpKeysUsed => helpKeys.Values.Distinct().ToList();

    /// <summary>
    /// False when no listed view has the chosen id.
    /// </summary>
    bool SectionChosen => host.Views.FirstOrDefault(v => v.Id == host.ViewId)?.Section ?? false;

    // View-extent choices differ when the chosen view is a section: a section
    // is always cut at its line and has no boundary box, so it gets "Cut at
    // the section" in place of the section box, which stays in the list but
    // switches off.
    void UpdateExtentItems()
    {
        // Does nothing unless the first and third items are ComboBoxItems.
        if (extent.Items[0] is not ComboBoxItem visible || extent.Items[2] is not ComboBoxItem box) return;
        var section = SectionChosen;
        visible.Content = "Visible in the view";
        visible.IsEnabled = !section;
        visible.ToolTip = Tip(section
            ? "A section view is always cut at the section line. Choose a 3D view to print everything it shows."
            : "Everything visible in the chosen 3D view. Hide things in the view to leave them out.");
        box.Content = section ? "Cut at the section"
            : host.SectionBoxActive ? "Inside the section box" : "Inside the section box (off)";
        // Depends only on whether the section box is on, whatever kind of view is chosen.
        box.IsEnabled = host.SectionBoxActive;
        box.ToolTip = Tip(section
            ? "Prints what the section shows, from the section line to its far clip. Cut walls, floors and ground print solid; rooms the section cuts through stay open."
            : "Cuts the model at the section box faces. Cut walls, floors and ground print solid; rooms the box cuts through stay open."
              + (host.SectionBoxActive ? "" : " Turn the section box on in this 3D view to use it."));
    }

    // A row: the setting's name, then its control.
    Grid Row(Panel parent, string label, string help, FrameworkElement control, double indent = 0,
        bool studio = false, bool top = false, bool pro = false)
    {
        var row = new Grid { MinHeight = 32, Margin = new Thickness(0, 1, 0, 1) };
        row.Background = Brushes.Transparent;
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var name = HelpLabel(label, help);
        name.Margin = new Thickness(indent, top ? 7 : 0, 8, 0);
        name.VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Center;
        row.Children.Add(name);
        // A check box would otherwise stretch across the whole column.
        if (control is CheckBox) control.HorizontalAlignment = HorizontalAlignment.Left;
        // Settings that only apply on a paid plan carry a small plan tag beside the control.
        FrameworkElement placed = control;
        if (studio || pro)
        {
            var badge = PlanBadge(studio ? "Studio" : "Pro");
            var slot = new StackPanel { Orientation = Orientation.Horizontal };
            slot.Children.Add(control);
            slot.Children.Add(badge);
            placed = slot;
            // Keeps what is needed to gate the setting later: Studio rows depend on p.Parts, Pro
            // rows on p.Overhangs.
            planRows.Add((control, label, badge, studio ? "Studio" : "Pro",
                studio ? new Func<PlanLimits, bool>(p => p.Parts) : p => p.Overhangs));
        }
        placed.VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Center;
        Grid.SetColumn(placed, 1);
        row.Children.Add(placed);

        // The automatic name and the row's help topic, so a screen reader
        // announces what this input is and how it relates to what is nearby.
        var input = Input(control);
        // A name the control already carries is kept; the label is used only when none is set.
        if (string.IsNullOrEmpty(AutomationProperties.GetName(input))) AutomationProperties.SetName(input, label);
        AutomationProperties.SetLabeledBy(input, name);
        // Keyed on the row as well, so hovering anywhere in the row finds its topic.
        helpKeys[row] = help;
        if (!HasDropDown(control)) AttachHelp(control, help, named: true);
        // The label dims to 0.45 while the row is disabled, and returns to full when the row is
        // enabled.
        row.IsEnabledChanged += (_, _) => name.Opacity = row.IsEnabled ? 1.0 : 0.45;
        parent.Children.Add(row);
        return row;
    }

    // The control that should carry the row's name for screen readers.
    static FrameworkElement Input(FrameworkElement e)
        => e is Control ? e
           : LogicalTreeHelper.GetChildren(e).OfType<FrameworkElement>()
               .Select(Input).FirstOrDefault(c => c is Control) ?? e;

    // True when the control has a drop-down list, which must be free to open:
    // its items inherit the tip from the box and would each show it again.
    static bool HasDropDown(DependencyObject d)
        => d is ComboBox || LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>().Any(HasDropDown);

    // A setting's name that opens its full plain-English help.
    TextBlock HelpLabel(string text, string help, Color? color = null)
    {
        var label = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent, Cursor = Cursors.Hand };
        void Paint() => label.Foreground = B(color ?? theme.Muted);
        Paint();
        label.MouseEnter += (_, _) => label.Foreground = B(theme.Ink);
        label.MouseLeave += (_, _) => Paint();
        label.MouseLeftButtonUp += (_, _) => OpenHelp(help);
        AttachHelp(label, help, null, true);
        return label;
    }

    // A setting's help tip: the plain-English line, the default and where to
    // read more.
    void AttachHelp(FrameworkElement element, string key, string? extra = null, bool named = false)
    {
        var tip = Tip(HelpTip(key, extra, named));
        // On close, the key is cleared only if it still belongs to this tip. A tip closing after
        // another has opened does not wipe the newer key.
        tip.Opened += (_, _) => { openTip = key; };
        tip.Closed += (_, _) => { if (openTip == key) openTip = null; };
        element.ToolTip = tip;
        Delays(element);
        // The topic behind each element.
        helpKeys[element] = key;
        // Screen readers read the topic's plain-English line.
        AutomationProperties.SetHelpText(element, StudioHelp.Topics[key].Text);
    }

    // A tip's content: the topic's title, its line, any extra note, the default
    // and where to read more.
    StackPanel HelpTip(string key, string? extra, bool named)
    {
        var topic = StudioHelp.Topics[key];
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = topic.Title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 3),
        });
        panel.Children.Add(new TextBlock { Text = topic.Text, TextWrapping = TextWrapping.Wrap });
        if (extra != null)
            panel.Children.Add(new TextBlock { Text = extra, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        if (topic.Default != null)
            panel.Children.Add(new TextBlock { Text = "Default: " + topic.Default,
                FontSize = 12, Foreground = B(theme.Muted), Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(new TextBlock
        {
            Text = named ? "Click the name or press F1 to read more on solrazo.example"
                         : "Press F1 to read more on solrazo.example",
            FontSize = 11.5, Foreground = B(theme.Muted), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, topic.Default != null ? 2 : 6, 0, 0),
        });
        return panel;
    }

    // A tip in the theme's tip style.
    ToolTip Tip(object content) => new()
    {
        Content = content,
        Style = (Style)FindResource(typeof(ToolTip)),
    };

    void SetTip(FrameworkElement element, string text)
    {
        element.ToolTip = Tip(text);
        Delays(element);
    }

    static void Delays(DependencyObject element)
    {
        ToolTipService.SetInitialShowDelay(element, 350);
        // Tips appear after 350 ms, stay for up to 60 seconds, and also show on disabled controls,
        // so switched-off settings still explain themselves.
        ToolTipService.SetShowDuration(element, 60000);
        ToolTipService.SetShowOnDisabled(element, true);
    }

    // The topic behind the widget you are hovering: the nearest element up the
    // tree that carries one, so a chip inside an expander still answers; null
    // for a control with no topic of its own.
    string? HelpKeyAt(DependencyObject? d)
    {
        // Follows the visual parent for visuals. For anything else, or when there is no visual
        // parent, it falls back to the logical parent, so content outside the visual tree still
        // reaches a row that has a topic.
        for (; d != null; d = (d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d))
            if (helpKeys.TryGetValue(d, out var key)) return key;
        return null;
    }

    // A topic opens its own page; anything else opens the settings page.
    void OpenHelp(string? key)
    {
        // A null or unknown key opens the general settings page instead.
        var url = key != null && StudioHelp.Topics.ContainsKey(key) ? StudioHelp.Url(key) : "https://solrazo.example/settings.html";
        if (!OpenUrl(url))
            ShowStatus(Level.Warn, "Could not open your browser", "The help is at " + url);
    }

    // A reading-size label beside a measurement field or button, in the same
    // slightly muted ink as the help text.
    TextBlock UnitText(string text, double left = 6, double right = 0) => new()
    {
        Text = text, FontSize = 12.5, Foreground = B(theme.Muted),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(left, 0, right, 0),
    };

    // Follows a measurement field on a row, so its unit reads after the number.
    StackPanel WithUnit(FrameworkElement control, string unit) => new()
    {
        Orientation = Orientation.Horizontal,
        Children = { control, UnitText(unit) },
    };

    // A text box that shows grey example text while it is empty. The grey text
    // is a separate label laid over the box, so reading the box never sees it.
    Grid Placeholder(TextBox box, string text)
    {
        // The label ignores the mouse, so clicks on it reach the box underneath.
        var shown = new TextBlock
        {
            Text = text, FontSize = 12.5, Foreground = B(theme.Muted),
            Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        void Refresh() => shown.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var grid = new Grid();
        grid.Children.Add(box);
        // Added after the box, so it is drawn on top.
        grid.Children.Add(shown);
        box.TextChanged += (_, _) => Refresh();
        Refresh();
        return grid;
    }

    // A plan tag beside a setting that needs a paid plan; click it to see the plans.
    ChamferBorder PlanBadge(string plan)
    {
        var b = new ChamferBorder
        {
            Cut = 4, Fill = Brushes.Transparent, Stroke = B(theme.Accent),
            Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = plan.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = B(theme.Accent),
            },
        };
        SetTip(b, plan == "Pro"
            ? "Part of the Pro and Studio plans. Try it here in the preview; saving it needs Pro or Studio. Click to see the plans."
            : "Part of the Studio plan. Try it here in the preview; saving it needs the Studio plan. Click to see the plans.");
        // Handled, so the click does not also reach the row's label underneath.
        b.MouseLeftButtonUp += (_, e) => { OpenPricing(); e.Handled = true; };
        return b;
    }

    DockPanel SubHeading(string text)
    {
        var line = new Border { Height = 1, Background = B(theme.Border), VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = B(theme.Muted), Margin = new Thickness(0, 0, 8, 0),
        };
        // The label docks left and the line fills the rest of the width.
        DockPanel.SetDock(label, Dock.Left);
        return new DockPanel
        {
            LastChildFill = true, Margin = new Thickness(0, 10, 0, 4),
            Children = { label, line },
        };
    }

    // A numbered card: a chip with the step, the step name and a box for the step's parts.
    StackPanel Card(Panel parent, string number, string title)
    {
        var body = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new ChamferBorder
        {
            Width = 24, Height = 24, Cut = 6, Fill = B(theme.Accent), Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = number, Foreground = B(theme.AccentText), FontWeight = FontWeights.ExtraBold,
                FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        });
        head.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(head);
        parent.Children.Add(new ChamferBorder
        {
            Child = body, Fill = B(theme.Panel), Stroke = B(theme.Border), Cut = 12,
            Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 12),
        });
        return body;
    }

    void LoadPrinter()
    {
        // The saved printer, or the first in the list when it is not listed.
        printer.SelectedIndex = Math.Max(0, PrinterPresets.All.ToList()
            .FindIndex(p => p.Name == settings.PrinterName));
        bedX.Text = F(settings.BedX);
        bedY.Text = F(settings.BedY);
        bedZ.Text = F(settings.BedZ);
        nozzle.Text = F(settings.Nozzle);
        wall.Text = F(settings.MinWall);
        // Only set when the project has a scale; 100 shows as "1:100".
        if (project.Scale is { } s) scale.Text = "1:" + F(s);
    }

    // Match the printer-size boxes to a brand preset when they line up with one, so
    // the drop-down always names the printer the boxes hold; keep "Custom printer"
    // when they match none.
    void SyncPrinterName()
    {
        // If any size box does not hold a number, the drop-down is left as it is.
        if (!double.TryParse(bedX.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var bx)
            || !double.TryParse(bedY.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var by)
            || !double.TryParse(bedZ.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var bz)) return;
        var match = PrinterPresets.Match(bx, by, bz);
        loading = true; // the drop-down holds no new choice, so no preview
        // The loading flag stops this programmatic change from counting as a user choice and
        // starting a preview.
        printer.SelectedIndex = PrinterPresets.All.ToList().FindIndex(p => p.Name == (match?.Name ?? "Custom printer"));
        loading = false;
    }

    void LoadOptions()
    {
        // The earlier flag is saved and restored rather than cleared, so a call made while another
        // load is already running does not switch preview events back on halfway through that
        // outer load.
        var was = loading;
        loading = true;
        pitchBox.Text = options.PitchMm is { } p ? F(p) : "";
        sealBox.Text = options.SealGapsMm is { } g ? F(g) : "";
        // Any policy other than Keep shows as index 1, and reading it back gives Thicken.
        thinBox.SelectedIndex = options.ThinParts != ThinPartPolicy.Keep ? 1 : 0;
        splitBox.IsChecked = options.SplitToFit;
        flatBox.IsChecked = options.FlatBase;
        siteBox.IsChecked = options.SiteReliefMm > 0;
        smartBox.IsChecked = options.SmartSplit;
        alignBox.IsChecked = options.AlignToBuilding;
        planModelBox.IsChecked = options.PlanModel;
        // For example, 1200 mm shows as "1.2".
        planCutBox.Text = F(options.PlanCutMm / 1000.0); // stored in mm, shown in metres
        overhangBox.IsChecked = options.PrintableOverhangs;
        bridgeBox.Text = F(options.OverhangBridgeMm);
        ShowKeep();
        kitBox.IsChecked = options.FurnitureKit;
        kitGenericBox.IsChecked = options.KitGenericModels;
        standInBox.IsChecked = options.KitStandIns;
        mergeBox.IsChecked = options.KitMergeSmall;
        foreach (var row in kitRows) row.IsEnabled = options.FurnitureKit;
        planCutRow.Visibility = options.PlanModel ? Visibility.Visible : Visibility.Collapsed;
        // Index 0 means interior stairs are removed.
        stairsBox.SelectedIndex = options.RemoveInteriorStairs ? 0 : 1;
        // The stairs row and the cut row are opposites: one shows only in plan mode, the other
        // only outside it.
        stairsRow.Visibility = options.PlanModel ? Visibility.Collapsed : Visibility.Visible;
        railingsBox.SelectedIndex = (int)project.Railings;
        loading = was;
    }

    void ReadOptions()
    {
        // While LoadOptions fills the boxes, each change raises its event. Without this guard, a
        // half-filled form would be read back and would overwrite the options being loaded.
        if (loading) return;
        try
        {
            // When ticked, the stored relief is kept if it is positive, otherwise it becomes 0.6;
            // when unticked it is 0. For example, stored 0 and ticked gives 0.6, stored 1.5 and
            // ticked stays 1.5.
            double site = siteBox.IsChecked == true ? options.SiteReliefMm > 0 ? options.SiteReliefMm : MassingOptions.DefaultSiteRelief : 0;
            bool planMode = planModelBox.IsChecked == true;
            planCutRow.Visibility = planMode ? Visibility.Visible : Visibility.Collapsed;
            stairsRow.Visibility = planMode ? Visibility.Collapsed : Visibility.Visible;
            foreach (var row in kitRows) row.IsEnabled = kitBox.IsChecked == true;
            var cut = options.PlanCutMm;
            // Outside plan mode the stored cut height is carried over untouched. In plan mode a
            // blank box counts as 1.2 m, which gives 1200 mm.
            if (planMode) cut = (Parse(planCutBox.Text) ?? 1.2) * 1000; // metres in the box, millimetres here
            // A blank bridge box falls back to 20. Any stairs choice other than index 1, including
            // no selection, means remove. Railings are copied from the current options, not from
            // railingsBox.
            var o = new MassingOptions(
                Parse(pitchBox.Text),
                Parse(sealBox.Text),
                thinBox.SelectedIndex == 1 ? ThinPartPolicy.Thicken : ThinPartPolicy.Keep,
                splitBox.IsChecked == true,
                flatBox.IsChecked == true,
                site,
                smartBox.IsChecked == true,
                alignBox.IsChecked == true,
                planMode,
                cut,
                kitBox.IsChecked == true,
                kitGenericBox.IsChecked == true,
                standInBox.IsChecked == true,
                mergeBox.IsChecked == true,
                overhangBox.IsChecked == true,
                Parse(bridgeBox.Text) ?? MassingOptions.DefaultOverhangBridge,
                stairsBox.SelectedIndex != 1,
                options.Railings);
            // Validate runs before the assignment, so options only ever holds a set that passed.
            // On failure the last good set stays in place and only optionsError changes.
            o.Validate();
            options = o;
            optionsError = null;
            ShowKeep();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            // A parse failure gets a plain hint; any other failure shows the message it carries.
            optionsError = ex is FormatException
                ? "Enter numbers such as 0.2, or leave the field blank."
                : ex.Message;
        }
        // Runs on both paths, so the window refreshes whether the new set was taken or an error
        // was recorded.
        Changed();
    }

    (PrintProfile? profile, string? error) Profile()
    {
        // Accepts a comma as the decimal mark and ignores surrounding spaces, so " 0,4 " reads as
        // 0.4.
        double N(string text) => double.Parse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        try
        {
            var p = new PrintProfile(
                SetupWindow.ParseScale(scale.Text.Replace(',', '.')),
                N(bedX.Text), N(bedY.Text), N(bedZ.Text),
                N(wall.Text), N(nozzle.Text),
                printer.SelectedItem?.ToString() ?? "Custom printer");
            p.Validate();
            return (p, null);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            // A blank scale gets its own message. Every other failure, including one in the scale,
            // gets the printer hint.
            return (null, string.IsNullOrWhiteSpace(scale.Text)
                ? "Choose a scale, or press Best fit."
                : "Check the printer numbers: use positive values and a nozzle between 0.2 and 0.8 mm.");
        }
    }
}
