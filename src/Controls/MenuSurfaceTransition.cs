/*
 * Animates a set of menu elements in or out over a host panel, one frame at a time, on the
 * composition rendering clock. The constructor measures each source and builds the visuals for the
 * chosen mode, then hooks the frame event. The opening mode moves the real elements through
 * transforms. The closing modes draw frozen bitmap copies on an overlay canvas and hide the
 * originals. On each frame, OnRendering turns elapsed time into progress and Render applies it. At
 * progress 1, Dispose restores the original transforms and opacities and removes the overlay, and
 * then the completion callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RadialMenuApp.Controls;

/// <summary>Animates a menu's surfaces in or out on the composition frame clock.</summary>
public sealed class MenuSurfaceTransition : IDisposable
{
    private readonly Panel _host;
    /// <summary>
    /// Sized to the host and not hit-testable. It is added to the host only on the bitmap path.
    /// </summary>
    private readonly Canvas _overlay;
    private readonly List<Surface> _surfaces = [];
    /// <summary>
    /// The flag marks the last surface, whose effect progress lags behind the others in Render.
    /// </summary>
    private readonly List<(CapillarySurfaceEffect Effect, bool Hub)> _fluids = [];
    private readonly List<LivePetal> _livePetals = [];
    private readonly List<SmokePuff> _smoke = [];
    private readonly List<Image> _smokeSources = [];
    /// <summary>
    /// A permutation of 0..petalCount-1, where entry i is the encounter rank of petal i.
    /// </summary>
    private readonly int[] _appearanceOrder;
    /// The opening mode animates the live visuals.
    /// The other modes bake the entire composition.
    public bool UsesLiveVisuals => IsOpening(_mode);
    /// Normalized progress; a reversed run counts down from its start progress.
    public double CurrentProgress { get; private set; }
    /// Encounter order selected by the most recent reveal or dismissal.
    public int[] AppearanceOrder => (int[])_appearanceOrder.Clone();
    public static bool IsOpening(string mode) => mode is "RandomDepth";
    /// <summary>
    /// A mode string matching neither predicate still takes the bitmap path, but it builds no
    /// overlay content.
    /// </summary>
    public static bool IsClosing(string mode) => mode is "Capillary" or "CartoonSmoke";
    private readonly string _mode;
    private readonly Action _completed;
    private readonly Point _center;
    private readonly double _radius;
    private readonly bool _reverse;
    private readonly double _startProgress;
    /// <summary>
    /// Set from the first frame's time, so the duration runs from the first frame rather than from
    /// construction.
    /// </summary>
    private TimeSpan? _start;
    private TimeSpan? _lastFrame;
    /// <summary>
    /// The minimum milliseconds between rendered frames: a limit of 60 gives 16.67 ms, and 0
    /// disables throttling.
    /// </summary>
    private readonly double _frameInterval;
    private bool _disposed;

    public MenuSurfaceTransition(
        Panel host, IEnumerable<FrameworkElement> sources, string mode, Action completed,
        int frameRateLimit = 0, bool reverse = false, int[]? appearanceOrder = null,
        double startProgress = 1)
    {
        _host = host;
        // A menu swapped during arrival can still be in its first
        // retained layout pass. Published image bounds and bitmaps must
        // describe final geometry, not a zero-size transition.
        _host.UpdateLayout();
        _reverse = reverse;
        // Only a reversed run reads this value, as the progress it counts down from.
        _startProgress = Math.Clamp(startProgress, 0, 1);
        _frameInterval = frameRateLimit > 0 ? 1000d / frameRateLimit : 0;
        // Capillary needs pixel shader 2.0; without it, fall back to smoke.
        _mode = mode is "Capillary" && !RenderCapability.IsPixelShaderVersionSupported(2, 0)
            ? "CartoonSmoke" : mode;
        _completed = completed;
        _center = new(host.ActualWidth / 2, host.ActualHeight / 2);
        _overlay = new() { Width = host.ActualWidth, Height = host.ActualHeight, IsHitTestVisible = false };
        foreach (var source in sources)
        {
            var local = VisualTreeHelper.GetDescendantBounds(source);
            // Sources with no drawn content, or under 1 px on a side, are skipped. The last
            // qualifying surface, not the last source, becomes the hub.
            if (local.IsEmpty || local.Width < 1 || local.Height < 1) continue;
            var bounds = source.TransformToAncestor(host).TransformBounds(local);
            BitmapSource? bitmap = null;
            if (!UsesLiveVisuals)
            {
                var dpi = VisualTreeHelper.GetDpi(host);
                var presentation = PresentationSource.FromVisual(host)?.RootVisual;
                // Measures how large one host unit is in the root visual. For example, a DPI scale
                // of 1.5 with a 2x view gives a scale of 3, while a 0.5x view at 96 DPI clamps up
                // to 1.
                var viewScale = presentation is null
                    ? 1 : host.TransformToAncestor(presentation).TransformBounds(new(0, 0, 1, 1)).Width;
                var scale = Math.Clamp(dpi.DpiScaleX * viewScale, 1, 4);
                // VisualBrush tracks the live tree; RenderTargetBitmap
                // freezes this frame at the effective DPI and view scale.
                var drawing = new DrawingVisual();
                using (var context = drawing.RenderOpen())
                    context.DrawRectangle(
                        new VisualBrush(source) { Stretch = Stretch.Fill },
                        null, new(0, 0, bounds.Width, bounds.Height));
                // Sizes round up with a minimum of 1 px, and the bitmap's DPI of 96×scale keeps
                // its logical size equal to the bounds. For example, a width of 100.2 at scale 1.5
                // gives 151 px.
                var renderTarget = new RenderTargetBitmap(
                    Math.Max(1, (int)Math.Ceiling(bounds.Width * scale)),
                    Math.Max(1, (int)Math.Ceiling(bounds.Height * scale)),
                    96 * scale, 96 * scale, PixelFormats.Pbgra32);
                renderTarget.Render(drawing);
                renderTarget.Freeze();
                bitmap = renderTarget;
            }
            // Keeps the source's own opacity so that Dispose can put it back.
            _surfaces.Add(new(source, source.Opacity, bounds, bitmap));
        }
        var extent = Rect.Empty;
        foreach (var surface in _surfaces) extent.Union(surface.Bounds);
        // When no surface qualifies, the reference radius keeps smoke sizes at their authored scale.
        _radius = extent.IsEmpty ? PetalGeometryFactory.ReferenceOuterRadius : Math.Max(1, Math.Max(extent.Width, extent.Height) / 2);
        // The last surface is the hub, so there is one fewer petal than surfaces, and zero
        // surfaces yield zero petals.
        var petalCount = Math.Max(0, _surfaces.Count - 1);
        // Sorting and comparing with 0..n-1 accepts only a true permutation. Duplicates, gaps or a
        // wrong length fall back to a fresh shuffle.
        if (appearanceOrder is not null
            && appearanceOrder.OrderBy(x => x).SequenceEqual(Enumerable.Range(0, petalCount)))
            _appearanceOrder = (int[])appearanceOrder.Clone();
        else
        {
            _appearanceOrder = [.. Enumerable.Range(0, petalCount)];
            Random.Shared.Shuffle(_appearanceOrder);
        }
        if (UsesLiveVisuals)
            BuildLivePetals();
        else
        {
            if (_mode is "Capillary") BuildFluid();
            else if (_mode is "CartoonSmoke") BuildSmoke();
            _host.Children.Add(_overlay);
            // SetCurrentValue hides the originals without replacing their bindings, while the
            // overlay shows their copies.
            foreach (var surface in _surfaces)
                surface.Source.SetCurrentValue(UIElement.OpacityProperty, 0d);
        }
        // Applies the starting state at once, so the first displayed frame does not show the final
        // layout.
        Render(0);
        _host.Unloaded += OnUnloaded;
        CompositionTarget.Rendering += OnRendering;
    }

    /// The real views stay in place; only their transforms and opacity change.
    private void BuildLivePetals()
    {
        for (int index = 0; index < _surfaces.Count; index++)
        {
            var surface = _surfaces[index];
            bool hub = index == _surfaces.Count - 1;
            // Only petals look for a PetalShape, so the hub never gets a shape scale.
            var shape = hub ? null : FindShape(surface.Source);
            var translate = new TranslateTransform();
            var scale = new ScaleTransform(1, 1);
            var transform = surface.Source.RenderTransform;
            var shapeTransform = shape?.RenderTransform;
            if (shape is not null)
            {
                // Petal backgrounds scale around their own center;
                // the real controls and clips remain unchanged.
                var shapeBounds = VisualTreeHelper.GetDescendantBounds(shape);
                scale.CenterX = shapeBounds.X + shapeBounds.Width / 2;
                scale.CenterY = shapeBounds.Y + shapeBounds.Height / 2;
                shape.RenderTransform = scale;
            }
            surface.Source.RenderTransform = translate;
            var offset = new Point(surface.Bounds.X + surface.Bounds.Width / 2,
                surface.Bounds.Y + surface.Bounds.Height / 2) - _center;
            // Both original transforms are kept so that Dispose can restore them. The order index
            // is in range because the hub is always the last index.
            _livePetals.Add(new(surface.Source, transform, translate, shape,
                shapeTransform, scale, offset, hub,
                hub ? 0 : _appearanceOrder[index]));
        }
    }

    /// <summary>
    /// Searches depth first, returning the source itself or the first PetalShape found among its
    /// descendants.
    /// </summary>
    private static PetalShape? FindShape(DependencyObject source)
    {
        if (source is PetalShape shape) return shape;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(source); index++)
            if (FindShape(VisualTreeHelper.GetChild(source, index)) is { } found) return found;
        return null;
    }

    private void BuildFluid()
    {
        foreach (var surface in _surfaces)
        {
            var bounds = surface.Bounds;
            // Center is the host center in the surface's 0..1 coordinates: with X 100, width 200
            // and center X 250, it is 0.75. Extent is the size relative to the radius.
            var effect = new CapillarySurfaceEffect
            {
                Center = new((_center.X - bounds.X) / bounds.Width,
                    (_center.Y - bounds.Y) / bounds.Height),
                Extent = new(bounds.Width / _radius, bounds.Height / _radius)
            };
            var image = new Image
            {
                Source = surface.Bitmap, Width = bounds.Width, Height = bounds.Height,
                Effect = effect, Stretch = Stretch.Fill
            };
            Canvas.SetLeft(image, bounds.X);
            Canvas.SetTop(image, bounds.Y);
            _overlay.Children.Add(image);
            _fluids.Add((effect, surface == _surfaces.Last()));
        }
    }

    private void BuildSmoke()
    {
        // With no surfaces, no images and no puffs are built.
        if (_surfaces.Count is 0) return;
        foreach (var surface in _surfaces)
        {
            var bounds = surface.Bounds;
            var source = new Image
            {
                Source = surface.Bitmap, Width = bounds.Width, Height = bounds.Height,
                Stretch = Stretch.Fill
            };
            Canvas.SetLeft(source, bounds.X);
            Canvas.SetTop(source, bounds.Y);
            _overlay.Children.Add(source);
            _smokeSources.Add(source);
        }
        // Puff sizes are authored for the reference outer radius;
        // the actual radius scales them.
        var unit = _radius / PetalGeometryFactory.ReferenceOuterRadius;
        // The upper bound is exclusive, so this gives 11 to 14 puffs.
        var puffCount = Random.Shared.Next(11, 15);
        // Smoke explodes in an arbitrary direction.
        var phase = Random.Shared.NextDouble() * Math.PI * 2;
        for (int index = 0; index < puffCount; index++)
        {
            // Spreads the puffs evenly with a jitter of up to ±0.16 of a slot. With 12 puffs, the
            // slots are 30° apart and each angle moves by at most 4.8°.
            var angle = phase + (index + (Random.Shared.NextDouble() - .5) * .32)
                * Math.PI * 2 / puffCount;
            var direction = new Vector(Math.Cos(angle), Math.Sin(angle));
            // Puffs start at 46 to 58 percent of the radius from the center.
            var start = _radius * (.46 + Random.Shared.NextDouble() * .12);
            var center = new Point(_center.X + direction.X * start, _center.Y + direction.Y * start);
            // The core ellipse absorbs each lobe by union to form the outline. Meanwhile, the
            // group collects smaller ellipses shifted up and left for the highlight.
            Geometry cloud = new EllipseGeometry(new(0, 0), .65, .55);
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            // Each puff is a union of four or five round lobes.
            int lobes = Random.Shared.Next(4, 6);
            var lobePhase = Random.Shared.NextDouble() * Math.PI * 2;
            for (int lobe = 0; lobe < lobes; lobe++)
            {
                var lobeAngle = lobePhase + lobe * Math.PI * 2 / lobes;
                var lobeSize = .48 + Random.Shared.NextDouble() * .30;
                var lobeCenter = new Point(
                    Math.Cos(lobeAngle) * .62, Math.Sin(lobeAngle) * .50);
                var normalBall = new EllipseGeometry(
                    lobeCenter, lobeSize, lobeSize);
                group.Children.Add(new EllipseGeometry(
                    new(lobeCenter.X - lobeSize * .18, lobeCenter.Y - lobeSize * .22),
                    lobeSize * .87, lobeSize * .84));
                cloud = Geometry.Combine(
                    cloud, normalBall, GeometryCombineMode.Union, null, .002,
                    ToleranceType.Absolute);
            }
            cloud.Freeze();
            group.Children.Add(new EllipseGeometry(new(-.08, -.1), .55, .44));
            var shade = new DrawingGroup();
            // The grey base fills the outline first, then the light highlights are drawn clipped
            // to it, and the dark outline goes on top. The pen width is in the same unit space
            // that Stretch.Uniform scales up.
            using (var context = shade.Open())
            {
                context.DrawGeometry(new SolidColorBrush(Color.FromRgb(185, 187, 190)),
                    null, cloud);
                context.PushClip(cloud);
                context.DrawGeometry(new SolidColorBrush(Color.FromRgb(247, 247, 245)),
                    null, group);
                context.Pop();
                context.DrawGeometry(null, new(
                    new SolidColorBrush(Color.FromRgb(36, 38, 40)), .065)
                {
                    LineJoin = PenLineJoin.Round
                }, cloud);
            }
            shade.Freeze();
            var image = new DrawingImage(shade);
            image.Freeze();
            // Puffs 0, 3, 6 and so on are small (12 to 19 units), and the rest are 23 to 33, all
            // scaled by the unit. The image side is 2.7 times the size.
            var size = (index % 3 is 0 ? 12 + Random.Shared.NextDouble() * 7
                : 23 + Random.Shared.NextDouble() * 10) * unit;
            var scale = new ScaleTransform();
            var rotate = new RotateTransform();
            var translate = new TranslateTransform();
            var transforms = new TransformGroup();
            transforms.Children.Add(scale);
            transforms.Children.Add(rotate);
            transforms.Children.Add(translate);
            var puff = new Image
            {
                Source = image, Width = size * 2.7, Height = size * 2.7,
                RenderTransform = transforms, RenderTransformOrigin = new(.5, .5),
                IsHitTestVisible = false, Opacity = 0, Stretch = Stretch.Uniform
            };
            Canvas.SetLeft(puff, center.X - puff.Width / 2);
            Canvas.SetTop(puff, center.Y - puff.Height / 2);
            _overlay.Children.Add(puff);
            // Delay is 0 to 0.10 of progress, travel is 65 to 91 units, and spin is -12 to 12
            // degrees.
            _smoke.Add(new(puff, scale, rotate, translate, size,
                Random.Shared.NextDouble() * .10, direction,
                (65 + Random.Shared.NextDouble() * 26) * unit,
                (Random.Shared.NextDouble() - .5) * 24));
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (_disposed || e is not RenderingEventArgs rendering) return;
        _start ??= rendering.RenderingTime;
        // Durations in ms: 300 for opening, 500 for smoke, and 380 for the other modes.
        double duration = UsesLiveVisuals ? 300
            : _mode is "CartoonSmoke" ? 500 : 380;
        double progress = Math.Clamp((rendering.RenderingTime - _start.Value).TotalMilliseconds
            / duration, 0, 1);
        // A frame-rate limit skips callbacks; repeated callbacks
        // for the same frame cannot advance progress.
        if (_lastFrame is { } last
            && (progress < 1
                && (rendering.RenderingTime == last
                    || (rendering.RenderingTime - last).TotalMilliseconds + .1 < _frameInterval)))
            return;
        _lastFrame = rendering.RenderingTime;
        Render(progress);
        if (progress < 1) return;
        // Disposing first detaches the frame handler and restores the sources before the callback
        // sees them.
        Dispose();
        _completed();
    }

    private void Render(double progress)
    {
        // A reversed run from 0.6 sits at 0.3 at half time. Live petals and the opening overlay
        // fade use this value, while fluid and smoke use raw progress.
        CurrentProgress = _reverse ? _startProgress * (1 - progress) : progress;
        foreach (var petal in _livePetals)
        {
            // The hub starts at once; the petals follow in their shuffled order.
            double delay = petal.Hub ? 0
                : .06 + .40 * petal.Order / Math.Max(1, _appearanceOrder.Length - 1);
            var local = Math.Clamp((CurrentProgress - delay) / (petal.Hub ? .45 : .54), 0, 1);
            // Cubic ease-out: a petal starts at depth 900+40×order and reaches 0 when local
            // reaches 1.
            var cubic = Math.Pow(1 - local, 3);
            var distance = cubic * (petal.Hub ? 260 : 900 + petal.Order * 40);
            // A perspective-style shrink: a depth of 900 gives 1200/2100 ≈ 0.571.
            var matrixScale = 1200 / (1200 + distance);
            petal.Scale.ScaleX = petal.Scale.ScaleY = matrixScale;
            // Offset×(scale−1) pulls the element toward the host center by the same factor its
            // shape shrinks, so the petal closes in on the hub.
            petal.Translate.X = petal.Hub ? 0 : petal.Offset.X * (matrixScale - 1);
            petal.Translate.Y = petal.Hub ? 0 : petal.Offset.Y * (matrixScale - 1);
            petal.Source.SetCurrentValue(UIElement.OpacityProperty, Smooth(0, 1, local));
        }
        foreach (var (effect, hub) in _fluids)
            effect.Progress = hub
                ? Math.Clamp((progress - .18) / .82, 0, 1) : progress;
        foreach (var source in _smokeSources)
            source.Opacity = 1 - Smooth(.04, .28, progress);
        foreach (var puff in _smoke)
        {
            // Remaps the time after this puff's delay onto 0..1.
            var life = Math.Clamp((progress - puff.Delay) / (1 - puff.Delay), 0, 1);
            // Growth reaches 1.10 by life 0.32, and thinning starts at 0.48. The final scale is
            // 1.10×0.55 ≈ 0.605.
            var growth = .35 + .75 * Smooth(0, .32, life);
            var thin = 1 - .45 * Smooth(.48, 1, life);
            puff.Scale.ScaleX = puff.Scale.ScaleY = growth * thin;
            puff.Rotate.Angle = puff.Spin * life;
            double distance = puff.Travel * (1 - Math.Pow(1 - life, 2));
            // Sideways drift follows a sine arc.
            double sideways = Math.Sin(life * Math.PI) * puff.Spin * _radius / 790;
            // Adds the sideways drift along the perpendicular of the travel direction.
            puff.Translate.X = puff.Direction.X * distance - puff.Direction.Y * sideways;
            puff.Translate.Y = puff.Direction.Y * distance + puff.Direction.X * sideways;
            puff.Shape.Opacity = Smooth(0, .12, life) * (1 - Smooth(.42, .96, life));
        }
        // Closing fades the overlay out at the end; opening fades it in.
        _overlay.Opacity = IsClosing(_mode) ? 1 - Smooth(.72, 1, progress) : Smooth(0, .16, CurrentProgress);
    }

    /// <summary>
    /// Smoothstep: Smooth(0, .12, .06) gives 0.5. Values outside the range clamp to 0 or 1.
    /// </summary>
    private static double Smooth(double start, double end, double value)
    {
        var local = Math.Clamp((value - start) / (end - start), 0, 1);
        return local * local * (3 - 2 * local);
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e) => Dispose();

    public void Dispose()
    {
        // Repeated calls do nothing, so the Unloaded path and the completion path can both reach
        // this.
        if (_disposed) return;
        _disposed = true;
        CompositionTarget.Rendering -= OnRendering;
        _host.Unloaded -= OnUnloaded;
        foreach (var petal in _livePetals)
        {
            petal.Source.RenderTransform = petal.OriginalTransform;
            if (petal.Shape is not null)
                petal.Shape.RenderTransform = petal.OriginalShapeTransform;
        }
        // Restores the opacity read at capture, undoing both the hiding and the live fades.
        foreach (var surface in _surfaces)
            surface.Source.SetCurrentValue(UIElement.OpacityProperty, surface.Opacity);
        _host.Children.Remove(_overlay);
        _overlay.Children.Clear();
        // With the lists cleared, any later Render call changes nothing.
        _surfaces.Clear();
        _livePetals.Clear();
        _fluids.Clear();
        _smoke.Clear();
        _smokeSources.Clear();
    }

    private sealed record Surface(FrameworkElement Source, double Opacity, Rect Bounds,
        BitmapSource? Bitmap);

    private sealed record LivePetal(
        FrameworkElement Source, Transform OriginalTransform,
        TranslateTransform Translate, PetalShape? Shape,
        Transform? OriginalShapeTransform,
        ScaleTransform Scale, Vector Offset, bool Hub, int Order);

    private sealed record SmokePuff(Image Shape, ScaleTransform Scale,
        RotateTransform Rotate, TranslateTransform Translate, double Size,
        double Delay, Vector Direction, double Travel, double Spin);
}
