/*
 * Renders a player skin as a 3D model in a WPF viewport that the user rotates by dragging. Set
 * rebuilds every body part from the current texture through Box, which splits each cuboid into six
 * faces. Face crops, upscales and maps one texture rectangle onto a quad. Mouse moves drive a yaw
 * then a pitch rotation on the shared body group, and the orthographic camera widens with the
 * control's aspect ratio.
 */
using System.Linq;
using System.Windows; using System.Windows.Controls; using System.Windows.Input;
using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Media.Media3D;
namespace Ixvonor.Launcher;
/// <summary>Interactive player model rendered from the skin texture; drag to rotate.</summary>
public sealed class SkinView : Grid
{
    private readonly Viewport3D viewport = new(); private readonly Model3DGroup body = new();
    /// <summary>
    /// Angles are in degrees; the model starts turned 25 degrees sideways and tipped 8 degrees.
    /// </summary>
    private readonly AxisAngleRotation3D yaw = new(new(0, 1, 0), -25), pitch = new(new(1, 0, 0), -8);
    private BitmapSource skin = new BitmapImage(new Uri("pack://application:,,,/Assets/default-skin.png"));
    private Point? drag; private bool slim;
    public SkinView()
    {
        // The transparent background makes the whole grid hit-testable for dragging, while the
        // viewport ignores hits.
        Background = Brushes.Transparent; Children.Add(viewport); viewport.IsHitTestVisible = false;
        viewport.Camera = new OrthographicCamera(new(0, 0, 60), new(0, 0, -1), new(0, 1, 0), 42);
        var transforms = new Transform3DGroup(); transforms.Children.Add(new RotateTransform3D(yaw));
        transforms.Children.Add(new RotateTransform3D(pitch)); body.Transform = transforms;
        viewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(Color.FromRgb(190, 190, 190)) });
        viewport.Children.Add(new ModelVisual3D { Content = new DirectionalLight(Color.FromRgb(55, 55, 55), new(-1, -1, -2)) });
        viewport.Children.Add(new ModelVisual3D { Content = body });
        // Width follows the aspect ratio but never drops below 40; 300 by 200 gives 60.
        SizeChanged += (_, _) => ((OrthographicCamera)viewport.Camera).Width = 40 * Math.Max(1, ActualWidth / Math.Max(1, ActualHeight));
        MouseLeftButtonDown += (_, e) => { drag = e.GetPosition(this); CaptureMouse(); };
        MouseLeftButtonUp += (_, _) => { drag = null; ReleaseMouseCapture(); };
        LostMouseCapture += (_, _) => drag = null;
        MouseMove += (_, e) => { if (drag is { } from) { var p = e.GetPosition(this);
            // Each dragged pixel turns 0.7 degrees horizontally and 0.4 vertically, with pitch
            // held within 45 degrees either way; storing the new point makes each move
            // incremental.
            yaw.Angle += (p.X - from.X) * 0.7; pitch.Angle = Math.Clamp(pitch.Angle - (p.Y - from.Y) * 0.4, -45, 45); drag = p; } };
        Set(skin, false);
    }
    public void Set(BitmapSource image, bool thin)
    {
        skin = image; slim = thin;
        body.Children.Clear();
        // A 32-pixel-high texture has no separate areas for the second arm and leg, so they reuse
        // the first ones' texture; only 64-high textures get the outer overlay layers.
        var legacy = skin.PixelHeight == 32;
        Box(0, 12, 0, 8, 8, 8, 0, 0); Box(0, 2, 0, 8, 12, 4, 16, 16);
        // Slim arms are 3 units wide instead of 4, and their centres shift so they still touch the
        // body.
        var a = slim ? 3 : 4;
        Box(-4 - a / 2.0, 2, 0, a, 12, 4, 40, 16); Box(4 + a / 2.0, 2, 0, a, 12, 4, legacy ? 40 : 32, legacy ? 16 : 48);
        Box(-2, -10, 0, 4, 12, 4, 0, 16); Box(2, -10, 0, 4, 12, 4, legacy ? 0 : 16, legacy ? 16 : 48);
        // The head overlay is inflated by half a unit so it sits just outside the head.
        Box(0, 12, 0, 8, 8, 8, 32, 0, .5);
        if (skin.PixelHeight == 64)
        {
            Box(0, 2, 0, 8, 12, 4, 16, 32, .25); Box(-4 - a / 2.0, 2, 0, a, 12, 4, 40, 32, .25);
            Box(4 + a / 2.0, 2, 0, a, 12, 4, 48, 48, .25);
            Box(-2, -10, 0, 4, 12, 4, 0, 32, .25); Box(2, -10, 0, 4, 12, 4, 0, 48, .25);
        }
    }
    public void Model(bool thin) { Set(skin, thin); }
    /// <summary>
    /// Takes the centre, the size in texture pixels and the top-left corner of the cuboid's
    /// unwrapped texture; the head at u 0, v 0 with depth 8 takes its front from the 8 by 8 square
    /// at (8, 8).
    /// </summary>
    private void Box(double cx, double cy, double cz, int w, int h, int d, int u, int v, double inflate = 0)
    {
        Point3D P(double a, double b, double c) => new(cx + a, cy + b, cz + c);
        var x = w / 2.0 + inflate; var y = h / 2.0 + inflate; var z = d / 2.0 + inflate;
        Face(new[] { P(-x, y, z), P(x, y, z), P(x, -y, z), P(-x, -y, z) }, u + d, v + d, w, h);
        Face(new[] { P(x, y, -z), P(-x, y, -z), P(-x, -y, -z), P(x, -y, -z) }, u + 2 * d + w, v + d, w, h);
        Face(new[] { P(-x, y, -z), P(-x, y, z), P(-x, -y, z), P(-x, -y, -z) }, u, v + d, d, h);
        Face(new[] { P(x, y, z), P(x, y, -z), P(x, -y, -z), P(x, -y, z) }, u + d + w, v + d, d, h);
        Face(new[] { P(-x, y, -z), P(x, y, -z), P(x, y, z), P(-x, y, z) }, u + d, v, w, d);
        Face(new[] { P(-x, -y, z), P(x, -y, z), P(x, -y, -z), P(-x, -y, -z) }, u + d + w, v, w, d);
    }
    private void Face(Point3D[] points, int u, int v, int w, int h)
    {
        // Converting to Bgra32 fixes the byte order, so the alpha check and the copy below can
        // index four bytes per pixel.
        var cropped = new FormatConvertedBitmap(new CroppedBitmap(skin, new(u, v, w, h)), PixelFormats.Bgra32, null, 0);
        var pixels = new byte[w * h * 4]; cropped.CopyPixels(pixels, w * 4, 0);
        var hasContent = Enumerable.Range(0, w * h).Any(i => pixels[i * 4 + 3] != 0);
        if (!hasContent) return; // Fully transparent faces are left out rather than drawn.
        // Each texel becomes an 8 by 8 block, so an 8 by 8 face grows to 64 by 64 and keeps hard
        // pixel edges when stretched; the stride is w*8 pixels times 4 bytes.
        var scaled = new byte[w * h * 4 * 8 * 8];
        for (var y = 0; y < h * 8; y++) for (var x = 0; x < w * 8; x++) Array.Copy(pixels, (y / 8 * w + x / 8) * 4, scaled, (y * (w * 8) + x) * 4, 4);
        var source = BitmapSource.Create(w * 8, h * 8, 96, 96, PixelFormats.Bgra32, null, scaled, w * 32);
        source.Freeze();
        var image = new ImageBrush(source) { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        var material = new DiffuseMaterial(image);
        // The texture corners map in order to the four points, top-left first, and the quad is
        // split into two triangles.
        var mesh = new MeshGeometry3D { Positions = new(points), TextureCoordinates = new() { new(0, 0), new(1, 0), new(1, 1), new(0, 1) },
            TriangleIndices = new() { 0, 2, 1, 0, 3, 2 } };
        body.Children.Add(new GeometryModel3D(mesh, material));
    }
}
