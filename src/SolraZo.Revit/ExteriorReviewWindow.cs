/*
 * Builds a modal WPF dialog where a user reviews a finished-envelope result and approves it for
 * export, then records which button closed it. The constructor lays out four grid rows: a 3D
 * viewport, a parts table, an issues panel and a footer of controls. Every checkbox handler ends
 * in the local Refresh, which works out from the confirmation box, blocking issues and pending
 * closures whether Continue is enabled and what the status line says. Callers read Outcome,
 * ReturnToScope and Detailed after ShowDialog returns. A small exception type turns an export
 * error into a GeometryFailure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SolraZo.Core;
using WpfPoint3D = System.Windows.Media.Media3D.Point3D;

namespace SolraZo.Revit;

/// <summary>Read-only finished-envelope review and export approval surface.</summary>
public sealed class ExteriorReviewWindow : Window
{
    /// <summary>
    /// Set only by the Change scope button, as Detailed is set only by Show detailed scope.
    /// </summary>
    public bool ReturnToScope { get; private set; }
    public bool Detailed { get; private set; }
    /// <summary>
    /// Closing the window through any path that leaves this unset keeps Completed, and the detail
    /// button also sets Completed with DialogResult false, so callers must check Detailed and not
    /// Outcome alone.
    /// </summary>
    public NavigationOutcome Outcome { get; private set; } = NavigationOutcome.Completed;

    /// <summary>
    /// A passed approvedClosures set is changed in place as boxes are ticked, so the caller sees
    /// approvals after the dialog closes; the default set compares keys ignoring case.
    /// </summary>
    internal ExteriorReviewWindow(ExteriorResult? result, GeometryFailure? failure, IRuntimeContext runtime,
        IReadOnlyList<ExteriorIssue> issues, string exportStatus, bool busy, bool detailAvailable,
        IReadOnlyList<ClosureProposal>? closures = null, ISet<string>? approvedClosures = null)
    {
        closures ??= Array.Empty<ClosureProposal>();
        approvedClosures ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var partCount = result?.Parts.Count ?? 0;
        Title = "SolraZo Finished envelope review";
        Width = 980; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new Grid { Margin = new Thickness(12) };
        // The two star rows split the height left after the Auto rows 2.4 to 1.4 between the
        // viewport and the parts table.
        root.RowDefinitions.Add(new() { Height = new(2.4, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = new(1.4, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var viewHost = new Grid();
        Grid.SetRow(viewHost, 0); root.Children.Add(viewHost);

        var partsGrid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.All, Margin = new Thickness(0, 8, 0, 8) };
        partsGrid.Columns.Add(new DataGridTextColumn { Header = "Ref", Binding = new System.Windows.Data.Binding(nameof(ExteriorPart.Ref)), Width = 70 });
        partsGrid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new System.Windows.Data.Binding(nameof(ExteriorPart.Name)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        partsGrid.Columns.Add(new DataGridTextColumn { Header = "Role", Binding = new System.Windows.Data.Binding(nameof(ExteriorPart.Role)) });
        partsGrid.Columns.Add(new DataGridTextColumn { Header = "Classification", Binding = new System.Windows.Data.Binding(nameof(ExteriorPart.Surface)) });
        partsGrid.Columns.Add(new DataGridTextColumn { Header = "Built from", Binding = new System.Windows.Data.Binding(nameof(ExteriorPart.Material)) });
        partsGrid.Columns.Add(new DataGridTextColumn { Header = "Visibility", Binding = new System.Windows.Data.Binding(nameof(ExteriorPart.Visibility)) });
        partsGrid.Columns.Add(new DataGridTextColumn { Header = "Reference", Binding = new System.Windows.Data.Binding(nameof(ExteriorPart.Confidence)) });
        partsGrid.ItemsSource = result?.Parts;
        Grid.SetRow(partsGrid, 1); root.Children.Add(partsGrid);
        var attention = new ItemsControl { ItemsSource = issues };
        // The border is dark red when any issue blocks export and orange otherwise, and the panel
        // is collapsed when there are no issues.
        var attentionPanel = new Border { BorderBrush = new SolidColorBrush(issues.Any(i => i.Blocking) ? Colors.DarkRed : Colors.DarkOrange), BorderThickness = new Thickness(2), Padding = new Thickness(8), Margin = new Thickness(0,4,0,0), Child = attention, Visibility = issues.Count > 0 ? Visibility.Visible : Visibility.Collapsed };
        Grid.SetRow(attentionPanel, 2); root.Children.Add(attentionPanel);
        var foot = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 8, 0, 0) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        var accept = new CheckBox { Content = $"I have reviewed {partCount} print part(s).", Margin = new Thickness(0, 8, 0, 0) };
        // The confirmation starts unchecked, so export waits for the user to confirm the review;
        // with zero parts it cannot be checked, so export stays disabled.
        accept.IsChecked = false; accept.IsEnabled = partCount > 0;
        // Starts disabled; only Refresh enables it.
        var continueButton = new Button { Content = "Continue to export", Margin = new Thickness(0, 8, 0, 0), IsEnabled = false };
        var detail = new Button { Content = "Show detailed scope", Margin = new Thickness(0, 10, 0, 0), IsEnabled = detailAvailable };
        // While busy, the scope, back and cancel buttons are disabled, but Continue and detail are
        // not.
        var scope = new Button { Content = "Change scope", Margin = new Thickness(0, 10, 0, 0), IsEnabled = !busy };
        var back = new Button { Content = "Back", Margin = new Thickness(0, 10, 0, 0), IsEnabled = !busy };
        var cancel = new Button { Content = "Cancel", Margin = new Thickness(0, 10, 0, 0), IsEnabled = !busy };
        foot.Children.Add(status); foot.Children.Add(accept); foot.Children.Add(continueButton); foot.Children.Add(detail); foot.Children.Add(scope); foot.Children.Add(back); foot.Children.Add(cancel);
        Grid.SetRow(foot, 3); root.Children.Add(foot);

        void Refresh()
        {
            // A closure counts as pending if it is unsupported or its key is not approved, so any
            // unsupported closure keeps export disabled even when its key is in the set. For
            // example, three closures with one unsupported and the other two approved give 1.
            var pendingClosures = closures.Count(c => !c.Supported || !approvedClosures.Contains(c.Key));
            continueButton.IsEnabled = accept.IsChecked == true && result != null && !issues.Any(i => i.Blocking) && pendingClosures == 0;
            // Messages follow a fixed precedence: blocking issues, then pending closures, then the
            // unchecked confirmation, then ready.
            status.Text = issues.Any(i => i.Blocking) ? "Export blocked: resolve the geometry issues listed below."
                : pendingClosures > 0 ? $"{pendingClosures} enclosure closures need approval below."
                : !(accept.IsChecked ?? false) ? "Review the model and check the confirmation above."
                : "Ready to continue.";
        }

        // The approval panel exists only when there are closures, and it is inserted at index 1 of
        // the footer, between the status line and the confirmation box.
        if (closures.Count > 0) {
            var closurePanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var allApproved = new CheckBox { Content = "Approve all supported enclosure closures", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            var checks = new List<CheckBox>();
            // Shared by the row handlers and the master box so that setting one side from code
            // does not bounce back and overwrite the other.
            var syncing = false;
            closurePanel.Children.Add(allApproved);
            foreach (var closure in closures) {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(16, 2, 0, 2) };
                // IsChecked is set before any handler is attached, so the initial state fires no
                // approval change. Unsupported closures get a disabled box.
                var check = new CheckBox { Content = closure.Description, IsChecked = approvedClosures.Contains(closure.Key), IsEnabled = closure.Supported, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var review = new Button { Content = "Review closure", Margin = new Thickness(8, 0, 0, 0) };
                review.Click += (_, _) => {
                    var originalBounds = PrintMesh.BoundsOf(closure.Original);
                    var patchBounds = PrintMesh.BoundsOf(closure.Patch);
                    // Uses the first element id, so each closure needs at least one.
                    new ReplacementReviewWindow(new GeometryReplacement(closure.ElementIds[0], "Enclosure closure", "Bounded local closure", originalBounds, patchBounds, new[] { closure.Description }),
                        closure.Original, closure.Patch, false, true) { Owner = this }.ShowDialog();
                };
                void ApplyApproval()
                {
                    if (check.IsChecked == true) approvedClosures.Add(closure.Key);
                    else approvedClosures.Remove(closure.Key);
                    if (!syncing) {
                        syncing = true;
                        // The master box is ticked only when every enabled row is ticked; with no
                        // enabled rows, All returns true and it shows ticked.
                        allApproved.IsChecked = checks.Where(c => c.IsEnabled).All(c => c.IsChecked == true);
                        syncing = false;
                    }
                    Refresh();
                }
                check.Checked += (_, _) => ApplyApproval();
                check.Unchecked += (_, _) => ApplyApproval();
                checks.Add(check);
                row.Children.Add(check); row.Children.Add(review);
                closurePanel.Children.Add(row);
            }
            // Computed before the master handlers are attached, so this initial assignment does
            // not run SyncAll.
            allApproved.IsChecked = checks.Where(c => c.IsEnabled).All(c => c.IsChecked == true);
            void SyncAll()
            {
                // When a row handler is updating the master box, this returns at once so the
                // change is not pushed back to the rows.
                if (syncing) return;
                syncing = true;
                // Only enabled rows are set. Each change runs that row's ApplyApproval, which
                // updates the set and calls Refresh but skips the master update because syncing is
                // true.
                foreach (var box in checks.Where(c => c.IsEnabled))
                    box.IsChecked = allApproved.IsChecked == true;
                syncing = false;
                Refresh();
            }
            allApproved.Checked += (_, _) => SyncAll();
            allApproved.Unchecked += (_, _) => SyncAll();
            foot.Children.Insert(1, closurePanel);
        }

        accept.Checked += (_, _) => Refresh();
        accept.Unchecked += (_, _) => Refresh();
        // Sets the initial status text and button state before the dialog is shown.
        Refresh();
        continueButton.Click += (_, _) => { Outcome = NavigationOutcome.Completed; DialogResult = true; Close(); };
        cancel.Click += (_, _) => { Outcome = NavigationOutcome.Cancel; DialogResult = false; Close(); };
        scope.Click += (_, _) => { ReturnToScope = true; Outcome = NavigationOutcome.ReturnToScope; DialogResult = false; Close(); };
        detail.Click += (_,_) => { Detailed = true; Outcome = NavigationOutcome.Completed; DialogResult = false; Close(); };
        // Back sets no DialogResult, so ShowDialog returns false for it.
        back.Click += (_, _) => { Outcome = NavigationOutcome.Back; Close(); };
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };

        // The viewport is added first, so the message, toggles and view buttons added to the same
        // cell later draw on top of it.
        var view = new Viewport3D();
        viewHost.Children.Add(view);
        // With no result, the failure detail or a fallback message is shown instead of geometry.
        if (result == null) {
            viewHost.Children.Add(new TextBlock { Text = failure?.Detail ?? "No finished-envelope result is available for this selection.", Margin = new Thickness(16) });
        } else {
            // The finished envelope is the print parts, each shifted back by its assembly offset into the shared frame.
            var mesh = new EnvelopeMesh([], [.. result.Parts.SelectMany(p => p.Triangles.Select(t => new Triangle(t.A + p.AssemblyOffsetMm, t.B + p.AssemblyOffsetMm, t.C + p.AssemblyOffsetMm)))]);
            Action<string, IReadOnlyList<Triangle>, Color, bool>? add = null;
            Action<Vector3D, Vector3D>? setCamera = null;
            var group = new Model3DGroup();
            var toggles = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top };
            viewHost.Children.Add(toggles);
            // Each layer becomes one frozen model plus a checkbox that adds it to the shared group
            // or removes it.
            add = (name, triangles, color, on) => {
                var wg = new MeshGeometry3D();
                const int maxDrawnTriangles = 100_000;
                // The stride caps the drawn triangles near 100,000. For example, 250,000 triangles
                // give ceil(2.5) = 3, so every third one is drawn, which is 83,334.
                var stride = Math.Max(1, (int)Math.Ceiling(triangles.Count / (double)maxDrawnTriangles));
                for (var i = 0; i < triangles.Count; i += stride) {
                    // Vertices are not shared: each drawn triangle adds three new positions, and
                    // each index equals its position's index.
                    foreach (var p in new[] { triangles[i].A, triangles[i].B, triangles[i].C }) {
                        wg.Positions.Add(new WpfPoint3D(p.X, p.Y, p.Z));
                        wg.TriangleIndices.Add(wg.TriangleIndices.Count);
                    }
                }
                wg.Freeze();
                var material = new DiffuseMaterial(new SolidColorBrush(color));
                // Setting the same material on the back faces keeps triangles visible whatever
                // their winding.
                var model = new GeometryModel3D(wg, material) { BackMaterial = material };
                if (on) group.Children.Add(model);
                var c = new CheckBox { Content = name, IsChecked = on, Margin = new Thickness(8) };
                // The Contains guard stops the same model from being added twice.
                c.Checked += (_, _) => { if (!group.Children.Contains(model)) group.Children.Add(model); };
                c.Unchecked += (_, _) => { group.Children.Remove(model); };
                toggles.Children.Add(c);
            };
            add("Completed envelope", mesh.Triangles, Colors.SteelBlue, true);
            // The source triangles the envelope was resolved from, in the same frame.
            add("Evidence clouds (Source)", result.Original, Colors.ForestGreen, true);
            // Each opening is boxed with its SealDepth replaced by the result's pitch through a
            // record copy.
            add("Aperture expansion", result.Openings.SelectMany(o => ExteriorGeometry.Box(o with {SealDepth = result.PitchMm})).ToArray(), Colors.Goldenrod, true);

            // Bounds come from the envelope only, so the camera frames the envelope and not the
            // evidence or aperture layers.
            var bounds = PrintMesh.BoundsOf(mesh.Triangles);
            var center = new WpfPoint3D((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2, (bounds.MinZ + bounds.MaxZ) / 2);
            // The extent is the longest side of the box, for example 1200 for a 1200 × 800 × 300
            // box.
            var extent = Math.Max(bounds.MaxX - bounds.MinX, Math.Max(bounds.MaxY - bounds.MinY, bounds.MaxZ - bounds.MinZ));
            var light = new DirectionalLight(Colors.White, new Vector3D(-1, -1, -0.8));
            view.Children.Add(new ModelVisual3D { Content = group });
            view.Children.Add(new ModelVisual3D { Content = light });
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var views = new (string Name, Vector3D Direction, Vector3D Up)[]{
                ("Isometric", new Vector3D(-1.2,-1.2,-.8), new Vector3D(0,0,1)), ("Front", new Vector3D(0,-1,0),new Vector3D(0,0,1)),
                ("Left", new Vector3D(-1,0,0),new Vector3D(0,0,1)), ("Right", new Vector3D(1,0,0),new Vector3D(0,0,1)), ("Top", new Vector3D(0,0,1),new Vector3D(0,1,0))
            };
            // The camera sits at center plus twice the extent along the direction and looks back
            // along -dir, with a view width of 1.3 × extent. Because the view is orthographic, the
            // unnormalised directions change only the distance and not the scale.
            setCamera = (dir, up) => view.Camera = new OrthographicCamera(center + dir * extent * 2, -dir, up, extent * 1.3);
            foreach (var spec in views) {
                var button = new Button { Content = spec.Name, Margin = new Thickness(2), Width = 100 };
                button.Click += (_, _) => setCamera(spec.Direction, spec.Up);
                buttons.Children.Add(button);
            }
            viewHost.Children.Add(buttons);
            // The view opens on the isometric preset.
            setCamera(views[0].Direction, views[0].Up);
            // Added after the three layer toggles, so this heading appears below them in the
            // panel.
            toggles.Children.Add(new TextBlock { Text = "Show or hide geometry", FontWeight = FontWeights.Bold, Margin = new Thickness(8,0,0,4) });
        }
    }
}

/// <summary>
/// Wraps an export error with a fixed message and converts the inner exception into a
/// GeometryFailure when it is constructed.
/// </summary>
internal sealed class GeometryExportException(Exception inner) : Exception("Export failed while composing node.")
{
    public GeometryFailure Failure { get; } = ExteriorGeometry.Failure(inner);
}
