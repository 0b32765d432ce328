using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RadialMenuApp.Controls;

namespace RadialMenuApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fan com stagger: cada pétala começa com um pequeno atraso após a anterior,
    /// criando um efeito de cascata quando o menu expande.
    /// </summary>
    private void AnimateFanOpen()
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

        var idx = 0;
        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;

            var delay = TimeSpan.FromMilliseconds(FanStepDelay.TotalMilliseconds * idx);

            // Pétala começa no ângulo inicial, invisível, e gira até o alvo.
            var rt = new RotateTransform(FanStartAngle, Center, Center);
            canvas.RenderTransform = rt;
            canvas.Opacity = 0;

            canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(150),
                BeginTime = delay,
                EasingFunction = easing
            });

            rt.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
            {
                From = FanStartAngle,
                To = 0,
                Duration = FanDuration,
                BeginTime = delay,
                EasingFunction = easing
            });

            idx++;
        }

        // O ícone central gira suavemente enquanto as pétalas abrem.
        _centerIconRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
        {
            From = -37.5,
            To = 0,
            Duration = FanDuration,
            EasingFunction = easing
        });
    }

    private Storyboard AnimateFanClose()
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
        var delay = 18.0;
        var idx = 0;
        // Conta as pétalas para animar em ordem reversa
        var total = 0;
        // The total is counted ahead of time because the reverse delay of each petal needs it
        // before the loop reaches the end.
        foreach (var c in MenuCanvas.Children) if (c is Canvas) total++;

        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;
            // Reverse index, so the last petal begins closing first and the first one closes last
            // (0 ms delay).
            var rev = total - 1 - idx;
            var t = TimeSpan.FromMilliseconds(delay * rev);

            var rt = new RotateTransform(0, Center, Center);
            canvas.RenderTransform = rt;

            canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = canvas.Opacity, To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                BeginTime = t,
                EasingFunction = easing
            });
            rt.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
            {
                From = 0, To = 55,
                Duration = TimeSpan.FromMilliseconds(180),
                BeginTime = t,
                EasingFunction = easing
            });
            idx++;
        }

        // The close runs for one step per petal plus 60 ms; the root fade is 160 ms long and
        // begins so that it ends at totalDur. Example: 6 petals give 168 ms, so the fade begins at
        // 8 ms. With few enough petals the begin time becomes negative, and the fade starts part
        // way through.
        var totalDur = TimeSpan.FromMilliseconds(delay * total + 60);
        return CreateRootFade(TimeSpan.FromMilliseconds(160), totalDur - TimeSpan.FromMilliseconds(160));
    }

    private void AnimateElasticOpen()
    {
        var elastic = new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 2, Springiness = 6 };
        var st = new ScaleTransform(0.3, 0.3, Center, Center);
        // This replaces the canvas transform with a new instance, so any transform left from an
        // earlier style no longer applies.
        MenuCanvas.RenderTransform = st;

        st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 0.3, To = 1, Duration = ElasticDuration, EasingFunction = elastic
        });
        st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 0.3, To = 1, Duration = ElasticDuration, EasingFunction = elastic
        });

        MenuCanvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
        {
            From = 0, To = 1,
            Duration = TimeSpan.FromMilliseconds(140),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private Storyboard AnimateElasticClose()
    {
        var back = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.4 };
        var st = new ScaleTransform(1, 1, Center, Center);
        MenuCanvas.RenderTransform = st;

        st.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 1, To = 0.3, Duration = ElasticCloseDuration, EasingFunction = back
        });
        st.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 1, To = 0.3, Duration = ElasticCloseDuration, EasingFunction = back
        });

        // The root fade matches the scale-down length and begins immediately.
        return CreateRootFade(ElasticCloseDuration, TimeSpan.Zero);
    }

    private void AnimateGravityOpen()
    {
        var back = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };
        var cubic = new CubicEase { EasingMode = EasingMode.EaseOut };

        // Cada pétala começa deslocada na direção do seu angulo, invisível,
        // e a atração empurra ela de volta pro lugar central.
        var idx = 0;
        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;
            // Only petals tagged with their angle (a double) are animated; other canvases keep
            // whatever transform and opacity they already had.
            if (canvas.Tag is not double angle) continue;

            var delay = TimeSpan.FromMilliseconds(GravityStepDelay.TotalMilliseconds * idx);
            // The start offset points outward along the petal's own angle, so each petal falls
            // inward toward the centre.
            var start = Polar(GravityOffset, angle);
            var tt = new TranslateTransform(start.X, start.Y);
            canvas.RenderTransform = tt;
            canvas.Opacity = 0;

            canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(140),
                BeginTime = delay,
                EasingFunction = cubic
            });
            tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
            {
                From = start.X, To = 0,
                Duration = GravityDuration,
                BeginTime = delay,
                EasingFunction = back
            });
            tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
            {
                From = start.Y, To = 0,
                Duration = GravityDuration,
                BeginTime = delay,
                EasingFunction = back
            });
            idx++;
        }

        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = IrisRevealEnd, To = 1, Duration = TimeSpan.FromMilliseconds(170), EasingFunction = cubic
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = IrisRevealEnd, To = 1, Duration = TimeSpan.FromMilliseconds(170), EasingFunction = cubic
        });
    }

    private Storyboard AnimateGravityClose()
    {
        var easeIn = new CubicEase { EasingMode = EasingMode.EaseIn };
        var d = TimeSpan.FromMilliseconds(190);
        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;
            if (canvas.Tag is not double angle) continue;

            // On close, each petal is pushed outward along its angle by ScenePadding while it
            // fades.
            var end = Polar(ScenePadding, angle);
            var tt = new TranslateTransform(0, 0);
            canvas.RenderTransform = tt;

            canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = canvas.Opacity, To = 0, Duration = d, EasingFunction = easeIn
            });
            tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
            {
                From = 0, To = end.X, Duration = d, EasingFunction = easeIn
            });
            tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
            {
                From = 0, To = end.Y, Duration = d, EasingFunction = easeIn
            });
        }

        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = 1, To = IrisRevealEnd, Duration = d, EasingFunction = easeIn, BeginTime = TimeSpan.FromMilliseconds(60)
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = 1, To = IrisRevealEnd, Duration = d, EasingFunction = easeIn, BeginTime = TimeSpan.FromMilliseconds(60)
        });

        // The root fade lasts as long as the petal move and begins 40 ms in.
        return CreateRootFade(d, TimeSpan.FromMilliseconds(40));
    }

    /// <summary>
    /// Órbita: pétalas entram em espiral numa escala reduzida e chegam na escala 1,
    /// mais lento e espaçado pra parecer uma "vinda orbitando" do foco central.
    /// </summary>
    private void AnimateOrbitOpen()
    {
        var back = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.18 };
        var cubic = new CubicEase { EasingMode = EasingMode.EaseOut };

        var idx = 0;
        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;
            if (canvas.Tag is not double) continue;

            var delay = TimeSpan.FromMilliseconds(OrbitStepDelay.TotalMilliseconds * idx);
            // Scale is applied before rotation within the group, and both pivot on the menu
            // centre, so each petal spirals in about the centre rather than its own origin.
            var scaleT = new ScaleTransform(OrbitStartScale, OrbitStartScale, Center, Center);
            var rotT = new RotateTransform(OrbitStartAngle, Center, Center);
            var group = new TransformGroup();
            group.Children.Add(scaleT);
            group.Children.Add(rotT);
            canvas.RenderTransform = group;
            canvas.Opacity = 0;

            scaleT.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
            {
                From = OrbitStartScale, To = 1, Duration = OrbitDuration, BeginTime = delay, EasingFunction = back
            });
            scaleT.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
            {
                From = OrbitStartScale, To = 1, Duration = OrbitDuration, BeginTime = delay, EasingFunction = back
            });
            rotT.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
            {
                From = OrbitStartAngle, To = 0, Duration = OrbitDuration, BeginTime = delay, EasingFunction = cubic
            });
            canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(170), BeginTime = delay, EasingFunction = cubic
            });

            idx++;
        }
    }

    private Storyboard AnimateOrbitClose()
    {
        var easeIn = new CubicEase { EasingMode = EasingMode.EaseIn };

        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;
            if (canvas.Tag is not double) continue;

            var scaleT = new ScaleTransform(1, 1, Center, Center);
            var rotT = new RotateTransform(0, Center, Center);
            var group = new TransformGroup();
            group.Children.Add(scaleT);
            group.Children.Add(rotT);
            canvas.RenderTransform = group;

            scaleT.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation { From = 1, To = OrbitStartScale, Duration = OrbitCloseDuration, EasingFunction = easeIn });
            scaleT.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation { From = 1, To = OrbitStartScale, Duration = OrbitCloseDuration, EasingFunction = easeIn });
            rotT.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation { From = 0, To = 43.2, Duration = OrbitCloseDuration, EasingFunction = easeIn });
            canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = canvas.Opacity, To = 0, Duration = TimeSpan.FromMilliseconds(170), BeginTime = TimeSpan.FromMilliseconds(45), EasingFunction = easeIn
            });
        }

        return CreateRootFade(OrbitCloseDuration, TimeSpan.Zero);
    }

    private void InitializeEffectsLayer()
    {
        _particles = new ParticleLayer { Width = SizePx, Height = SizePx };
        EffectHost.Children.Add(_particles);
        Root.MouseMove += Root_MouseMove;
        Root.MouseLeave += Root_MouseLeave;
    }

    private void BeginAnimationCache()
    {
        // Caching is skipped with no segments, without rich visuals, and for Sweep and Iris, which
        // are not transform-only animations and would render against a stale bitmap.
        if (!RichVisuals || _segments.Count == 0 || !UsesTransformOnlyAnimation(_config.GetMenuAnimation()))
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        // Bitmaps are rendered at window-to-design scale times DPI, kept within 1 to 3. Example:
        // Width twice SizePx at 150% DPI gives 3, at the upper bound.
        var renderScale = Math.Clamp(Width / SizePx * dpi.DpiScaleX, 1, 3);
        foreach (var segment in _segments)
        {
            segment.Shape.CacheMode = new BitmapCache
            {
                RenderAtScale = renderScale,
                EnableClearType = false,
                SnapsToDevicePixels = false
            };
        }

        _animationCacheActive = true;
        var generation = _animationGeneration;
        RunAfter(AnimationCacheLifetime, () =>
        {
            // The cache is removed only if no newer animation started meanwhile; a stale timer
            // from an earlier run must not strip the cache a later run depends on.
            if (generation == _animationGeneration) EndAnimationCache();
        });
    }

    private static bool UsesTransformOnlyAnimation(string animation) =>
        animation is not ("Sweep" or "Iris");

    private void EndAnimationCache()
    {
        if (!_animationCacheActive) return;

        _animationCacheActive = false;
        foreach (var segment in _segments)
        {
            segment.Shape.CacheMode = null;
        }
    }

    private void ResetSegmentVisuals()
    {
        var fill = PetalBrush(CurrentMenuStyle);
        // The flag is cleared together with both CacheModes below, so a later EndAnimationCache
        // has nothing left to undo.
        _animationCacheActive = false;

        foreach (var segment in _segments)
        {
            segment.Group.CacheMode = null;
            segment.Shape.CacheMode = null;
            segment.Group.BeginAnimation(UIElement.OpacityProperty, null);
            segment.Group.Opacity = 1;
            segment.Group.RenderTransform = Transform.Identity;
            segment.Content.BeginAnimation(UIElement.OpacityProperty, null);
            segment.Content.Opacity = 1;
            segment.Shape.BeginAnimation(PetalShape.SweepProperty, null);
            segment.Shape.BeginAnimation(PetalShape.StartAngleProperty, null);
            segment.Shape.BeginAnimation(PetalShape.EndAngleProperty, null);
            segment.Shape.Sweep = 1;
            segment.Shape.StartAngle = segment.StartAngle;
            segment.Shape.EndAngle = segment.EndAngle;
            segment.Shape.Fill = fill;
            segment.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            segment.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            segment.Translate.BeginAnimation(TranslateTransform.XProperty, null);
            segment.Translate.BeginAnimation(TranslateTransform.YProperty, null);
            segment.Scale.ScaleX = 1;
            segment.Scale.ScaleY = 1;
            segment.Translate.X = 0;
            segment.Translate.Y = 0;
        }
    }
}
