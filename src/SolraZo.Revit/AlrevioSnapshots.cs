/*
 * Renders a massing mesh into four JPEG snapshots, one for each fixed yaw and pitch in Views.
 * Render measures the mesh's axis-aligned bounds and builds one shaded model from them. It then
 * draws that same model once per view. Draw sets up an orthographic camera that fits the projected
 * bounding box and adds fixed lighting. It renders the scene offscreen to a bitmap, which Jpeg
 * encodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>Ready JPEG snapshots for <c>3d.jpg</c>-style slots, rendered from a massing mesh with
/// <see cref="StudioWindow.Geometry"/> at fixed camera angles.</summary>
internal static class AlrevioSnapshots
{
    // the fixed camera angles, one per snapshot file
    private static readonly (string Name, double Yaw, double Pitch)[] Views =
    {
        ("3d.jpg", -38, 28), ("3d2.jpg", 38, 28), ("3d3.jpg", 158, 24), ("3d4.jpg", -128, 58),
    };
    private static readonly Color Back = Color.FromRgb(246, 245, 242);
    private static readonly Color ModelColor = Color.FromRgb(222, 218, 208);

    /// <summary>Renders the mesh for each view. Empty when the mesh has no triangles.</summary>
    public static List<AlrevioPreviewFile> Render(MassingMesh mesh, int width = 1200, int height = 800)
    {
        var files = new List<AlrevioPreviewFile>();
        // An empty mesh returns before BoundsOf, which would otherwise leave every bound at
        // double.MaxValue or double.MinValue.
        if (mesh.TriangleCount == 0) return files;
        var bounds = BoundsOf(mesh);
        // One model instance is built here and reused as a child of every view's scene.
        var model = StudioWindow.Geometry(mesh, ModelColor, StudioWindow.LayerPitch(bounds.Z), 0d);
        foreach (var (name, yaw, pitch) in Views)
            files.Add(new AlrevioPreviewFile(name, Jpeg(Draw(model, bounds, yaw, pitch, width, height)), "image/jpeg"));
        return files;
    }

    private static BitmapSource Draw(GeometryModel3D model, Bounds b, double yawDeg, double pitchDeg, int width, int height)
    {
        double yaw = yawDeg * Math.PI / 180, pitch = pitchDeg * Math.PI / 180;
        // Yaw 0 and pitch 0 give front (0,-1,0), so the camera sits on the -Y side looking toward
        // +Y; a positive pitch lifts it so it looks down.
        var front = new Vector3D(Math.Sin(yaw) * Math.Cos(pitch), -Math.Cos(yaw) * Math.Cos(pitch), Math.Sin(pitch));
        var view = -front;
        // a fully downward view leaves the vertical up vector degenerate,
        // so fall back to the compass heading there
        var upHint = Math.Abs(pitchDeg) > 89 ? new Vector3D(-Math.Sin(yaw), Math.Cos(yaw), 0) : new Vector3D(0, 0, 1);
        // The order of the cross products keeps right and up orthonormal and perpendicular to the
        // view direction.
        var right = Vector3D.CrossProduct(view, upHint);
        right.Normalize();
        var up = Vector3D.CrossProduct(right, view);
        up.Normalize();
        var center = new Point3D((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2, (b.MinZ + b.MaxZ) / 2);
        double rmin = double.MaxValue, rmax = double.MinValue, umin = double.MaxValue, umax = double.MinValue;
        // The eight corners of the box are projected onto the screen axes to find how far the
        // model reaches horizontally and vertically.
        foreach (double x in new[] { b.MinX, b.MaxX })
            foreach (double y in new[] { b.MinY, b.MaxY })
                foreach (double z in new[] { b.MinZ, b.MaxZ })
                {
                    var d = new Point3D(x, y, z) - center;
                    double rr = Vector3D.DotProduct(d, right), uu = Vector3D.DotProduct(d, up);
                    rmin = Math.Min(rmin, rr); rmax = Math.Max(rmax, rr);
                    umin = Math.Min(umin, uu); umax = Math.Max(umax, uu);
                }
        double aspect = (double)width / height;
        // The orthographic width in world units must cover the horizontal extent and the vertical
        // extent stretched by the aspect ratio, plus a 12% margin; for example 30 wide, 15 tall
        // and a 1200x800 image gives max(30, 22.5)·1.12 = 33.6.
        double scale = Math.Max(rmax - rmin, (umax - umin) * aspect) * 1.12;
        double depth = Math.Max(b.X, Math.Max(b.Y, b.Z));
        // The camera is centred on the projected box and backed off along front by three times the
        // largest of b.X, b.Y and b.Z; the 1e-3 floor keeps the width positive for a flat or
        // single-point mesh.
        var camera = new OrthographicCamera(center + right * ((rmin + rmax) / 2) + up * ((umin + umax) / 2) + front * depth * 3, view, up, Math.Max(scale, 1e-3));
        var scene = new Model3DGroup();
        scene.Children.Add(new AmbientLight(Color.FromRgb(112, 112, 112)));
        // one light turned with the view's yaw, one along the view direction tilted down
        double lyaw = (yawDeg + 38) * Math.PI / 180;
        var fill = new Vector3D(-0.4 * Math.Cos(lyaw) - 0.7 * Math.Sin(lyaw), -0.4 * Math.Sin(lyaw) + 0.7 * Math.Cos(lyaw), -0.6);
        scene.Children.Add(new DirectionalLight(Color.FromRgb(150, 150, 150), fill));
        scene.Children.Add(new DirectionalLight(Color.FromRgb(80, 80, 80), view + new Vector3D(0, 0, -0.5)));
        scene.Children.Add(model);
        var viewport = new Viewport3D { Camera = camera, Width = width, Height = height, ClipToBounds = true };
        viewport.Children.Add(new ModelVisual3D { Content = scene });
        var host = new Border { Background = new SolidColorBrush(Back), Width = width, Height = height, Child = viewport };
        // The offscreen host has to be measured and arranged before RenderTargetBitmap can draw it
        // at the requested size.
        host.Measure(new Size(width, height));
        host.Arrange(new Rect(0, 0, width, height));
        host.UpdateLayout();
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(host);
        // Freezing makes the bitmap immutable before it is returned.
        target.Freeze();
        return target;
    }

    private static byte[] Jpeg(BitmapSource image)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = 86 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static Bounds BoundsOf(MassingMesh mesh)
    {
        var v = mesh.Vertices;
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        // Vertices are read as flat x, y, z triples, so the loop steps by three.
        for (int i = 0; i < v.Length; i += 3)
        {
            minX = Math.Min(minX, v[i]); maxX = Math.Max(maxX, v[i]);
            minY = Math.Min(minY, v[i + 1]); maxY = Math.Max(maxY, v[i + 1]);
            minZ = Math.Min(minZ, v[i + 2]); maxZ = Math.Max(maxZ, v[i + 2]);
        }
        return new Bounds(minX, minY, minZ, maxX, maxY, maxZ);
    }
}
