/*
 * Builds the radial menu's petal segments and runs their animations and particle effects.
 * CreateSegment makes each petal's visuals, hit area and click handling, and registers it in
 * _segments. The morph, magnetic-hover and particle methods then all work from that list. Closing
 * ends in FinishHide, which waits for live particles before CompleteHide hides the window and
 * rebuilds any menu state that changed while it was closing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using RadialMenuApp.Controls;
using RadialMenuApp.Models;
using WpfPoint = System.Windows.Point;

namespace RadialMenuApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Collapses every petal onto the source angles, then fans each one back out to its own
    /// StartAngle and EndAngle with a slight overshoot. Group opacity fades in over 170 ms, and
    /// content fades in over 200 ms after a 200 ms delay, so icons appear only once the petals have
    /// spread.
    /// </summary>
    private void AnimateMorphExpand(double sourceStart, double sourceEnd)
    {
        CubicEase easeOut = new() { EasingMode = EasingMode.EaseOut };
        BackEase overshoot = new() { EasingMode = EasingMode.EaseOut, Amplitude = 0.22 };

        // Clearing the canvas animation first lets the local Opacity of 1 take effect, since an
        // active animation would override the local value.
        MenuCanvas.BeginAnimation(OpacityProperty, null);
        MenuCanvas.Opacity = 1;
        MenuCanvas.OpacityMask = null;
        MenuCanvas.RenderTransform = Transform.Identity;

        foreach (SegmentVisual segment in _segments)
        {
            // Passing null removes the previous animations so that the local start values set next
            // are what each new animation starts from.
            segment.Shape.BeginAnimation(PetalShape.StartAngleProperty, null);
            segment.Shape.BeginAnimation(PetalShape.EndAngleProperty, null);
            segment.Shape.Sweep = 1;
            segment.Shape.StartAngle = sourceStart;
            segment.Shape.EndAngle = sourceEnd;
            segment.Group.BeginAnimation(OpacityProperty, null);
            segment.Group.Opacity = 0;
            segment.Content.BeginAnimation(OpacityProperty, null);
            segment.Content.Opacity = 0;

            segment.Shape.BeginAnimation(PetalShape.StartAngleProperty, new DoubleAnimation(
                sourceStart,
                segment.StartAngle,
                MorphExpandDuration)
            { EasingFunction = overshoot });
            segment.Shape.BeginAnimation(PetalShape.EndAngleProperty, new DoubleAnimation(
                sourceEnd,
                segment.EndAngle,
                MorphExpandDuration)
            { EasingFunction = overshoot });
            segment.Group.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170))
            { EasingFunction = easeOut });
            segment.Content.BeginAnimation(OpacityProperty, new DoubleAnimation(
                0,
                1,
                TimeSpan.FromMilliseconds(200)) { BeginTime = TimeSpan.FromMilliseconds(200), EasingFunction = easeOut });
        }

        // The centre scales from 0.86 to 1 while its icon turns back from -45 degrees, in step
        // with the petals opening.
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.86, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = easeOut });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.86, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = easeOut });
        _centerIconRotate.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(-45, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = easeOut });
    }

    /// <summary>
    /// Replays the menu by growing each petal's Sweep from 0.14 to 1, staggered by 18 ms per index.
    /// For example, index 5 starts at 90 ms and its content starts fading in at 250 ms. The centre
    /// icon turns from +45 degrees, the opposite direction to AnimateMorphExpand.
    /// </summary>
    private void AnimateMorphReturn()
    {
        BackEase peelSettle = new() { EasingMode = EasingMode.EaseOut, Amplitude = 0.24 };
        CubicEase easeOut = new() { EasingMode = EasingMode.EaseOut };

        MenuCanvas.BeginAnimation(OpacityProperty, null);
        MenuCanvas.Opacity = 1;
        MenuCanvas.OpacityMask = null;
        MenuCanvas.RenderTransform = Transform.Identity;

        for (int i = 0; i < _segments.Count; i++)
        {
            SegmentVisual segment = _segments[i];
            TimeSpan begin = TimeSpan.FromMilliseconds(18 * i);
            segment.Shape.BeginAnimation(PetalShape.SweepProperty, null);
            segment.Shape.Sweep = 0.14;
            segment.Group.BeginAnimation(OpacityProperty, null);
            segment.Group.Opacity = 0;
            segment.Content.BeginAnimation(OpacityProperty, null);
            segment.Content.Opacity = 0;

            segment.Shape.BeginAnimation(PetalShape.SweepProperty,
                new DoubleAnimation(0.14, 1, MorphExpandDuration)
                { BeginTime = begin, EasingFunction = peelSettle });
            segment.Group.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
                { BeginTime = begin, EasingFunction = easeOut });
            segment.Content.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(190))
                { BeginTime = begin + TimeSpan.FromMilliseconds(160), EasingFunction = easeOut });
        }

        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.86, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = easeOut });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.86, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = easeOut });
        _centerIconRotate.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(45, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = easeOut });
    }

    private void Root_MouseMove(object sender, MouseEventArgs e)
    {
        // EndAnimationCache runs on every move, even when magnetic hover is off or no segments
        // exist.
        EndAnimationCache();
        if (!_config.MagneticHover || _isClosing || _segments.Count == 0)
        {
            return;
        }

        UpdateMagneticHover(e.GetPosition(MenuCanvas));
    }

    private void Root_MouseLeave(object sender, MouseEventArgs e) => ResetMagneticHover();

    /// <summary>
    /// Scales and pushes out petals near the pointer, with a Gaussian falloff by angular distance
    /// from each petal's middle. A pointer on a petal's mid angle gives influence 1. One sigma away
    /// gives about 0.61, and farther petals approach 0.
    /// </summary>
    private void UpdateMagneticHover(WpfPoint point)
    {
        // During a surface transition that uses the live visuals, the transforms are left alone.
        if (_surfaceTransition?.UsesLiveVisuals == true)
        {
            return;
        }

        double dx = point.X - Center;
        double dy = point.Y - Center;
        double radius = Math.Sqrt(dx * dx + dy * dy);
        // Only a band from 0.8 of the inner radius to 1.45 of the outer radius attracts petals;
        // outside it every petal is reset to rest.
        if (radius < InnerRadius * 0.8 || radius > OuterRadius * 1.45)
        {
            ResetMagneticHover();
            return;
        }

        double pointerAngle = Math.Atan2(dy, dx);
        // The spread shrinks as the segment count grows, scaled by StaggerStartScale and never
        // below 0.2 radians; counts below 2 are treated as 2.
        double sigma = Math.Max(0.2, Math.PI / Math.Max(2, _segments.Count) * StaggerStartScale);
        foreach (SegmentVisual segment in _segments)
        {
            // Wrapping the difference gives the shortest angular distance, so a pointer just
            // across the ±π seam still counts as close.
            double delta = NormalizeAngle(pointerAngle - segment.MidAngle);
            double influence = Math.Exp(-(delta * delta) / (2 * sigma * sigma));
            ApplyMagnetic(segment, influence);
        }
    }

    private void ResetMagneticHover()
    {
        foreach (SegmentVisual segment in _segments)
        {
            ApplyMagnetic(segment, 0);
        }
    }

    /// <summary>
    /// Sets the transforms directly rather than animating them, because this runs on every mouse
    /// move. Influence 1 gives scale 1 + MagneticScaleGain and an outward shift of 9 units along
    /// the petal's mid angle; influence 0 restores scale 1 with no offset.
    /// </summary>
    private static void ApplyMagnetic(SegmentVisual segment, double influence)
    {
        double scale = 1 + MagneticScaleGain * influence;
        Vector offset = Polar(9 * influence, segment.MidAngle);
        segment.Scale.ScaleX = scale;
        segment.Scale.ScaleY = scale;
        segment.Translate.X = offset.X;
        segment.Translate.Y = offset.Y;
    }

    /// <summary>
    /// Wraps an angle into the range -π to π. For example, 3π/2 becomes -π/2.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        while (angle > Math.PI) angle -= Math.PI * 2;
        while (angle < -Math.PI) angle += Math.PI * 2;
        return angle;
    }

    /// <summary>
    /// Draws a single ring at origin that expands, thins from 3.2 to 0.4 and fades from 0.85 to 0
    /// over ShockwaveDuration. It only runs when rich visuals and the click shockwave setting are
    /// both on.
    /// </summary>
    private void PlayShockwave(WpfPoint origin, Color color)
    {
        if (!RichVisuals || !_config.ClickShockwave)
        {
            return;
        }

        SolidColorBrush brush = new(color);
        // Freezing makes the brush immutable, so the ring can use it without change tracking.
        brush.Freeze();
        Ellipse ring = new()
        {
            Stroke = brush,
            StrokeThickness = 3.2,
            Width = PetalLabelFontSize,
            Height = PetalLabelFontSize,
            IsHitTestVisible = false,
            RenderTransformOrigin = new WpfPoint(0.5, 0.5)
        };
        // The ring's top-left corner is placed 7 units up and left of origin.
        Canvas.SetLeft(ring, origin.X - 7);
        Canvas.SetTop(ring, origin.Y - 7);
        EffectHost.Children.Add(ring);

        ScaleTransform scale = new(1, 1);
        ring.RenderTransform = scale;
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        DoubleAnimation expand = new(1, ShockwaveTargetScale, ShockwaveDuration) { EasingFunction = ease };
        // All four animations share ShockwaveDuration, so removing the ring when the X scale
        // finishes takes it away once the whole effect is done.
        expand.Completed += (_, _) => EffectHost.Children.Remove(ring);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, expand);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(1, ShockwaveTargetScale, ShockwaveDuration) { EasingFunction = ease });
        ring.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.85, 0, ShockwaveDuration) { EasingFunction = ease });
        ring.BeginAnimation(Shape.StrokeThicknessProperty,
            new DoubleAnimation(3.2, 0.4, ShockwaveDuration) { EasingFunction = ease });
    }

    /// <summary>
    /// Removes every effect visual except the ParticleLayer. The loop walks backwards so RemoveAt
    /// does not shift children it has not yet visited.
    /// </summary>
    private void ClearEffectVisuals()
    {
        for (int i = EffectHost.Children.Count - 1; i >= 0; i--)
        {
            if (EffectHost.Children[i] is not ParticleLayer)
            {
                EffectHost.Children.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Particle size follows the configured menu size relative to MenuSizePx, clamped to the range
    /// MinDustScale to 1.25.
    /// </summary>
    private double DustScale => Math.Clamp(_config.GetMenuSize() / MenuSizePx, MinDustScale, 1.25);

    /// <summary>
    /// The "Tiles" petal shape uses the tile radii so dust covers the area those petals actually
    /// fill.
    /// </summary>
    private (double Inner, double Outer) DustRadii() => _config.GetPetalShape() == "Tiles"
        ? (TileInnerRadius, TileOuterRadius)
        : (InnerRadius, OuterRadius);

    /// <summary>
    /// Bursts dust from the sector of each visible petal, using the configured close-effect profile
    /// and amount. Nothing is emitted without rich visuals, a resolved profile, a positive amount,
    /// a particle layer and at least one segment.
    /// </summary>
    private void EmitCloseEffect()
    {
        if (!RichVisuals)
        {
            return;
        }

        ParticleProfile? profile = ParticleProfiles.Resolve(_config.GetCloseEffect());
        double amount = _config.GetDustAmount();
        if (profile is null || amount <= 0 || _particles is null || _segments.Count == 0)
        {
            return;
        }

        WpfPoint center = new(Center, Center);
        (double inner, double outer) = DustRadii();
        foreach (SegmentVisual segment in _segments)
        {
            // Petals that are faded out, at opacity 0.05 or less, emit no dust.
            if (segment.Group.Opacity <= 0.05)
            {
                continue;
            }

            _particles.BurstSector(profile, center, segment.StartAngle, segment.EndAngle,
                inner, outer, segment.DustColor, amount, DustScale);
        }
    }

    /// <summary>
    /// Bursts dust from one clicked petal, using the close-effect profile at 1.5 times the
    /// configured amount. An index outside _segments emits nothing.
    /// </summary>
    private void EmitPetalEffect(int index)
    {
        if (!RichVisuals)
        {
            return;
        }

        ParticleProfile? profile = ParticleProfiles.Resolve(_config.GetCloseEffect());
        double amount = _config.GetDustAmount();
        if (profile is null || amount <= 0 || _particles is null || index < 0 || index >= _segments.Count)
        {
            return;
        }

        SegmentVisual segment = _segments[index];
        WpfPoint center = new(Center, Center);
        (double inner, double outer) = DustRadii();
        _particles.BurstSector(profile, center, segment.StartAngle, segment.EndAngle,
            inner, outer, segment.DustColor, amount * 1.5, DustScale);
    }

    /// <summary>
    /// Delays CompleteHide until the particles finish, polling every 50 ms and giving up after 1400
    /// ms. With no active particles it completes at once.
    /// </summary>
    private void FinishHide(long generation)
    {
        if (_particles is null || !_particles.IsActive)
        {
            CompleteHide();
            return;
        }

        DateTime started = DateTime.UtcNow;
        DispatcherTimer timer = new(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        timer.Tick += (_, _) =>
        {
            // A newer animation generation means the menu was reopened or reanimated meanwhile, so
            // this timer stops without hiding.
            if (generation != _animationGeneration)
            {
                timer.Stop();
                return;
            }

            if (!_particles.IsActive || DateTime.UtcNow - started > TimeSpan.FromMilliseconds(1400))
            {
                timer.Stop();
                CompleteHide();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Order matters here: pending opens and animation caches are cleared and effects removed
    /// before Hide, and _isClosing is reset only after the window is hidden.
    /// </summary>
    private void CompleteHide()
    {
        CancelPendingOpenAnimation();
        EndAnimationCache();
        _particles?.Clear();
        ClearEffectVisuals();
        Hide();
        _isClosing = false;
        // Leaving a submenu or a pending rebuild reapplies window options and redraws the main
        // level without animation. The icon refresh flag is cleared here too, so BuildMenu does
        // not also run.
        if (_isInSubmenu || _menuRebuildPending)
        {
            _iconRefreshPending = false;
            ApplyWindowOptions();
            ShowMainLevel(animate: false);
        }
        else if (_iconRefreshPending)
        {
            _iconRefreshPending = false;
            BuildMenu();
        }

        PrepareForNextOpen();
    }

    /// <summary>
    /// Creates one petal as a Canvas and adds its SegmentVisual to _segments. Angles start a
    /// quarter turn back from 0 and divide the circle evenly. For example, with 4 items, index 1
    /// spans 0 to π/2 with mid π/4. Hover, glow and click handlers are attached to the returned
    /// group.
    /// </summary>
    private Canvas CreateSegment(MenuItemConfig item, int index, int count)
    {
        MenuVisualStyle style = CurrentMenuStyle;
        double start = index / (double)count * Math.PI * 2 - Math.PI / 2;
        double end = (index + 1) / (double)count * Math.PI * 2 - Math.PI / 2;
        double mid = (start + end) / 2;
        Vector hoverVector = Polar(3, mid);
        // Scaling about the menu centre keeps a petal's inner edge anchored when it grows.
        ScaleTransform scaleTransform = new(1, 1, Center, Center);
        TranslateTransform translateTransform = new();
        TransformGroup transform = new();
        transform.Children.Add(scaleTransform);
        transform.Children.Add(translateTransform);

        Canvas group = new()
        {
            Width = SizePx,
            Height = SizePx,
            Tag = mid,
            Cursor = item.HasPath || item.HasChildren ? Cursors.Hand : Cursors.Arrow,
            ToolTip = CreateAppToolTip(item.HasPath || item.HasChildren ? item.DisplayName : Localization.Strings.Get("EmptySlot"))
        };

        // Only this layer gets the hover transform. The hit path sits outside it, so the clickable
        // area stays fixed while the petal moves.
        Canvas visualLayer = new()
        {
            Width = SizePx,
            Height = SizePx,
            IsHitTestVisible = false,
            RenderTransform = transform
        };

        string kind = _config.GetPetalShape();
        Geometry geometry = PetalGeometryFactory.Create(kind, new WpfPoint(Center, Center), InnerRadius, OuterRadius, 4, start, end);
        PetalShape shape = new()
        {
            Width = SizePx,
            Height = SizePx,
            CenterX = Center,
            CenterY = Center,
            InnerRadius = InnerRadius,
            OuterRadius = OuterRadius,
            Gap = 4,
            PetalKind = kind,
            StartAngle = start,
            EndAngle = end,
            Sweep = 1,
            Fill = PetalBrush(style),
            Stroke = BrushFrom(style.PetalStroke),
            StrokeThickness = style.PetalStrokeThickness,
            IsHitTestVisible = false
        };
        DropShadowEffect? glow = null;
        if (style.GlowColor is not null && RichVisuals)
        {
            glow = new DropShadowEffect
            {
                Color = ColorFrom(style.GlowColor),
                BlurRadius = style.GlowRadius,
                ShadowDepth = 0,
                Opacity = style.GlowOpacity,
                RenderingBias = RenderingBias.Performance
            };
            shape.Effect = glow;
        }

        // A transparent fill, unlike a null one, still receives mouse hits, so the whole petal
        // area is clickable.
        Path hit = new()
        {
            Data = geometry,
            Fill = Brushes.Transparent,
            Cursor = group.Cursor
        };

        Canvas content = new()
        {
            Width = SizePx,
            Height = SizePx,
            IsHitTestVisible = false
        };

        visualLayer.Children.Add(shape);
        AddIconOrPlaceholder(content, item, mid, count);
        visualLayer.Children.Add(content);

        group.Children.Add(visualLayer);
        group.Children.Add(hit);
        // Hover fills cycle by index. With three fills, index 4 uses fill 1, and the same colour
        // is used for dust and the shockwave.
        Color dustColor = ColorFrom(style.HoverFills[index % style.HoverFills.Length]);
        _segments.Add(new SegmentVisual(group, visualLayer, content, shape, scaleTransform,
            translateTransform, mid, start, end, index, dustColor));

        group.MouseEnter += (_, _) =>
        {
            EndAnimationCache();
            shape.Fill = BrushFrom(style.HoverFills[index % style.HoverFills.Length]);
            // When magnetic hover is on, UpdateMagneticHover drives these same transforms, so the
            // eased hover animation is skipped to avoid the two fighting.
            if (!_config.MagneticHover && _surfaceTransition?.UsesLiveVisuals != true)
            {
                AnimateHover(scaleTransform, translateTransform, HoverScale, hoverVector.X, hoverVector.Y);
            }
            if (glow is not null)
            {
                // Hover raises glow opacity by 0.35, capped at 1; leaving animates it back to the
                // style's value.
                glow.BeginAnimation(DropShadowEffect.OpacityProperty,
                    new DoubleAnimation(Math.Min(1, style.GlowOpacity + 0.35), HoverGlowDuration));
            }
        };
        group.MouseLeave += (_, _) =>
        {
            shape.Fill = PetalBrush(style);
            if (!_config.MagneticHover && _surfaceTransition?.UsesLiveVisuals != true)
            {
                AnimateHover(scaleTransform, translateTransform, 1, 0, 0);
            }
            if (glow is not null)
            {
                glow.BeginAnimation(DropShadowEffect.OpacityProperty,
                    new DoubleAnimation(style.GlowOpacity, HoverGlowDuration));
            }
        };
        group.MouseLeftButtonUp += Segment_MouseLeftButtonUp;

        void Segment_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the click from reaching handlers further up the
            // tree.
            e.Handled = true;
            // Petals stay hit-testable until Hide; a click during the close must not act again.
            if (_isClosing) return;
            // The shockwave starts at the petal's content radius along its mid angle, where the
            // icon sits.
            WpfPoint pulseOrigin = Offset(Polar(GetPetalContentRadius(count), mid));
            PlayShockwave(pulseOrigin, ColorFrom(style.HoverFills[index % style.HoverFills.Length]));
            // Items with children open a submenu only from the main level. Items with a path emit
            // dust, hide and launch. Empty slots open settings only at the main level; in a
            // submenu they do nothing beyond the shockwave.
            if (item.HasChildren && !_isInSubmenu)
            {
                ShowSubmenuLevel(item, index);
            }
            else if (item.HasPath)
            {
                EmitPetalEffect(index);
                HideMenu();
                LaunchInBackground(item.Path);
            }
            else if (!_isInSubmenu)
            {
                HideMenu(playParticles: false);
                _showSettings();
            }
        }
        return group;
    }

    /// <summary>
    /// The animations have no From value, so they start from the current value and a hover
    /// interrupted midway reverses smoothly.
    /// </summary>
    private static void AnimateHover(ScaleTransform scale, TranslateTransform translate, double targetScale, double x, double y)
    {
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        Duration duration = HoverAnimationDuration;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(targetScale, duration) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(targetScale, duration) { EasingFunction = ease });
        translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, duration) { EasingFunction = ease });
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, duration) { EasingFunction = ease });
    }

    /// <summary>Animates the centre fill to the given colour.</summary>
    private void AnimateCenterEcho(string colorHex)
    {
        // Frozen brushes cannot be animated, so a frozen or replaced fill is swapped for a new
        // brush of the same colour before the colour animation starts.
        Color target = (Color)ColorConverter.ConvertFromString(colorHex);
        if (CenterButtonFill.Fill is not SolidColorBrush brush || brush.IsFrozen)
        {
            brush = new SolidColorBrush(((SolidColorBrush)CenterButtonFill.Fill).Color);
            CenterButtonFill.Fill = brush;
        }
        brush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(target, TimeSpan.FromMilliseconds(160))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}
