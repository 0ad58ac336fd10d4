/*
 * Builds and runs a WPF dialog where the user picks what gets printed: building elements, site
 * elements, individual linked-model instances, the geometry extent, and terrain-base settings. The
 * constructor builds every control, then ApplyDraft copies the incoming SourceScopeDraft onto them
 * and refreshes the derived display. Checkbox, radio and combo handlers keep three things in step:
 * the preset radios (via DetermineCurrentPreset), the enabled state of the terrain-base inputs,
 * and the summary texts. Continue reads the controls back into a new Draft and sets Outcome to
 * Continue. Cancel, or closing the window, leaves Outcome as Cancel and Draft unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolraZo.Core;

namespace SolraZo.Revit
{
    /// <summary>
    /// Source selection step: choose building, site and linked models to print.
    /// </summary>
    public class SourceSelectionWindow : Window
    {
        private readonly CheckBox buildingCheck;
        private readonly CheckBox siteCheck;
        /// <summary>
        /// Index i holds the radio for the preset whose integer value is i, so the first three
        /// SourcePreset values must follow the label order used below.
        /// </summary>
        private readonly RadioButton[] presetRadios = new RadioButton[3];
        /// <summary>
        /// Flat pre-order list of every link instance, nested ones included, with the checkbox
        /// drawn for it. Reading state, applying presets and counting all iterate this list rather
        /// than the visual tree.
        /// </summary>
        private readonly List<(LinkInstanceModel Link, CheckBox Check)> linkCheckboxes = new();
        private readonly ComboBox extentPicker;
        private readonly CheckBox terrainBaseApprovalCheck;
        private readonly TextBox terrainBaseThicknessInput;
        private readonly TextBlock terrainBaseStatus;
        private readonly TextBlock countsSummary;
        private readonly TextBlock dimensionsSummary;
        /// <summary>
        /// Never null: a null argument becomes an empty array, so card 03 and the link loops handle
        /// the no-links case without null checks.
        /// </summary>
        private readonly IReadOnlyList<LinkInstanceModel> availableLinks;
        private readonly int selectedElementCount;
        /// <summary>
        /// Callback handed out by Layout.CreateGuidedRail. UpdateSummary passes it the current
        /// preset label so the left rail matches the radios.
        /// </summary>
        private readonly Action<string> updateRailSummary;

        /// <summary>
        /// Until Continue is clicked this is the draft given to the constructor, or the default one
        /// built there; Continue replaces it with a new instance.
        /// </summary>
        public SourceScopeDraft Draft { get; private set; }
        /// <summary>
        /// Starts as Cancel, so closing the window any way other than Continue reports Cancel.
        /// </summary>
        public NavigationOutcome Outcome { get; private set; } = NavigationOutcome.Cancel;
        /// <summary>
        /// Only shown in the dimensions text; replaced by the initial summary's bounds or by
        /// SetBounds.
        /// </summary>
        private Bounds currentBounds = new Bounds(0, 0, 0, 10000, 10000, 3000);

        public SourceSelectionWindow(
            IReadOnlyList<LinkInstanceModel> links,
            int selectedCount = 0,
            SourceScopeDraft draft = null,
            SourceScopeSummary initialSummary = null)
        {
            // A null links argument is treated as having no links.
            availableLinks = links ?? Array.Empty<LinkInstanceModel>();
            selectedElementCount = selectedCount;
            // The default draft is building-only on the active 3D view, with no link paths,
            // terrain base not approved and a 50.0 mm base thickness.
            Draft = draft ?? new SourceScopeDraft(SourcePreset.BuildingOnly, true, false, null, GeometryExtentMode.Active3DView, false, 50.0);
            if (initialSummary != null) currentBounds = initialSummary.CombinedBoundsMm;

            Layout.Style(this, "SolraZo | What would you like to print?", width: 1040, height: 740);
            // This must come before any Named call, which registers controls in this scope.
            NameScope.SetNameScope(this, new NameScope());

            var root = new Grid();
            Content = root;
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            // The out parameter assigns the readonly updateRailSummary field, which is allowed
            // inside a constructor.
            var guideRail = Layout.CreateGuidedRail(1, "Building only", out updateRailSummary);
            Grid.SetColumn(guideRail, 0);
            root.Children.Add(guideRail);

            var content = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };
            Grid.SetColumn(content, 1);
            root.Children.Add(content);

            // The footer is added before the scroll area and docked to the bottom. The
            // ScrollViewer, added last, fills what is left, so the summary and buttons stay
            // visible while the cards scroll.
            var footer = new StackPanel();
            DockPanel.SetDock(footer, Dock.Bottom);
            content.Children.Add(footer);

            // Summary of included sources and combined dimensions
            var stateDisplay = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(245, 248, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(215, 225, 232)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 8, 0, 12)
            };
            var summaryGrid = new Grid();
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // Both texts are placeholders; ApplyDraft, run at the end of the constructor, calls
            // UpdateSummary and overwrites them.
            countsSummary = Named(new TextBlock { Text = "Included: 0 sources · Excluded: 0 sources", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Layout.Ink }, "CountsSummary");
            dimensionsSummary = Named(new TextBlock { Text = "Combined dimensions: 0 × 0 × 0 mm", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right, Foreground = Layout.Ink }, "DimensionsSummary");
            
            Grid.SetColumn(countsSummary, 0);
            summaryGrid.Children.Add(countsSummary);
            Grid.SetColumn(dimensionsSummary, 1);
            summaryGrid.Children.Add(dimensionsSummary);
            
            stateDisplay.Child = summaryGrid;
            footer.Children.Add(stateDisplay);

            var actions = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            footer.Children.Add(actions);
            var cancel = Layout.Button("Cancel");
            // IsCancel makes Escape trigger this button.
            cancel.IsCancel = true;
            DockPanel.SetDock(cancel, Dock.Right);
            actions.Children.Add(cancel);
            // Outcome is already Cancel unless something changed it, so this mainly makes Cancel
            // explicit before closing.
            cancel.Click += delegate
            {
                Outcome = NavigationOutcome.Cancel;
                Close();
            };
            // Added after the right-docked Cancel button, so it takes the remaining width of the
            // actions row; IsDefault lets Enter trigger it.
            var continueButton = Named(Layout.Button("Continue to print setup →"), "ContinueButton");
            continueButton.IsDefault = true;
            continueButton.Background = Layout.Accent;
            continueButton.Foreground = Brushes.White;
            continueButton.BorderBrush = Layout.Accent;
            actions.Children.Add(continueButton);

            var stack = new StackPanel();
            content.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var title = Layout.Text("SOURCE SELECTION", 11);
            title.Foreground = Layout.Accent;
            title.FontWeight = FontWeights.Bold;
            stack.Children.Add(title);
            var heading = Layout.Text("What would you like to print?", 26);
            heading.FontWeight = FontWeights.SemiBold;
            stack.Children.Add(heading);
            stack.Children.Add(Layout.Text(
                "Choose the building, linked models, and site before configuring printer setup and analysis.", 13));

            // Cards are appended to the scroll stack in call order, so the numbered headings match
            // their on-screen order.
            var presetsStack = CreateCard("01  Presets");

            // Preset quick choice row
            var presetGrid = new Grid();
            for (var col = 0; col < 3; col++) presetGrid.ColumnDefinitions.Add(new ColumnDefinition());
            presetsStack.Children.Add(presetGrid);

            string[] presetLabels = { "Building only", "Building + site", "Building + links + site" };
            string[] presetDescriptions = 
            {
                "Active model architectural elements",
                "Building plus terrain and paving",
                "Building, all loaded links, and site"
            };

            for (var i = 0; i < 3; i++)
            {
                // Copy of the loop variable so each Click handler captures its own index, not the
                // final value of i.
                var idx = i;
                var panel = new StackPanel { Margin = new Thickness(0, 0, i == 2 ? 0 : 10, 0) };
                var radio = new RadioButton { Content = presetLabels[i], FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
                presetRadios[i] = Named(radio, "PresetRadio_" + i);
                panel.Children.Add(presetRadios[i]);
                panel.Children.Add(new TextBlock { Text = presetDescriptions[i], FontSize = 12, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
                Grid.SetColumn(panel, i);
                presetGrid.Children.Add(panel);

                // Clicking a radio casts its column index to SourcePreset and forces every toggle
                // to that preset; it does not merge with the current selection.
                radio.Click += delegate { ApplyPreset((SourcePreset)idx); };
            }

            // Core toggles
            var togglesStack = CreateCard("02  Building & site toggles");
            buildingCheck = Named(new CheckBox
            {
                Content = "Building elements (walls, floors, roofs, doors, windows, stairs, columns)",
                IsChecked = true,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            }, "BuildingToggle");
            togglesStack.Children.Add(buildingCheck);

            siteCheck = Named(new CheckBox
            {
                Content = "Site elements (terrain & paving included by default; planting, roads, and generic objects reviewed)",
                IsChecked = false,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            }, "SiteToggle");
            togglesStack.Children.Add(siteCheck);

            // Click fires only on user interaction, not when code sets IsChecked. The preset
            // radios and summary are therefore refreshed here by hand, and programmatic updates
            // elsewhere do their own refresh.
            buildingCheck.Click += delegate { SyncPresetFromToggles(); UpdateSummary(); };
            // The site toggle also gates the terrain-base inputs, so that panel is refreshed as
            // well.
            siteCheck.Click += delegate { SyncPresetFromToggles(); UpdateTerrainBasePanel(); UpdateSummary(); };

            // Linked models tree
            var linksStack = CreateCard($"03  Linked models ({availableLinks.Count})");
            // With no links only a message is shown, linkCheckboxes stays empty, and every link
            // loop does nothing.
            if (availableLinks.Count == 0)
            {
                linksStack.Children.Add(Layout.Text("No linked models detected in the current project.", 13));
            }
            else
            {
                linksStack.Children.Add(Layout.Text("Select individual link instances to include. Nested links are indented.", 12));
                var linkPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                linksStack.Children.Add(linkPanel);
                RenderLinkTree(availableLinks, linkPanel, 0);
            }

            var extentStack = CreateCard("04  Geometry extent");
            extentPicker = Named(new ComboBox(), "ExtentPicker");
            extentPicker.Items.Add(new ComboBoxItem { Content = "Current non-template 3D view (respects visibility and section box)" });
            extentPicker.Items.Add(new ComboBoxItem
            {
                Content = $"Current selection ({selectedElementCount} elements)",
                IsEnabled = selectedElementCount > 0
            });
            // Selection mode is chosen only when the draft asks for it and at least one element is
            // selected. With zero selected elements the option is disabled and index 0, the 3D
            // view, is used.
            extentPicker.SelectedIndex = (Draft.ExtentMode == GeometryExtentMode.CurrentSelection && selectedElementCount > 0) ? 1 : 0;
            extentStack.Children.Add(extentPicker);
            // UpdateSummary does not read the extent, but calling it keeps the refresh path the
            // same for every input.
            extentPicker.SelectionChanged += delegate { UpdateSummary(); };

            var terrainBaseStack = CreateCard("05  Terrain base proposal");
            terrainBaseStatus = Layout.Text("When Site is enabled, open terrain boundaries generate vertical side walls and a flat underside.", 12);
            terrainBaseStack.Children.Add(terrainBaseStatus);

            var terrainBaseConsequences = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(245, 248, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(215, 225, 232)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 6, 0, 6)
            };
            var terrainBaseContentStack = new StackPanel();
            
            var terrainBaseWhat = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var terrainBaseWhatTitle = Layout.Text("WHAT CHANGES", 10);
            terrainBaseWhatTitle.Foreground = Layout.Accent;
            terrainBaseWhatTitle.FontWeight = FontWeights.Bold;
            terrainBaseWhat.Children.Add(terrainBaseWhatTitle);
            terrainBaseWhat.Children.Add(Layout.Text("Open terrain boundaries are projected downward with vertical side walls to a flat underside (lowest elevation minus base thickness). Preserves interior holes and cutouts; blocks ambiguous or non-manifold boundaries.", 12));
            terrainBaseContentStack.Children.Add(terrainBaseWhat);

            var terrainBaseAffected = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var terrainBaseAffectedTitle = Layout.Text("AFFECTED ITEMS", 10);
            terrainBaseAffectedTitle.Foreground = Brushes.DimGray;
            terrainBaseAffectedTitle.FontWeight = FontWeights.Bold;
            terrainBaseAffected.Children.Add(terrainBaseAffectedTitle);
            terrainBaseAffected.Children.Add(Layout.Text("Site topography / Toposolids in current selection or 3D view extent.", 12));
            terrainBaseContentStack.Children.Add(terrainBaseAffected);

            var terrainBaseNumeric = new Grid { Margin = new Thickness(0, 4, 0, 10) };
            terrainBaseNumeric.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            terrainBaseNumeric.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            terrainBaseNumeric.Children.Add(new TextBlock { Text = "Base thickness (mm):", VerticalAlignment = VerticalAlignment.Center });
            // Formatted with the invariant culture and one decimal, for example 50 becomes "50.0",
            // to match the invariant parse on Continue.
            terrainBaseThicknessInput = Named(new TextBox { Text = Draft.TerrainBaseThicknessMm.ToString("F1", CultureInfo.InvariantCulture) }, "TerrainBaseThickness");
            Grid.SetColumn(terrainBaseThicknessInput, 1);
            terrainBaseNumeric.Children.Add(terrainBaseThicknessInput);
            terrainBaseContentStack.Children.Add(terrainBaseNumeric);

            terrainBaseApprovalCheck = Named(new CheckBox
            {
                Content = "Approve terrain-base construction (vertical walls + flat underside)",
                IsChecked = Draft.TerrainBaseApproved,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 8)
            }, "TerrainBaseApproval");
            terrainBaseContentStack.Children.Add(terrainBaseApprovalCheck);

            var terrainBaseDiagnostics = new Expander
            {
                Header = "Diagnostics & watertight construction rules",
                IsExpanded = false,
                Margin = new Thickness(0, 4, 0, 0)
            };
            var diagnosticsStack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            diagnosticsStack.Children.Add(Layout.Text("• Base elevation: lowest surface Z minus specified thickness.", 11));
            diagnosticsStack.Children.Add(Layout.Text("• Watertight solid: outer boundary is joined to flat base plate with outward-facing quads.", 11));
            diagnosticsStack.Children.Add(Layout.Text("• Hole preservation: interior loops (courtyards, lightwells) generate inner vertical retaining walls.", 11));
            diagnosticsStack.Children.Add(Layout.Text("• Ambiguity gate: disjoint or open self-intersecting boundaries block solid generation.", 11));
            terrainBaseDiagnostics.Content = diagnosticsStack;
            terrainBaseContentStack.Children.Add(terrainBaseDiagnostics);

            terrainBaseConsequences.Child = terrainBaseContentStack;
            terrainBaseStack.Children.Add(terrainBaseConsequences);

            // Reads every control back into a fresh SourceScopeDraft; nothing is written to Draft
            // before this point.
            continueButton.Click += delegate
            {
                // Parse base thickness
                var baseThickness = 50.0;
                // Empty, non-numeric, zero and negative inputs fall back to 50.0 mm. Parsing is
                // invariant, so "12,5" fails and gives 50.0 while "12.5" gives 12.5.
                if (double.TryParse(terrainBaseThicknessInput.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
                {
                    baseThickness = parsed;
                }

                // Capture selected link instance paths
                var selectedLinkInstancePaths = linkCheckboxes
                    .Where(lc => lc.Check.IsChecked == true && lc.Link.IsLoaded)
                    .Select(lc => lc.Link.InstancePath)
                    .ToList();

                // Unloaded links are excluded from the path list even if somehow checked. The
                // preset stored is the one the toggles currently match, which may be Custom.
                var chosenPreset = DetermineCurrentPreset();
                // The approval and thickness values are saved even when the site toggle is off and
                // their inputs are disabled.
                Draft = new SourceScopeDraft(
                    chosenPreset,
                    buildingCheck.IsChecked == true,
                    siteCheck.IsChecked == true,
                    selectedLinkInstancePaths,
                    extentPicker.SelectedIndex == 1 ? GeometryExtentMode.CurrentSelection : GeometryExtentMode.Active3DView,
                    terrainBaseApprovalCheck.IsChecked == true,
                    baseThickness);

                Outcome = NavigationOutcome.Continue;
                // Setting DialogResult to true makes a ShowDialog call return true; Outcome
                // carries the same result for callers that read it instead.
                DialogResult = true;
                Close();
            };

            // Must run after every control exists, because it writes to all of them and then
            // refreshes the radios, terrain panel and summary.
            ApplyDraft(Draft);

            // Local function that captures the scroll stack: it appends a titled card and returns
            // its inner panel for the caller to fill.
            StackPanel CreateCard(string cardTitle)
            {
                var card = new StackPanel();
                var cardHeading = Layout.Text(cardTitle, 16);
                cardHeading.FontWeight = FontWeights.SemiBold;
                card.Children.Add(cardHeading);
                stack.Children.Add(Layout.Card(card));
                return card;
            }
        }

        /// <summary>
        /// Recursive depth-first walk. Each link gets one row in the same flat panel, indented 20
        /// px per nesting level, and is appended to linkCheckboxes in that same order. For example,
        /// a child of a top-level link is drawn at depth 1 with a 20 px left margin.
        /// </summary>
        private void RenderLinkTree(IEnumerable<LinkInstanceModel> linkList, StackPanel linkPanel, int depth = 0)
        {
            foreach (var link in linkList)
            {
                var row = new DockPanel { Margin = new Thickness(depth * 20, 4, 0, 4) };
                // Initial checked state comes from the current Draft's path list; a null list or
                // an unloaded link leaves it unchecked.
                var check = new CheckBox
                {
                    Content = link.ModelName + "  —  " + link.InstanceName,
                    IsEnabled = link.IsLoaded,
                    IsChecked = link.IsLoaded && Draft.SelectedLinkInstancePaths != null && Draft.SelectedLinkInstancePaths.Contains(link.InstancePath)
                };
                // An unloaded link stays visible but disabled and gray, showing its reason or
                // "Unloaded" when no reason is given.
                if (!link.IsLoaded)
                {
                    check.Content = $"[Disabled] {link.ModelName} ({link.InstanceName}) — {link.UnloadedReason ?? "Unloaded"}";
                    check.Foreground = Brushes.Gray;
                }
                DockPanel.SetDock(check, Dock.Left);
                row.Children.Add(check);
                linkPanel.Children.Add(row);
                linkCheckboxes.Add((link, check));
                // Link clicks can move the selection between the BuildingAndSite,
                // BuildingLinksAndSite and Custom presets, so the radios and summary are
                // refreshed.
                check.Click += delegate { SyncPresetFromToggles(); UpdateSummary(); };

                // Child lists may be null or empty; recursion happens only when a child exists.
                if (link.ChildLinks != null && link.ChildLinks.Count > 0)
                {
                    RenderLinkTree(link.ChildLinks, linkPanel, depth + 1);
                }
            }
        }

        /// <summary>
        /// Sets Name and registers the control in the window's NameScope so it can be found by
        /// name; registering a name twice in the same scope throws.
        /// </summary>
        private T Named<T>(T control, string name) where T : FrameworkElement
        {
            control.Name = name;
            RegisterName(name, control);
            return control;
        }

        /// <summary>
        /// Copies a draft onto the existing controls. Link checkboxes are only changed when the
        /// draft lists paths or uses the all-links preset; otherwise they keep the state they were
        /// rendered with.
        /// </summary>
        private void ApplyDraft(SourceScopeDraft draft)
        {
            buildingCheck.IsChecked = draft.IncludeBuilding;
            siteCheck.IsChecked = draft.IncludeSite;
            
            // An explicit path list wins over the preset: only loaded links whose path is listed
            // are checked, and all others are unchecked. A HashSet makes each lookup
            // constant-time.
            if (draft.SelectedLinkInstancePaths != null)
            {
                var selectedPaths = draft.SelectedLinkInstancePaths.ToHashSet();
                foreach (var (link, check) in linkCheckboxes)
                {
                    check.IsChecked = link.IsLoaded && selectedPaths.Contains(link.InstancePath);
                }
            }
            else if (draft.Preset == SourcePreset.BuildingLinksAndSite)
            {
                foreach (var (link, check) in linkCheckboxes)
                {
                    check.IsChecked = link.IsLoaded;
                }
            }

            // Same rule as in the constructor: selection mode is honoured only when there is a
            // selection.
            extentPicker.SelectedIndex = (draft.ExtentMode == GeometryExtentMode.CurrentSelection && selectedElementCount > 0) ? 1 : 0;
            terrainBaseApprovalCheck.IsChecked = draft.TerrainBaseApproved;
            terrainBaseThicknessInput.Text = draft.TerrainBaseThicknessMm.ToString("F1", CultureInfo.InvariantCulture);
            
            // Radios are derived from the toggles rather than taken from draft.Preset, so a draft
            // whose preset disagrees with its flags shows the preset the toggles actually match.
            SyncPresetFromToggles();
            UpdateTerrainBasePanel();
            UpdateSummary();
        }

        /// <summary>
        /// Sets the toggles for one of the three presets. Any other value, such as Custom, matches
        /// no case and changes no checkbox, but the radios, terrain panel and summary are still
        /// refreshed.
        /// </summary>
        public void ApplyPreset(SourcePreset preset)
        {
            switch (preset)
            {
                case SourcePreset.BuildingOnly:
                    buildingCheck.IsChecked = true;
                    siteCheck.IsChecked = false;
                    // Only the building toggle is on, so every link is cleared, including disabled
                    // ones.
                    foreach (var (_, check) in linkCheckboxes) check.IsChecked = false;
                    break;
                case SourcePreset.BuildingAndSite:
                    buildingCheck.IsChecked = true;
                    siteCheck.IsChecked = true;
                    foreach (var (_, check) in linkCheckboxes) check.IsChecked = false;
                    break;
                case SourcePreset.BuildingLinksAndSite:
                    buildingCheck.IsChecked = true;
                    siteCheck.IsChecked = true;
                    // Only loaded links are checked; unloaded ones are forced off.
                    foreach (var (link, check) in linkCheckboxes) check.IsChecked = link.IsLoaded;
                    break;
            }
            // The radios show the requested preset directly, without recomputing it from the
            // toggles.
            UpdatePresetRadios(preset);
            UpdateTerrainBasePanel();
            UpdateSummary();
        }

        /// <summary>
        /// Maps the toggles back to a preset. Examples: building and site on with no link checked
        /// gives BuildingAndSite. With three loaded links, checking all three gives
        /// BuildingLinksAndSite, while checking two gives Custom. Building off always gives Custom.
        /// </summary>
        private SourcePreset DetermineCurrentPreset()
        {
            var building = buildingCheck.IsChecked == true;
            var site = siteCheck.IsChecked == true;
            // anyLinks looks at every checkbox, while allLinks looks only at loaded ones. With no
            // loaded links allLinks is true, because All on an empty sequence is true.
            var anyLinks = linkCheckboxes.Any(lc => lc.Check.IsChecked == true);
            var allLinks = linkCheckboxes.Where(lc => lc.Link.IsLoaded).All(lc => lc.Check.IsChecked == true);

            // Building only: building on, site off, and no link checked.
            if (building && !site && !anyLinks) return SourcePreset.BuildingOnly;
            if (building && site && !anyLinks) return SourcePreset.BuildingAndSite;
            // This is reached only when building and site are both on and at least one link is
            // checked. All loaded links must be checked. With no links at all, the
            // BuildingAndSite check above has already matched.
            if (building && site && allLinks && (linkCheckboxes.Count == 0 || anyLinks)) return SourcePreset.BuildingLinksAndSite;
            
            // Everything else, including site or links without the building, is Custom.
            return SourcePreset.Custom;
        }

        /// <summary>
        /// Used after user clicks, where the resulting toggles may match a different preset or
        /// none.
        /// </summary>
        private void SyncPresetFromToggles()
        {
            UpdatePresetRadios(DetermineCurrentPreset());
        }

        private void UpdatePresetRadios(SourcePreset preset)
        {
            // Checks the radio whose index equals the preset's integer value and clears the
            // others. A preset value outside 0–2 leaves all three unchecked.
            for (var i = 0; i < 3; i++) presetRadios[i].IsChecked = (int)preset == i;
        }

        /// <summary>
        /// Terrain-base inputs are usable only while the site toggle is on; their values are kept,
        /// not cleared, when disabled.
        /// </summary>
        private void UpdateTerrainBasePanel()
        {
            var siteEnabled = siteCheck.IsChecked == true;
            terrainBaseApprovalCheck.IsEnabled = siteEnabled;
            terrainBaseThicknessInput.IsEnabled = siteEnabled;
            terrainBaseStatus.Foreground = siteEnabled ? Layout.Ink : Brushes.Gray;
        }

        /// <summary>
        /// Recomputes the counts, dimensions and rail label from the current controls; it is safe
        /// to call repeatedly.
        /// </summary>
        private void UpdateSummary()
        {
            var included = 0;
            var excluded = 0;

            // Building and site each count as one source, included or excluded.
            if (buildingCheck.IsChecked == true) included++; else excluded++;
            if (siteCheck.IsChecked == true) included++; else excluded++;

            // A link counts as included only when it is checked and loaded. Every other link,
            // unloaded ones included, counts as excluded. Example: building on, site off, three
            // links with one unloaded and one checked gives 2 included and 3 excluded.
            var checkedLinksCount = linkCheckboxes.Count(lc => lc.Check.IsChecked == true && lc.Link.IsLoaded);
            var uncheckedLinksCount = linkCheckboxes.Count - checkedLinksCount;
            included += checkedLinksCount;
            excluded += uncheckedLinksCount;

            countsSummary.Text = $"Included sources: {included} · Excluded sources: {excluded}";
            // F0 rounds to whole millimetres. The interpolation uses the current culture, unlike
            // the invariant thickness field.
            dimensionsSummary.Text = $"Combined dimensions: {currentBounds.X:F0} × {currentBounds.Y:F0} × {currentBounds.Z:F0} mm";
            
            // Uses the same labels as the preset radios, with "Custom sources" for anything else.
            var presetLabel = DetermineCurrentPreset() switch
            {
                SourcePreset.BuildingOnly => "Building only",
                SourcePreset.BuildingAndSite => "Building + site",
                SourcePreset.BuildingLinksAndSite => "Building + links + site",
                _ => "Custom sources"
            };
            // The null-conditional call skips the update if the rail did not supply a callback.
            updateRailSummary?.Invoke(presetLabel);
        }

        /// <summary>
        /// Lets the caller replace the displayed combined dimensions after the window exists; the
        /// text refreshes immediately.
        /// </summary>
        public void SetBounds(Bounds bounds)
        {
            currentBounds = bounds;
            UpdateSummary();
        }
    }
}
