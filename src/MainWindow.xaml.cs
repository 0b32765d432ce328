/*
 * Runs a radial launcher window: it builds one petal per configured item around a central hub,
 * opens it at the cursor with one of several configurable animations, and closes it with a
 * matching reverse animation or a surface transition. ShowMenu and HideMenu bracket each
 * appearance. Both bump a shared generation counter that delayed callbacks (cache expiry, submenu
 * morphs, close completion) check, so a stale callback does nothing. Open animations leave
 * transforms and held opacity animations on the petals; PrepareForNextOpen and ResetSegmentVisuals
 * strip those so the ring is back at rest. Settings changes and newly loaded icons are applied by
 * rebuilding, deferred through flags while the menu is shown, and ShowSubmenuLevel swaps the ring
 * for an item's children while a background click goes back up or closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RadialMenuApp.Controls;
using RadialMenuApp.Models;
using RadialMenuApp.Services;
using WpfPoint = System.Windows.Point;

namespace RadialMenuApp;

public partial class MainWindow : Window
{
    // Design size of the menu scene; the Viewbox scales it to the configured menu size.
    private const double SizePx = 440;
    /// <summary>
    /// The scene's centre, (220, 220); every rotation and scale about the menu's middle, and
    /// Offset, pivot here.
    /// </summary>
    private const double Center = SizePx / 2;
    private const double InnerRadius = 58;
    // The radius the petal corners were tuned at.
    private const double OuterRadius = PetalGeometryFactory.ReferenceOuterRadius;
    // The Tiles shape insets its ring by 7 px inside and 4 px outside at the reference radius.
    private const double TileInnerRadius = InnerRadius + 7;
    private const double TileOuterRadius = OuterRadius - 4;
    // Room around the ring for glow, hover lean and particles.
    private const double ScenePadding = Center - OuterRadius;
    private const double MenuSizePx = AppConfig.DefaultMenuSize;
    /// <summary>
    /// The hub's scale transform pivots at (HubRadius, HubRadius), that is (50, 50) in the hub's
    /// own coordinates.
    /// </summary>
    private const double HubRadius = 50;

    /// <summary>
    /// Fan timing: petal n starts n × 22 ms late, so with eight petals the last begins at 154 ms
    /// and settles at 154 + 320 = 474 ms.
    /// </summary>
    private static readonly TimeSpan FanDuration = TimeSpan.FromMilliseconds(320);
    private static readonly TimeSpan FanStepDelay = TimeSpan.FromMilliseconds(22);
    /// <summary>
    /// Degrees each petal is turned back by at the start of the Fan open.
    /// </summary>
    private const double FanStartAngle = -40;
    /// <summary>
    /// Elastic opens in 560 ms but closes in 180 ms; its close fade uses the same 180 ms, so the
    /// shrink and the fade end together.
    /// </summary>
    private static readonly TimeSpan ElasticDuration = TimeSpan.FromMilliseconds(560);
    private static readonly TimeSpan ElasticCloseDuration = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// Gravity petals start 46 px out along their own direction and set off 20 ms apart.
    /// </summary>
    private static readonly TimeSpan GravityDuration = TimeSpan.FromMilliseconds(380);
    private static readonly TimeSpan GravityStepDelay = TimeSpan.FromMilliseconds(20);
    private const double GravityOffset = 46;
    /// <summary>
    /// Orbit petals begin at 0.55 scale and turned −72°, starting 28 ms apart; the close shrinks
    /// them back to the same 0.55.
    /// </summary>
    private static readonly TimeSpan OrbitDuration = TimeSpan.FromMilliseconds(420);
    private static readonly TimeSpan OrbitStepDelay = TimeSpan.FromMilliseconds(28);
    private static readonly TimeSpan OrbitCloseDuration = TimeSpan.FromMilliseconds(220);
    private const double OrbitStartScale = 0.55;
    private const double OrbitStartAngle = -72;
    private static readonly TimeSpan SweepDuration = TimeSpan.FromMilliseconds(360);
    private static readonly TimeSpan SweepStepDelay = TimeSpan.FromMilliseconds(24);
    private static readonly TimeSpan SweepCloseDuration = TimeSpan.FromMilliseconds(200);
    private const double SweepStartFraction = 0.08;
    private static readonly TimeSpan IrisDuration = TimeSpan.FromMilliseconds(380);
    private static readonly TimeSpan IrisCloseDuration = TimeSpan.FromMilliseconds(220);
    private const double IrisStartScale = 0.97;
    /// <summary>
    /// Besides the Iris reveal, the Gravity animation uses this 0.9 as the hub's start scale on
    /// open and its end scale on close.
    /// </summary>
    private const double IrisRevealEnd = 0.9;
    // The revealed edge at IrisRevealEnd lies just outside the outer radius.
    private const double IrisMaskRadius = OuterRadius + 22;
    private static readonly TimeSpan BloomDuration = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan BloomStepDelay = TimeSpan.FromMilliseconds(30);
    private static readonly TimeSpan BloomCloseDuration = TimeSpan.FromMilliseconds(200);
    private const double BloomFoldStart = 0.1;
    private const double BloomBulge = 1.12;
    /// <summary>
    /// A level change waits MorphCollapseDuration before rebuilding, so the collapse plays out on
    /// the old petals first.
    /// </summary>
    private static readonly TimeSpan MorphCollapseDuration = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan MorphExpandDuration = TimeSpan.FromMilliseconds(340);
    // Half a petal's span: the centre's start scale and the magnetic falloff both use it.
    private const double StaggerStartScale = 0.5;
    // The smallest dust scale, reached by the smallest menus.
    private const double MinDustScale = 0.6;
    private const double MagneticScaleGain = 0.06;
    private const double HoverScale = 1.04;
    private static readonly TimeSpan HoverAnimationDuration = TimeSpan.FromMilliseconds(140);
    private static readonly TimeSpan HoverGlowDuration = TimeSpan.FromMilliseconds(160);
    private static readonly TimeSpan ShockwaveDuration = TimeSpan.FromMilliseconds(420);
    /// <summary>
    /// The shockwave ring grows ninefold over 420 ms.
    /// </summary>
    private const double ShockwaveTargetScale = 9;
    // PlayShockwave centres its 14 px ring on this size.
    private const double PetalLabelFontSize = 14;
    /// <summary>
    /// Petal bitmap caches are dropped 700 ms after an open begins, longer than the 560 ms Elastic
    /// open and the 474 ms eight-petal Fan.
    /// </summary>
    private static readonly TimeSpan AnimationCacheLifetime = TimeSpan.FromMilliseconds(700);

    /// <summary>The built-in dark style; each petal takes its hover colour in turn.</summary>
    private static readonly MenuVisualStyle DarkStyle = new(
        "#F22B2F38", "#F2181A20", "#38FFFFFF", 1, "#66FFFFFF", "#FF23262E", "#FF323743", "#FFEEF0F4",
        ["#FF3D7BE0", "#FF20A58A", "#FFD9922B", "#FFD0475C", "#FF8E5BD8", "#FF2E9BC7", "#FF6DA63A", "#FFC9558F"],
        "#FF6FAEFF", 14, 0.35);

    /// <summary>
    /// One entry per petal of the current level, in item order; cleared and refilled whenever the
    /// ring is rebuilt.
    /// </summary>
    private readonly List<SegmentVisual> _segments = [];
    private readonly AppConfig _config;
    private readonly Action _showSettings;
    /// <summary>
    /// Shared hub and icon transforms, attached once in the constructor, so every animation aimed
    /// at these fields acts on the instances actually rendered.
    /// </summary>
    private readonly ScaleTransform _centerScale = new(1, 1, HubRadius, HubRadius);
    private readonly RotateTransform _centerIconRotate = new();
    private ParticleLayer? _particles;
    private MenuSurfaceTransition? _surfaceTransition;
    // The RandomDepth open's petal order, so the close runs it backwards.
    private int[]? _depthOrder;
    /// <summary>
    /// Bumped by every show, hide and level change; delayed callbacks capture the value and do
    /// nothing once it has moved on.
    /// </summary>
    private long _animationGeneration;
    /// <summary>
    /// True from the start of a close; it blocks new shows, a second close and background clicks.
    /// </summary>
    private bool _isClosing;
    private bool _isInSubmenu;
    /// <summary>
    /// Set when a rebuild is requested while the menu is visible, so it is not applied while petals
    /// are animating.
    /// </summary>
    private bool _menuRebuildPending;
    /// <summary>
    /// Set when an icon finishes loading while the menu is shown or closing, instead of rebuilding
    /// at once.
    /// </summary>
    private bool _iconRefreshPending;
    /// <summary>
    /// Guards EndAnimationCache so cache modes are cleared only while a cache is actually in use.
    /// </summary>
    private bool _animationCacheActive;

    public MainWindow(AppConfig config, Action showSettings)
    {
        _config = config;
        _showSettings = showSettings;
        InitializeComponent();
        // The transforms are attached here once; later animations target these fields and never
        // swap in new instances.
        CenterHub.RenderTransform = _centerScale;
        CenterIcon.RenderTransform = _centerIconRotate;
        // A left-button release on the root goes to OnBackgroundClick, which steps back out of a
        // submenu or closes.
        Root.MouseLeftButtonUp += (_, _) => OnBackgroundClick();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) HideMenu(); };
        // A click anywhere outside takes the focus away from the menu.
        Deactivated += (_, _) => HideMenu();
        // Order matters: the effects layer, window size and hub brushes exist before the petals
        // are built, and PrepareForNextOpen then leaves everything at rest for the first ShowMenu.
        InitializeEffectsLayer();
        ApplyWindowOptions();
        BuildMenu();
        PrepareForNextOpen();
    }

    /// <summary>Rich visuals need hardware rendering (render tier 2); otherwise glow, particles and caches are skipped.</summary>
    private static bool RichVisuals => RenderCapability.Tier >> 16 >= 2;

    /// <summary>
    /// Only the dark style exists, so every brush below comes from DarkStyle.
    /// </summary>
    private static MenuVisualStyle CurrentMenuStyle => DarkStyle;

    /// <summary>
    /// Fan com stagger: cada pétala começa com um pequeno atraso após a anterior,
    /// criando um efeito de cascata quando o menu expande.
    /// </summary>
    private void AnimateFanOpen()
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

        // idx counts only Canvas children, so any other child gets no animation and shifts no
        // delay.
        var idx = 0;
        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;

            var delay = TimeSpan.FromMilliseconds(FanStepDelay.TotalMilliseconds * idx);

            // Pétala começa no ângulo inicial, invisível, e gira até o alvo.
            var rt = new RotateTransform(FanStartAngle, Center, Center);
            // Replacing RenderTransform discards whatever transform the canvas kept from an
            // earlier animation.
            canvas.RenderTransform = rt;
            canvas.Opacity = 0;

            // Opacity reaches 1 after 150 ms while the rotation takes 320 ms, so a petal is fully
            // visible while still swinging into place.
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

    /// <summary>
    /// Reverses the Fan: petals fade and swing 55° onward in reverse order. The returned storyboard
    /// holds only the root fade, whose completion is the cue to finish the hide.
    /// </summary>
    private Storyboard AnimateFanClose()
    {
        var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
        // With eight petals the first one (rev 7) starts at 126 ms and the last at 0 ms, each
        // taking 180 ms.
        var delay = 18.0;
        var idx = 0;
        // Conta as pétalas para animar em ordem reversa
        var total = 0;
        // The petals are counted first because the reverse index depends on the total.
        foreach (var c in MenuCanvas.Children) if (c is Canvas) total++;

        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;
            var rev = total - 1 - idx;
            var t = TimeSpan.FromMilliseconds(delay * rev);

            var rt = new RotateTransform(0, Center, Center);
            canvas.RenderTransform = rt;

            // From is the current opacity, so a petal caught mid-open fades from where it stands
            // instead of jumping to 1.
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

        // Eight petals give 18 × 8 + 60 = 204 ms, so the 160 ms root fade begins at 44 ms and ends
        // at 204 ms.
        var totalDur = TimeSpan.FromMilliseconds(delay * total + 60);
        return CreateRootFade(TimeSpan.FromMilliseconds(160), totalDur - TimeSpan.FromMilliseconds(160));
    }

    /// <summary>
    /// Scales the whole MenuCanvas up from 0.3 about the centre with two elastic wobbles, while its
    /// opacity comes up within the first 140 ms.
    /// </summary>
    private void AnimateElasticOpen()
    {
        var elastic = new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 2, Springiness = 6 };
        var st = new ScaleTransform(0.3, 0.3, Center, Center);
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
        // A fresh transform replaces the open's, starting again from full size.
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

        // The fade and the shrink both last 180 ms and start together.
        return CreateRootFade(ElasticCloseDuration, TimeSpan.Zero);
    }

    /// <summary>
    /// Each petal starts 46 px out along its Tag angle, invisible, and is pulled back into place
    /// with a small overshoot.
    /// </summary>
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
            // Only canvases whose Tag holds a double angle take part; Polar reads that angle in
            // radians.
            if (canvas.Tag is not double angle) continue;

            var delay = TimeSpan.FromMilliseconds(GravityStepDelay.TotalMilliseconds * idx);
            // For an angle of 0 the start offset is (46, 0), that is 46 px to the right of the
            // petal's resting place.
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

        // The hub grows from 0.9 to 1 in 170 ms while the petals arrive.
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
        {
            From = IrisRevealEnd, To = 1, Duration = TimeSpan.FromMilliseconds(170), EasingFunction = cubic
        });
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
        {
            From = IrisRevealEnd, To = 1, Duration = TimeSpan.FromMilliseconds(170), EasingFunction = cubic
        });
    }

    /// <summary>
    /// Petals fly ScenePadding px outward along their angles and fade out in 190 ms, and the hub
    /// shrinks to 0.9 between 60 ms and 250 ms.
    /// </summary>
    private Storyboard AnimateGravityClose()
    {
        var easeIn = new CubicEase { EasingMode = EasingMode.EaseIn };
        var d = TimeSpan.FromMilliseconds(190);
        foreach (var child in MenuCanvas.Children)
        {
            if (child is not Canvas canvas) continue;
            if (canvas.Tag is not double angle) continue;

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

        // The root fade runs from 40 ms to 230 ms, and its completion ends the close.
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
            var scaleT = new ScaleTransform(OrbitStartScale, OrbitStartScale, Center, Center);
            var rotT = new RotateTransform(OrbitStartAngle, Center, Center);
            // Scale is applied before rotation, and both pivot at the centre, so each petal
            // spirals in around the hub.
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
            // Petals turn 43.2° onward while shrinking to 0.55; their fade runs from 45 ms to 215
            // ms, inside the 220 ms root fade.
            rotT.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation { From = 0, To = 43.2, Duration = OrbitCloseDuration, EasingFunction = easeIn });
            canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = canvas.Opacity, To = 0, Duration = TimeSpan.FromMilliseconds(170), BeginTime = TimeSpan.FromMilliseconds(45), EasingFunction = easeIn
            });
        }

        return CreateRootFade(OrbitCloseDuration, TimeSpan.Zero);
    }

    /// <summary>
    /// Adds the particle layer at the 440 px scene size and routes the root's mouse moves and
    /// leaves to the hover handlers.
    /// </summary>
    private void InitializeEffectsLayer()
    {
        _particles = new ParticleLayer { Width = SizePx, Height = SizePx };
        EffectHost.Children.Add(_particles);
        Root.MouseMove += Root_MouseMove;
        Root.MouseLeave += Root_MouseLeave;
    }

    /// <summary>
    /// While an open runs, each petal shape is drawn from a bitmap cache rendered at the window's
    /// device scale, so transform animations move bitmaps instead of redrawing geometry.
    /// </summary>
    private void BeginAnimationCache()
    {
        // Skipped without hardware rendering, with no petals, or for Sweep and Iris, which
        // UsesTransformOnlyAnimation does not count as transform-only.
        if (!RichVisuals || _segments.Count == 0 || !UsesTransformOnlyAnimation(_config.GetMenuAnimation()))
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        // Width over the 440 px scene times the DPI scale, clamped to 1..3: 440 px at 1.5× gives
        // 1.5, while 330 px at 1.25× gives 0.94 and is raised to 1.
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
        // Only this open's timer may end the cache; a later show or hide changes the generation
        // and handles the cache itself.
        var generation = _animationGeneration;
        RunAfter(AnimationCacheLifetime, () =>
        {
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

    /// <summary>
    /// Clears every held animation on each petal's group, content, shape, scale and translate, then
    /// sets their rest values. The clear must come first, because a held animation outranks a local
    /// value set afterwards.
    /// </summary>
    private void ResetSegmentVisuals()
    {
        // One frozen brush is built and shared by all petals.
        var fill = PetalBrush(CurrentMenuStyle);
        // Cache modes are removed below directly, so the flag is dropped without calling
        // EndAnimationCache.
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
            // The shape's angles return to the segment's own arc, which an animation may have
            // moved.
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

    /// <summary>Opens the menu at the mouse cursor, inside the work area of the cursor's monitor.</summary>
    public void ShowMenu()
    {
        // While FinishHide still waits for particles the old close owns the window.
        if (_isClosing || IsVisible) return;

        var size = _config.GetMenuSize();
        var dpi = VisualTreeHelper.GetDpi(this);
        // If the cursor position can't be read, the window keeps its previous Left and Top.
        if (GetCursorPos(out var cursor))
        {
            var monitorInfo = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
            // If the monitor lookup fails, a rectangle spanning half the int range is used, wide
            // enough that clamping leaves the cursor-centred position as it is.
            var work = GetMonitorInfo(MonitorFromPoint(cursor, MonitorDefaultToNearest), ref monitorInfo)
                ? monitorInfo.rcWork
                : new NativeRect { Left = int.MinValue / 2, Top = int.MinValue / 2, Right = int.MaxValue / 2, Bottom = int.MaxValue / 2 };
            // Placement is worked out in physical pixels, then turned into device-independent units.
            double width = size * dpi.DpiScaleX, height = size * dpi.DpiScaleY;
            // At 1.5× with size 440 the width is 660 px; a cursor at x = 100 on a work area
            // starting at 0 gives 100 − 330 = −230, clamped to 0, so Left is 0. Math.Max keeps the
            // upper bound at or above the lower one when the area is narrower than the menu.
            Left = Math.Clamp(cursor.X - width / 2, work.Left, Math.Max(work.Left, work.Right - width)) / dpi.DpiScaleX;
            Top = Math.Clamp(cursor.Y - height / 2, work.Top, Math.Max(work.Top, work.Bottom - height)) / dpi.DpiScaleY;
        }

        // The new generation invalidates callbacks pending from the previous open or close before
        // any transition is disposed.
        _animationGeneration++;
        CancelPendingOpenAnimation();
        Show();
        Activate();
        // The cache is set up before the open animation starts, so its first animated frames
        // already use it.
        BeginAnimationCache();
        switch (_config.GetMenuAnimation())
        {
            case "Elastic": AnimateElasticOpen(); break;
            case "Gravity": AnimateGravityOpen(); break;
            case "Orbit": AnimateOrbitOpen(); break;
            case "Sweep": AnimateSweepOpen(); break;
            case "Iris": AnimateIrisOpen(); break;
            case "Bloom": AnimateBloomOpen(); break;
            case "RandomDepth":
                MenuSurfaceTransition? opening = null;
                // opening is declared first so the completion callback can compare against this
                // very instance and leave a newer transition in _surfaceTransition alone.
                opening = new MenuSurfaceTransition(Root, SurfaceSources(), "RandomDepth", () =>
                {
                    // Once the petals have arrived, hover owns their transforms again.
                    if (_surfaceTransition == opening) _surfaceTransition = null;
                });
                _surfaceTransition = opening;
                // The order is kept so a RandomDepth close can replay it backwards.
                _depthOrder = opening.AppearanceOrder;
                break;
            // Any unrecognised animation name falls back to Fan.
            default: AnimateFanOpen(); break;
        }
    }

    /// <summary>Settings were saved: rebuild now when hidden, else once the menu has closed.</summary>
    public void RequestRebuild()
    {
        // While visible the rebuild is only flagged, since rebuilding now would replace the petals
        // the user is looking at.
        if (IsVisible)
        {
            _menuRebuildPending = true;
            return;
        }

        ApplyWindowOptions();
        BuildMenu();
        PrepareForNextOpen();
    }

    private void HideMenu(bool playParticles = true)
    {
        // A second close, or a close of a hidden window, does nothing.
        if (_isClosing || !IsVisible) return;
        _isClosing = true;
        // The captured generation goes to FinishHide, so a completion can be told apart from one
        // belonging to a later show or close.
        var generation = ++_animationGeneration;
        // Petal caches are dropped before any close animation starts.
        EndAnimationCache();

        var closeEffect = _config.GetCloseEffect();
        if (playParticles && MenuSurfaceTransition.IsClosing(closeEffect))
        {
            CancelPendingOpenAnimation();
            var sources = SurfaceSources();
            // A held open animation outranks the transition's hiding of its sources; each keeps the value it shows.
            foreach (var source in sources)
            {
                var shown = source.Opacity;
                source.BeginAnimation(OpacityProperty, null);
                source.Opacity = shown;
            }
            // The transition's completion finishes the hide; this path does not call
            // EmitCloseEffect.
            _surfaceTransition = new MenuSurfaceTransition(Root, sources, closeEffect, () => FinishHide(generation));
            return;
        }

        // With playParticles false the close runs without EmitCloseEffect.
        if (playParticles) EmitCloseEffect();
        var animation = _config.GetMenuAnimation();
        if (animation == "RandomDepth")
        {
            // An open still under way is reversed from where it stands.
            var progress = _surfaceTransition?.CurrentProgress ?? 1;
            // Progress is read before the open transition is disposed; with no open running it is
            // 1, so the close plays in full.
            CancelPendingOpenAnimation();
            _surfaceTransition = new MenuSurfaceTransition(Root, SurfaceSources(), "RandomDepth", () =>
            {
                // The transition has put the petals back; they stay unseen while particles still fly.
                MenuCanvas.Opacity = 0;
                FinishHide(generation);
            }, reverse: true, appearanceOrder: _depthOrder, startProgress: progress);
            return;
        }

        // Each close method starts its petal animations itself and returns only the root fade;
        // unknown names use the Fan close.
        var storyboard = animation switch
        {
            "Elastic" => AnimateElasticClose(),
            "Gravity" => AnimateGravityClose(),
            "Orbit" => AnimateOrbitClose(),
            "Sweep" => AnimateSweepClose(),
            "Iris" => AnimateIrisClose(),
            "Bloom" => AnimateBloomClose(),
            _ => AnimateFanClose()
        };
        // The handler is attached before Begin, so the completion cannot be missed.
        storyboard.Completed += (_, _) => FinishHide(generation);
        storyboard.Begin();
    }

    private void OnBackgroundClick()
    {
        // Ignored during a close, so a click can't restart or reverse it.
        if (_isClosing) return;
        if (_isInSubmenu) ShowMainLevel(animate: true);
        else HideMenu();
    }

    /// <summary>The petal canvases, then the hub last, as MenuSurfaceTransition expects.</summary>
    private List<FrameworkElement> SurfaceSources() => [.. MenuCanvas.Children.OfType<FrameworkElement>()];

    private void CancelPendingOpenAnimation()
    {
        // The running transition is disposed and forgotten, so its own completion check compares
        // unequal and leaves the field alone.
        _surfaceTransition?.Dispose();
        _surfaceTransition = null;
    }

    /// <summary>Puts every visual back at rest, so the next open starts from its own first frame.</summary>
    private void PrepareForNextOpen()
    {
        ResetSegmentVisuals();
        // MenuCanvas's held fade from the last close is removed, then its opacity, mask and
        // transform go back to their rest values.
        MenuCanvas.BeginAnimation(OpacityProperty, null);
        MenuCanvas.Opacity = 1;
        MenuCanvas.OpacityMask = null;
        MenuCanvas.RenderTransform = Transform.Identity;
        _centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _centerScale.ScaleX = _centerScale.ScaleY = 1;
        _centerIconRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        _centerIconRotate.Angle = 0;
        // The hub fill returns to the style's centre colour.
        CenterButtonFill.Fill = BrushFrom(CurrentMenuStyle.CenterFill);
    }

    private void ApplyWindowOptions()
    {
        // The window is square at the configured size; the Viewbox scales the 440 px scene into
        // it.
        Width = Height = _config.GetMenuSize();
        CenterButtonFill.Stroke = BrushFrom(CurrentMenuStyle.CenterOuter);
        CenterIcon.Foreground = BrushFrom(CurrentMenuStyle.LabelBrush);
    }

    private void BuildMenu()
    {
        // Rebuilding from the config clears the pending-rebuild flag and always returns to the top
        // level.
        _menuRebuildPending = false;
        _isInSubmenu = false;
        BuildSegments(_config.Items);
    }

    private void BuildSegments(IReadOnlyList<MenuItemConfig> items)
    {
        // Caches are cleared on the old petals before they are discarded.
        EndAnimationCache();
        _segments.Clear();
        MenuCanvas.Children.Clear();
        for (int i = 0; i < items.Count; i++)
            MenuCanvas.Children.Add(CreateSegment(items[i], i, items.Count));
        // Clear also removed the hub; it goes back last, so it draws above the petals and ends
        // SurfaceSources.
        MenuCanvas.Children.Add(CenterHub);
    }

    private void ShowSubmenuLevel(MenuItemConfig item, int index)
    {
        // The owner is read before the rebuild replaces _segments, because its arc is needed
        // afterwards.
        var owner = _segments[index];
        _isInSubmenu = true;
        var generation = ++_animationGeneration;
        AnimateMorphCollapse(index);
        // The hub echoes the petal's hover colour; with eight colours, index 10 uses colour 2.
        AnimateCenterEcho(CurrentMenuStyle.HoverFills[index % CurrentMenuStyle.HoverFills.Length]);
        RunAfter(MorphCollapseDuration, () =>
        {
            if (generation != _animationGeneration) return;
            // Only children with a path become petals; Children must be non-null here.
            BuildSegments([.. item.Children!.Where(child => child.HasPath)]);
            // The children grow out of the owner's arc.
            AnimateMorphExpand(owner.StartAngle, owner.EndAngle);
        });
    }

    private void ShowMainLevel(bool animate)
    {
        // Without animation the ring is rebuilt at once and no new generation is taken.
        if (!animate)
        {
            BuildMenu();
            return;
        }

        var generation = ++_animationGeneration;
        AnimateMorphCollapse(-1);
        AnimateCenterEcho(CurrentMenuStyle.CenterFill);
        RunAfter(MorphCollapseDuration, () =>
        {
            // A show, hide or other level change in the meantime cancels this rebuild.
            if (generation != _animationGeneration) return;
            BuildMenu();
            AnimateMorphReturn();
        });
    }

    /// <summary>Starts the path through the shell off the UI thread, so a slow start never stalls the close.</summary>
    private static void LaunchInBackground(string path) => Task.Run(() =>
    {
        // Shell execute lets files, folders and web addresses open in their default handler; the
        // returned Process is only disposed.
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Only start failures of these three kinds are caught and logged here.
            Log.Warn($"Could not start {path}", exception);
        }
    });

    private void RunAfter(TimeSpan delay, Action action)
    {
        // The timer runs on this window's dispatcher, so the action runs on the UI thread, and it
        // stops on its first tick so the action runs once.
        var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            action();
        };
        timer.Start();
    }

    /// <summary>Fades the whole menu out; the caller begins it and finishes the hide when it completes.</summary>
    private Storyboard CreateRootFade(TimeSpan duration, TimeSpan beginTime)
    {
        // No From is set, so the fade starts from MenuCanvas's current opacity; a menu at 0.6
        // mid-open fades from 0.6 to 0.
        var fade = new DoubleAnimation
        {
            To = 0,
            Duration = duration,
            BeginTime = beginTime,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        Storyboard.SetTarget(fade, MenuCanvas);
        Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));
        var storyboard = new Storyboard();
        storyboard.Children.Add(fade);
        return storyboard;
    }

    /// <summary>
    /// The angle is in radians and y grows downward, so positive angles turn clockwise on screen.
    /// </summary>
    private static Vector Polar(double radius, double angle) => new(radius * Math.Cos(angle), radius * Math.Sin(angle));

    /// <summary>
    /// Polar(46, 0) = (46, 0) becomes the point (266, 220).
    /// </summary>
    private static WpfPoint Offset(Vector fromCenter) => new(Center + fromCenter.X, Center + fromCenter.Y);

    private static Brush PetalBrush(MenuVisualStyle style)
    {
        // Absolute mapping centres the gradient on the scene's middle, so all petals share one
        // radial gradient across the ring, from PetalFillFrom at the centre to PetalFillTo at
        // OuterRadius.
        var brush = new RadialGradientBrush(ColorFrom(style.PetalFillFrom), ColorFrom(style.PetalFillTo))
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new WpfPoint(Center, Center),
            GradientOrigin = new WpfPoint(Center, Center),
            RadiusX = OuterRadius,
            RadiusY = OuterRadius
        };
        // A frozen brush can be shared by every petal without change tracking.
        brush.Freeze();
        return brush;
    }

    private static Brush BrushFrom(string color)
    {
        var brush = new SolidColorBrush(ColorFrom(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// An unparseable colour string throws.
    /// </summary>
    private static Color ColorFrom(string color) => (Color)ColorConverter.ConvertFromString(color);

    /// <summary>Content sits mid-ring; with many narrow petals it moves outward, where they are wider.</summary>
    private double GetPetalContentRadius(int count)
    {
        // With 10 petals the content sits 6 px outside the middle of DustRadii's range; with 8 or
        // fewer it stays at the middle.
        var (inner, outer) = DustRadii();
        return (inner + outer) / 2 + Math.Max(0, count - 8) * 3;
    }

    private void AddIconOrPlaceholder(Canvas content, MenuItemConfig item, double mid, int count)
    {
        var style = CurrentMenuStyle;
        var position = Offset(Polar(GetPetalContentRadius(count), mid));
        // Petals with neither a path nor children get a smaller, dimmer glyph and no label.
        var labelled = item.HasPath || item.HasChildren;
        FrameworkElement icon;
        // Only an icon already in memory is used; otherwise a glyph is shown for now.
        var image = item.HasPath ? IconService.GetMemoryIcon(item.Path, 32) : null;
        if (image is not null)
        {
            icon = new Image { Source = image, Width = 32, Height = 32 };
        }
        else
        {
            // Submenu, site, folder and empty petals get a glyph; files get theirs once loaded.
            var glyph = item.HasChildren ? "\uE8A9"
                : !item.HasPath ? "\uE710"
                : IconService.IsWebUrl(item.Path) ? "\uE774"
                : IconService.IsCachedFolder(item.Path) ? "\uE8B7" : "\uE7C3";
            icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = labelled ? 26 : 22,
                Foreground = BrushFrom(style.LabelBrush),
                Opacity = labelled ? 1 : 0.55,
                Width = 32,
                TextAlignment = TextAlignment.Center
            };
            // Web addresses keep their glyph; only other paths ask for an icon to be loaded.
            if (item.HasPath && !IconService.IsWebUrl(item.Path))
            {
                // A hidden, idle menu is rebuilt at once, so the next open shows the icon; else after its close.
                // A placeholder no longer in the menu belongs to an older build; the current one loads its own.
                var path = item.Path;
                // The continuation runs on a pool thread and moves to the UI thread before it
                // touches the menu.
                IconService.EnsureIconCachedAsync(path, 32).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
                {
                    if (IconService.GetMemoryIcon(path, 32) is null || !icon.IsDescendantOf(MenuCanvas)) return;
                    // While the menu is shown or closing only a flag is set; otherwise the hidden
                    // menu is rebuilt at once.
                    if (IsVisible || _isClosing) _iconRefreshPending = true;
                    else RequestRebuild();
                }), TaskScheduler.Default);
            }
        }

        // The 32 px icon is centred on the content point; a labelled icon is raised 26 px so the
        // 84 px label, centred by −42, sits 8 px below the point.
        Canvas.SetLeft(icon, position.X - 16);
        Canvas.SetTop(icon, position.Y - (labelled ? 26 : 16));
        content.Children.Add(icon);
        if (!labelled) return;

        var label = new TextBlock
        {
            Text = item.DisplayName,
            FontSize = PetalLabelFontSize,
            Foreground = BrushFrom(style.LabelBrush),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            Width = 84
        };
        Canvas.SetLeft(label, position.X - 42);
        Canvas.SetTop(label, position.Y + 8);
        content.Children.Add(label);
    }

    private static ToolTip CreateAppToolTip(string text) => new() { Content = text };

    /// <summary>
    /// With this flag, a point outside every monitor maps to the nearest one.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// The cursor comes back in screen pixels, which ShowMenu clamps before dividing by the DPI
    /// scale.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);

    /// <summary>
    /// Fills rcWork, the monitor's work area; cbSize must be set first, as ShowMenu does.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
