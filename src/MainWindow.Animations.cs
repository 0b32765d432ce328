/*
 * Drives the radial menu's open and close effects by starting WPF DoubleAnimations directly on
 * dependency properties. The targets are each entry in _segments (its petal sweep, group and
 * content opacity, and group render transform), the shared _centerScale and _centerIconRotate
 * transforms, and MenuCanvas's opacity mask and scale. Three styles come in open/close pairs: a
 * staggered sweep, a radial iris mask, and a bloom that unfolds each petal through a
 * rotate-scale-rotate fold. A separate collapse turns petals toward one chosen petal. Each close
 * method returns the Storyboard from CreateRootFade, timed to end at or after its last petal or
 * mask animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfPoint = System.Windows.Point;
using WpfWindow = System.Windows.Window;
using RadialMenuApp.Controls;

namespace RadialMenuApp;

public partial class MainWindow : WpfWindow
{
    /// <summary>
    /// Staggers the petals: petal i starts SweepStepDelay × i later, so with four petals the last
    /// begins three step delays after the first. Each arc grows from SweepStartFraction to 1 with a
    /// slight BackEase overshoot while its group fades in over 110 ms. Its content fades in from
    /// 130 ms after that same start, so labels trail the arc.
    /// </summary>
    private void AnimateSweepOpen()
    {
        var sweepEase = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.28 };
        var fadeEase = new CubicEase { EasingMode = EasingMode.EaseOut };

        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            TimeSpan begin = TimeSpan.FromMilliseconds(SweepStepDelay.TotalMilliseconds * i);
            // Passing null removes any running or held animation first; otherwise the held
            // animated value would still override the local values set just below, and a reopen
            // would not restart from the hidden state.
            segment.Shape.BeginAnimation(PetalShape.SweepProperty, null);
            segment.Shape.Sweep = SweepStartFraction;
            segment.Group.BeginAnimation(OpacityProperty, null);
            segment.Group.Opacity = 0;
            segment.Content.BeginAnimation(OpacityProperty, null);
            segment.Content.Opacity = 0;

            segment.Shape.BeginAnimation(PetalShape.SweepProperty, new DoubleAnimation
            {
                From = SweepStartFraction,
                To = 1,
                Duration = SweepDuration,
                BeginTime = begin,
                EasingFunction = sweepEase
            });
            segment.Group.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(110),
                BeginTime = begin,
                EasingFunction = fadeEase
            });
            segment.Content.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(180),
                BeginTime = begin + TimeSpan.FromMilliseconds(130),
                EasingFunction = fadeEase
            });
        }

        // The center scales up from StaggerStartScale and the icon turns in from -30 degrees
        // together with the first petal, since neither has a BeginTime.
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = StaggerStartScale,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(260),
            EasingFunction = fadeEase
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = StaggerStartScale,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(260),
            EasingFunction = fadeEase
        });
        _centerIconRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
        {
            From = -30,
            To = 0,
            Duration = SweepDuration,
            EasingFunction = fadeEase
        });
    }

    /// <summary>
    /// Reverses the open order: the last petal leaves first and petal i waits 16 × (count − 1 − i)
    /// ms, so with five petals the starts are 64, 48, 32, 16 and 0 ms.
    /// </summary>
    private Storyboard AnimateSweepClose()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Clamped to at least 1 so the root-fade timing below stays defined when there are no
        // petals; the loop simply does nothing then.
        int count = Math.Max(1, _segments.Count);

        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            TimeSpan begin = TimeSpan.FromMilliseconds(16 * (count - 1 - i));
            // From is the current value, so closing during an unfinished open continues from where
            // the petal is instead of jumping to full size.
            segment.Shape.BeginAnimation(PetalShape.SweepProperty, new DoubleAnimation
            {
                From = segment.Shape.Sweep,
                To = SweepStartFraction,
                Duration = SweepCloseDuration,
                BeginTime = begin,
                EasingFunction = ease
            });
            segment.Content.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = segment.Content.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(110),
                BeginTime = begin,
                EasingFunction = ease
            });
            // No easing here, so the group fades linearly and finishes at 85% of
            // SweepCloseDuration, before the arc has fully retracted.
            segment.Group.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = segment.Group.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(SweepCloseDuration.TotalMilliseconds * 0.85),
                BeginTime = begin
            });
        }

        AnimateCenterCollapse(TimeSpan.FromMilliseconds(180), ease);
        // The last petal to start (index 0) begins at 16 × (count − 1) ms and ends
        // SweepCloseDuration later; rootBegin lies 16 ms beyond that, and starting the 120 ms fade
        // rootDuration earlier makes it end at rootBegin.
        TimeSpan rootBegin = TimeSpan.FromMilliseconds(16 * count) + SweepCloseDuration;
        TimeSpan rootDuration = TimeSpan.FromMilliseconds(120);
        return CreateRootFade(rootDuration, rootBegin - rootDuration);
    }

    // An opacity mask over MenuCanvas that is opaque out to solidOffset (as a radius
    // fraction) and fades to fully transparent by fadeOffset.
    private static RadialGradientBrush CreateIrisMask(double solidOffset, double fadeOffset)
    {
        // Absolute mapping puts Center and IrisMaskRadius in canvas units rather than fractions of
        // the element's bounds, so the mask stays centered on the menu's center point.
        var brush = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            GradientOrigin = new WpfPoint(Center, Center),
            Center = new WpfPoint(Center, Center),
            RadiusX = IrisMaskRadius,
            RadiusY = IrisMaskRadius
        };
        // Only alpha matters in an opacity mask. The four stops must stay in this order because
        // callers animate GradientStops[1] (end of the opaque part) and GradientStops[2] (start of
        // full transparency) by index. For example, CreateIrisMask(0, 0.04) leaves only a tiny
        // disc, 4% of the radius, partly visible.
        brush.GradientStops.Add(new GradientStop(Colors.White, 0));
        brush.GradientStops.Add(new GradientStop(Colors.White, solidOffset));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, fadeOffset));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        return brush;
    }

    // Iris: reveals the menu through a quartic easeOut mask that expands from the center,
    // while the menu grows from 0.97 to 1.
    private void AnimateIrisOpen()
    {
        var ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
        // The opaque part starts at 0 and transparency at 0.04, which hides nearly the whole
        // canvas, so canvas opacity can be forced to 1 below without the menu showing at once.
        RadialGradientBrush mask = CreateIrisMask(0, 0.04);
        MenuCanvas.OpacityMask = mask;
        // Clears any held opacity animation from an earlier close; without this the animated value
        // would override the local value of 1.
        MenuCanvas.BeginAnimation(UIElement.OpacityProperty, null);
        MenuCanvas.Opacity = 1;

        // Both stops move outward together over IrisDuration; the band between them is the soft
        // rim of the reveal.
        mask.GradientStops[1].BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation
        {
            From = 0,
            To = IrisRevealEnd,
            Duration = IrisDuration,
            EasingFunction = ease
        });
        mask.GradientStops[2].BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation
        {
            From = 0.04,
            To = 0.97,
            Duration = IrisDuration,
            EasingFunction = ease
        });

        // A new ScaleTransform centered on (Center, Center) replaces MenuCanvas.RenderTransform on
        // each open, so the menu grows around its middle rather than its top-left corner.
        var scale = new ScaleTransform(IrisStartScale, IrisStartScale, Center, Center);
        MenuCanvas.RenderTransform = scale;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = IrisStartScale,
            To = 1,
            Duration = IrisDuration,
            EasingFunction = ease
        });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = IrisStartScale,
            To = 1,
            Duration = IrisDuration,
            EasingFunction = ease
        });
        // The center grows from 0.45 over a fixed 320 ms, independent of IrisDuration.
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 0.45,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = ease
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 0.45,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = ease
        });
    }

    // Close: the mask shrinks back toward the center and the menu scales down to
    // 0.97 as it fades out.
    private Storyboard AnimateIrisClose()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // The mask is rebuilt in the open's end state and animated back from fixed values rather
        // than current ones.
        RadialGradientBrush mask = CreateIrisMask(IrisRevealEnd, 0.97);
        MenuCanvas.OpacityMask = mask;
        mask.GradientStops[1].BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation
        {
            From = IrisRevealEnd,
            To = 0,
            Duration = IrisCloseDuration,
            EasingFunction = ease
        });
        mask.GradientStops[2].BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation
        {
            From = 0.97,
            To = 0.04,
            Duration = IrisCloseDuration,
            EasingFunction = ease
        });

        // As on open, a fresh transform centered on the menu replaces the canvas RenderTransform
        // and shrinks toward IrisStartScale.
        var scale = new ScaleTransform(1, 1, Center, Center);
        MenuCanvas.RenderTransform = scale;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 1,
            To = IrisStartScale,
            Duration = IrisCloseDuration,
            EasingFunction = ease
        });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 1,
            To = IrisStartScale,
            Duration = IrisCloseDuration,
            EasingFunction = ease
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 1,
            To = 0.45,
            Duration = IrisCloseDuration,
            EasingFunction = ease
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 1,
            To = 0.45,
            Duration = IrisCloseDuration,
            EasingFunction = ease
        });

        // The root fade starts at once and lasts the whole IrisCloseDuration, ending together with
        // the mask and scale animations.
        return CreateRootFade(
            IrisCloseDuration,
            TimeSpan.Zero);
    }

    // Rotates the petal about the pivot so its mid-angle lines up with the +x axis,
    // scales it there and rotates it back. Returns the scale so the caller can
    // animate it.
    private static ScaleTransform AttachFoldTransform(
        SegmentVisual segment,
        WpfPoint pivot,
        double foldX,
        double foldY)
    {
        // MidAngle is in radians while RotateTransform takes degrees.
        double boundaryDegrees = segment.MidAngle * 180.0 / Math.PI;
        var fold = new ScaleTransform(foldX, foldY, pivot.X, pivot.Y);
        var transform = new TransformGroup();
        // TransformGroup applies children in order, so the fold's X scale acts along the petal's
        // mid-angle direction through the pivot and its Y scale across it. A foldX of 0.5, for
        // instance, halves the petal's radial extent around the pivot. Assigning the group
        // overwrites any earlier fold or turn on segment.Group.
        transform.Children.Add(new RotateTransform(-boundaryDegrees, pivot.X, pivot.Y));
        transform.Children.Add(fold);
        transform.Children.Add(new RotateTransform(boundaryDegrees, pivot.X, pivot.Y));
        segment.Group.RenderTransform = transform;
        return fold;
    }

    /// <summary>
    /// Starts from the current scale, so it works whether the center is at full size or still
    /// growing from an open; both axes reach 0 over the given duration.
    /// </summary>
    private void AnimateCenterCollapse(TimeSpan duration, IEasingFunction easing)
    {
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = _centerScale.ScaleX,
            To = 0,
            Duration = duration,
            EasingFunction = easing
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = _centerScale.ScaleY,
            To = 0,
            Duration = duration,
            EasingFunction = easing
        });
    }

    // Each petal unfolds from a thin sliver around its pivot while fading in. The star
    // scales up from 0.35 and the icon turns in from -120 degrees.
    private void AnimateBloomOpen()
    {
        // With no petals the method returns before touching the center scale or icon rotation.
        if (_segments.Count == 0)
        {
            return;
        }

        var arcEase = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.32 };
        var dissolveEase = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each petal folds around a point on its mid-angle ray at the content radius for this
        // petal count, built through Polar and Offset.
        double foldRadius = GetPetalContentRadius(_segments.Count);

        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            WpfPoint pivot = Offset(Polar(foldRadius, segment.MidAngle));
            // The fold starts at BloomFoldStart along the ray and BloomBulge across it, and both
            // axes animate to 1 with a BackEase overshoot.
            ScaleTransform fold = AttachFoldTransform(segment, pivot, BloomFoldStart, BloomBulge);
            TimeSpan begin = TimeSpan.FromMilliseconds(BloomStepDelay.TotalMilliseconds * i);
            segment.Group.BeginAnimation(OpacityProperty, null);
            segment.Group.Opacity = 0;
            segment.Group.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(140),
                BeginTime = begin,
                EasingFunction = dissolveEase
            });
            fold.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
            {
                From = BloomFoldStart,
                To = 1,
                Duration = BloomDuration,
                BeginTime = begin,
                EasingFunction = arcEase
            });
            fold.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
            {
                From = BloomBulge,
                To = 1,
                Duration = BloomDuration,
                BeginTime = begin,
                EasingFunction = arcEase
            });
        }

        // The star waits 45% of the full stagger; with eight petals it begins after 3.6 step
        // delays. The icon turn below has no BeginTime and starts at once.
        TimeSpan starBegin = TimeSpan.FromMilliseconds(BloomStepDelay.TotalMilliseconds * _segments.Count * 0.45);
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 0.35,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(280),
            BeginTime = starBegin,
            EasingFunction = arcEase
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 0.35,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(280),
            BeginTime = starBegin,
            EasingFunction = arcEase
        });
        _centerIconRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
        {
            From = -120,
            To = 0,
            Duration = BloomDuration,
            EasingFunction = dissolveEase
        });
    }

    private Storyboard AnimateBloomClose()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Clamped so GetPetalContentRadius and the timing below never see a count of 0.
        int count = Math.Max(1, _segments.Count);
        double foldRadius = GetPetalContentRadius(count);

        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            WpfPoint pivot = Offset(Polar(foldRadius, segment.MidAngle));
            // A fresh fold at scale 1 replaces the group's transform and then shrinks back to the
            // sliver shape that bloom opening starts from.
            ScaleTransform fold = AttachFoldTransform(segment, pivot, 1, 1);
            // Reverse order in 18 ms steps; four petals start at 54, 36, 18 and 0 ms.
            TimeSpan begin = TimeSpan.FromMilliseconds(18 * (count - 1 - i));
            fold.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
            {
                From = 1,
                To = BloomFoldStart,
                Duration = BloomCloseDuration,
                BeginTime = begin,
                EasingFunction = ease
            });
            fold.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
            {
                From = 1,
                To = BloomBulge,
                Duration = BloomCloseDuration,
                BeginTime = begin,
                EasingFunction = ease
            });
            segment.Group.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = segment.Group.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(BloomCloseDuration.TotalMilliseconds * 0.85),
                BeginTime = begin
            });
        }

        AnimateCenterCollapse(TimeSpan.FromMilliseconds(200), ease);
        // Same scheme as the sweep close: the root fade ends 18 ms after petal 0, which starts at
        // 18 × (count − 1) ms, finishes.
        TimeSpan rootBegin = TimeSpan.FromMilliseconds(18 * count) + BloomCloseDuration;
        TimeSpan rootDuration = TimeSpan.FromMilliseconds(120);
        return CreateRootFade(rootDuration, rootBegin - rootDuration);
    }

    // Every other petal turns toward the owner's sector, narrows and fades out; the
    // owner itself fades after a short delay.
    private void AnimateMorphCollapse(int ownerIndex)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // The clamp avoids dividing by zero; sector is one petal's angular share, e.g. 60 degrees
        // for six petals.
        int count = Math.Max(1, _segments.Count);
        double sector = Math.PI * 2 / count;
        foreach (var segment in _segments)
        {
            // The owner is neither turned nor narrowed; it fades over 140 ms after a 60 ms delay,
            // ending at 200 ms, later than the others' 150 ms fade.
            if (segment.Index == ownerIndex)
            {
                segment.Group.BeginAnimation(OpacityProperty, new DoubleAnimation
                {
                    From = segment.Group.Opacity,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(140),
                    BeginTime = TimeSpan.FromMilliseconds(60),
                    EasingFunction = ease
                });
                continue;
            }

            // With a negative ownerIndex no petal turns; every petal whose Index differs still
            // narrows and fades in place.
            if (ownerIndex >= 0)
            {
                // Adding count keeps the left side of % non-negative, since C# % keeps the
                // dividend's sign; the step distance from the owner times sector gives an angle in
                // [0, 2π).
                double delta = (segment.Index - ownerIndex + count) % count * sector;
                // Wrapping into (−π, π] picks the shorter way round. With six petals, owner 1 and
                // index 5, delta is 240 degrees and becomes −120, so the petal turns +120 degrees.
                // A petal exactly π away keeps +π and turns a full half circle.
                if (delta > Math.PI)
                {
                    delta -= Math.PI * 2;
                }

                // The turn is about the menu center rather than a petal pivot, and it replaces the
                // group's RenderTransform, including any fold left by the bloom methods.
                var turn = new RotateTransform(0, Center, Center);
                segment.Group.RenderTransform = turn;
                turn.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
                {
                    From = 0,
                    To = -delta * 180.0 / Math.PI,
                    Duration = MorphCollapseDuration,
                    EasingFunction = ease
                });
            }

            // The arc narrows to 0.14 over MorphCollapseDuration while the group's 150 ms fade
            // runs alongside it with no delay.
            segment.Shape.BeginAnimation(PetalShape.SweepProperty, new DoubleAnimation
            {
                From = segment.Shape.Sweep,
                To = 0.14,
                Duration = MorphCollapseDuration,
                EasingFunction = ease
            });
            segment.Group.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = segment.Group.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = ease
            });
        }

        // Unlike the close methods, the center only shrinks from a fixed 1 to 0.86, and this
        // method returns no Storyboard.
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 1,
            To = 0.86,
            Duration = MorphCollapseDuration,
            EasingFunction = ease
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 1,
            To = 0.86,
            Duration = MorphCollapseDuration,
            EasingFunction = ease
        });
    }
}
