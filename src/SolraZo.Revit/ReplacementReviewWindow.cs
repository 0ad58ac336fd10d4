/*
 * WPF dialog that shows an element's original mesh beside its proposed print-copy mesh so the user
 * can confirm the swap. Both meshes are rendered in one shared frame, centred and scaled from
 * their combined bounds, so size differences stay visible. It also lists the local print-scale
 * dimensions and the replacement's warnings. The caller reads the result from DialogResult: true
 * means accept, and closing through the cancel button means stop export.
 */
using SolraZo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace SolraZo.Revit;

/// <summary>Side-by-side review for explicit print-copy replacements.</summary>
public sealed class ReplacementReviewWindow : Window {
  /// <summary>
  /// When originalIsBounds is set, the left viewport's label says only bounds were available. When
  /// previewOnly is set, the cancel button and the accept explanation are dropped.
  /// </summary>
  public ReplacementReviewWindow(GeometryReplacement replacement, IReadOnlyList<Triangle> original,
      IReadOnlyList<Triangle> proposed, bool originalIsBounds, bool previewOnly = false) {
    Layout.Style(this, "SolraZo | Review print-copy replacement", 960, 780);
    var panel = new StackPanel { Margin = new Thickness(24) };
    Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    panel.Children.Add(Layout.Text($"Element {replacement.ElementId}   {replacement.Name}", 22));
    panel.Children.Add(Layout.Text(replacement.Kind, 18));
    var o = replacement.OriginalLocalBoundsMm;
    var p = replacement.ReplacementLocalBoundsMm;
    panel.Children.Add(Layout.Text($"Local dimensions at print scale: {o.X:F2} x {o.Y:F2} x {o.Z:F2} mm   {p.X:F2} x {p.Y:F2} x {p.Z:F2} mm", 14));
    var grid = new Grid();
    grid.ColumnDefinitions.Add(new());
    grid.ColumnDefinitions.Add(new());
    panel.Children.Add(grid);
    // Bounds are taken over both meshes together, so both viewports share one centre and scale.
    // Per-mesh bounds would stretch each mesh to fill its frame and hide any size change.
    var common = PrintMesh.BoundsOf(original.Concat(proposed));
    Viewport(originalIsBounds ? "Original bounds only - geometry unavailable" : "Original geometry",
        original, 0, Colors.SlateGray);
    Viewport("Proposed print copy - same view and scale", proposed, 1, Colors.SteelBlue);
    foreach (var warning in replacement.Warnings) panel.Children.Add(Layout.Text(warning, 13));
    if (!previewOnly)
      panel.Children.Add(Layout.Text("Accept replaces this whole element in every split cell and reopens the cut preview. Cancel stops export; no element will be silently skipped.", 13));
    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
    panel.Children.Add(buttons);
    // In preview mode this single button also answers Escape through IsCancel.
    var accept = new Button { Content = previewOnly ? "Close preview" : "Accept replacement", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 12, 0) };
    if (previewOnly) accept.IsCancel = true;
    accept.Click += (_, _) => DialogResult = true;
    buttons.Children.Add(accept);
    // IsCancel closes the dialog with a false result. The button is added only when the dialog is
    // not a preview.
    var cancel = new Button { Content = "Cancel export", Padding = new Thickness(16, 8, 16, 8), IsCancel = true };
    if (!previewOnly) buttons.Children.Add(cancel);
    void Viewport(string label, IReadOnlyList<Triangle> triangles, int col, Color color) {
      var wrap = new StackPanel(); Grid.SetColumn(wrap, col); grid.Children.Add(wrap);
      wrap.Children.Add(Layout.Text(label, 14));
      var viewport = new Viewport3D { Height = 270, ClipToBounds = true };
      wrap.Children.Add(viewport);
      // The longest common extent is the divisor. For common bounds of 200 x 100 x 50 mm, size is
      // 200.
      double size = Math.Max(common.X, Math.Max(common.Y, common.Z));
      var mesh = new MeshGeometry3D();
      foreach (var t in triangles)
        foreach (var p in new[] { t.A, t.B, t.C }) {
          // Each coordinate is shifted by the centre of the common bounds and divided by size. For
          // X from 0 to 200, x = 200 maps to (200 - 100) / 200 = 0.5.
          mesh.Positions.Add(new Point3D((p.X - (common.MinX + common.MaxX) / 2) / size,
              (p.Y - (common.MinY + common.MaxY) / 2) / size,
              (p.Z - (common.MinZ + common.MaxZ) / 2) / size));
          // Vertices are not shared, so each index equals the position just added.
          mesh.TriangleIndices.Add(mesh.TriangleIndices.Count);
        }
      var material = new DiffuseMaterial(new SolidColorBrush(color));
      var group = new Model3DGroup();
      group.Children.Add(new AmbientLight(Color.FromRgb(80, 80, 80)));
      group.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-2, 3, -4)));
      // Using the same material on back faces keeps triangles visible whatever their winding
      // order.
      group.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
      viewport.Children.Add(new ModelVisual3D { Content = group });
      // Both viewports get this identical orthographic camera with Z up. A width of 1.8 frames the
      // normalized model, whose longest axis spans -0.5 to 0.5.
      viewport.Camera = new OrthographicCamera(new Point3D(2, -3, 2), new Vector3D(-2, 3, -2),
          new Vector3D(0, 0, 1), 1.8);
    }
  }

  void Accept(object _, RoutedEventArgs __) => DialogResult = true;
}
