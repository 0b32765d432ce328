/*
 * Spawns particles inside an annular sector of a ring, moves them on every WPF rendering tick and
 * draws them as a non-interactive overlay. BurstSector is the public entry point. It either
 * scatters point particles evenly by area across the sector, or, for the shard shape, cuts the
 * sector into grid cells with PetalGeometryFactory and turns each cell into a particle. Both paths
 * add to one particle list capped by MaxParticles and call Start, which subscribes to
 * CompositionTarget.Rendering. OnRendering applies the forces, drops expired particles and
 * unsubscribes once the list is empty. OnRender fades and scales each particle by its life
 * progress.
 */
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;

namespace RadialMenuApp.Controls;

/// <summary>
/// A transparent overlay that renders burst particles above the petal outlines,
/// with reaction-profile aware stochastic motion.
/// </summary>
public sealed class ParticleLayer : FrameworkElement
{
    /// <summary>
    /// True while OnRendering is subscribed; Start and Stop check it so the handler is never added
    /// twice or removed when absent.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Stopwatch tick of the previous update; Start resets it so the first step after an idle spell
    /// is not the whole idle time.
    /// </summary>
    private long _lastTimestamp;
    /// <summary>
    /// Centre of the most recent burst. It is overwritten on each BurstSector call, so particles
    /// with InwardPull from earlier bursts also steer toward the newest centre.
    /// </summary>
    private Point _attractor;
    /// <summary>
    /// Seconds banked while FrameRateLimit skips ticks; released as one step once they reach the
    /// interval.
    /// </summary>
    private double _accumulated;

    /// <summary>
    /// Updates per second; zero or negative means every rendering tick updates.
    /// </summary>
    public int FrameRateLimit { get; set; }

    private readonly List<Particle> _particles = new();
    /// <summary>
    /// Frozen brushes keyed by packed RGB; see GetBrush.
    /// </summary>
    private readonly Dictionary<int, SolidColorBrush> _brushes = new();

    /// <summary>
    /// Hard cap on live particles; a burst stops adding once it is reached and the rest of its
    /// count is dropped.
    /// </summary>
    public int MaxParticles { get; set; } = 900;

    public ParticleLayer()
    {
        // The overlay never takes mouse or keyboard input, so the controls beneath it keep
        // receiving it.
        IsHitTestVisible = false;
        Focusable = false;
    }

    public bool IsActive => _particles.Count > 0;

    /// <summary>
    /// Angles are radians from the +x axis with y pointing down; amount scales the particle count
    /// or shard grid, and scale multiplies size and sway.
    /// </summary>
    public void BurstSector(ParticleProfile profile, Point center,
        double angleFrom, double angleTo, double innerRadius, double outerRadius,
        Color color, double amount, double scale = 1.0)
    {
        _attractor = center;

        if (profile.Shape == ParticleShape.Shard)
        {
            BurstShards(profile, center, angleFrom, angleTo, innerRadius, outerRadius, color, amount, scale);
            return;
        }

        // Example: CountPerPetal 24 with amount 0.5 gives 12, while amount 0.02 rounds 0.48 to 0
        // and the burst emits nothing.
        int count = (int)Math.Round(profile.CountPerPetal * amount);
        if (count <= 0) return;

        var random = Random.Shared;

        for (int i = 0; i < count && _particles.Count < MaxParticles; i++)
        {
            double t = random.NextDouble();
            // The square root makes positions uniform by area rather than by radius: inner 50,
            // outer 100 and t 0.5 give sqrt(2500 + 3750) ≈ 79.1, not 75, because the outer half of
            // the band holds more area.
            double radius = Math.Sqrt(innerRadius * innerRadius +
                t * (outerRadius * outerRadius - innerRadius * innerRadius));
            double angle = angleFrom + random.NextDouble() * (angleTo - angleFrom);

            // Speed varies uniformly by ±SpeedSpread/2 around profile.Speed, so 200 with spread
            // 0.9 ranges from 110 to 290; a negative Speed sends particles toward the centre.
            double speed = profile.Speed * (1.0 + (random.NextDouble() - 0.5) * profile.SpeedSpread);
            // Math.Abs keeps the sideways jitter at the same size when Speed is negative; it
            // ranges over ±|Speed|·TangentialSpread/2.
            double tangential = Math.Abs(profile.Speed) * (random.NextDouble() - 0.5) * profile.TangentialSpread;

            double x = center.X + radius * Math.Cos(angle);
            double y = center.Y + radius * Math.Sin(angle);

            // Rotates (radial, tangential) into screen axes using the radial unit (cos, sin) and
            // the tangential unit (−sin, cos).
            _particles.Add(Create(
                profile, random, color, scale, x, y,
                Math.Cos(angle) * speed - Math.Sin(angle) * tangential,
                Math.Sin(angle) * speed + Math.Cos(angle) * tangential));
        }

        Start();
    }

    private void BurstShards(ParticleProfile profile, Point center,
        double angleFrom, double angleTo, double innerRadius, double outerRadius,
        Color color, double amount, double scale)
    {
        var random = Random.Shared;

        // Slice counts scale with amount and are clamped to 1..8: defaults of 3 with amount 2 give
        // 6, and amount 0.1 rounds to 0 but still yields one cell.
        int angular = Math.Clamp((int)Math.Round(profile.ShardAngularSlices * amount), 1, 8);
        int radial = Math.Clamp((int)Math.Round(profile.ShardRadialSlices * amount), 1, 8);

        double sliceAngle = (angleTo - angleFrom) / angular;
        double sliceRadius = (outerRadius - innerRadius) / radial;

        for (int a = 0; a < angular; a++)
        {
            for (int r = 0; r < radial; r++)
            {
                // Stops filling the grid once the shared cap is reached.
                if (_particles.Count >= MaxParticles) return;

                double cellAngle0 = angleFrom + a * sliceAngle;
                double cellInner = innerRadius + r * sliceRadius;

                // Each shard is one sharp cell of the petal's angular/radial grid.
                var shard = PetalGeometryFactory.Create(
                    "Sharp", center, cellInner, cellInner + sliceRadius, 1.5,
                    cellAngle0, cellAngle0 + sliceAngle);
                // Cells too thin for the geometry factory come back empty and produce no particle.
                if (shard.IsEmpty()) continue;

                // The particle starts at the cell centre. Its geometry stays at the absolute
                // position where it was cut, and DrawShard moves it by the particle's displacement
                // from this origin.
                double midAngle = cellAngle0 + sliceAngle / 2.0;
                double midRadius = cellInner + sliceRadius / 2.0;

                double speed = profile.Speed * (1.0 + (random.NextDouble() - 0.5) * profile.SpeedSpread);
                double tangential = Math.Abs(profile.Speed) * (random.NextDouble() - 0.5) * profile.TangentialSpread;

                var particle = Create(
                    profile, random, color, scale,
                    center.X + midRadius * Math.Cos(midAngle),
                    center.Y + midRadius * Math.Sin(midAngle),
                    Math.Cos(midAngle) * speed - Math.Sin(midAngle) * tangential,
                    Math.Sin(midAngle) * speed + Math.Cos(midAngle) * tangential);

                // Only shard particles carry geometry; OnRender draws a square for a shard-shaped
                // particle without it.
                particle.Geometry = shard;
                _particles.Add(particle);
            }
        }

        Start();
    }

    /// <summary>
    /// Size is (MinSize + u·SizeSpread)·scale, so Dust at scale 1 spans 1.6 to 5.0. Spin is uniform
    /// in ±Spin degrees per second, MaxLife lies in [MinLife, MinLife + LifeSpread) and a random
    /// Phase keeps swaying particles out of step. The origin is recorded for shard translation.
    /// </summary>
    private static Particle Create(ParticleProfile profile, Random random, Color color, double scale,
        double x, double y, double vx, double vy) => new()
    {
        X = x, Y = y,
        OriginX = x, OriginY = y,
        VelocityX = vx, VelocityY = vy,
        Size = (profile.MinSize + random.NextDouble() * profile.SizeSpread) * scale,
        Angle = random.NextDouble() * 360.0,
        Spin = (random.NextDouble() - 0.5) * 2.0 * profile.Spin,
        Life = 0,
        MaxLife = profile.MinLife + random.NextDouble() * profile.LifeSpread,
        Phase = random.NextDouble() * Math.PI * 2,
        Color = Tint(profile, color, random),
        Shape = profile.Shape,
        Gravity = profile.Gravity,
        Drag = profile.Drag,
        Sway = profile.Sway * scale,
        SwaySpeed = profile.SwaySpeed,
        EndScale = profile.EndScale,
        InwardPull = profile.InwardPull,
    };

    public void Clear()
    {
        // Returns early when nothing is alive or subscribed, avoiding a redundant redraw.
        if (_particles.Count == 0 && !_running) return;
        _particles.Clear();
        _accumulated = 0;
        Stop();
        InvalidateVisual();
    }

    private static Color Tint(ParticleProfile profile, Color color, Random random)
    {
        // Warm tint ignores the given colour: one random heat value drives green 150..255 and blue
        // 40..160 together, from orange toward pale yellow.
        if (profile.WarmTint)
        {
            double heat = random.NextDouble();
            return Color.FromRgb(255, (byte)(150 + heat * 105), (byte)(40 + heat * 120));
        }

        // One factor in [1 − s/2, 1 + s/2) scales all three channels. TintSpread 0.5 gives
        // 0.75..1.25, so a channel of 200 becomes 150..250, and products above 255 are clamped.
        double value = 1.0 - profile.TintSpread / 2 + random.NextDouble() * profile.TintSpread;
        return Color.FromRgb(
            (byte)Math.Clamp(color.R * value, 0, 255),
            (byte)Math.Clamp(color.G * value, 0, 255),
            (byte)Math.Clamp(color.B * value, 0, 255));
    }

    private void Start()
    {
        // Invalidates on every call so freshly added particles appear even when the loop is
        // already running.
        InvalidateVisual();
        if (_running) return;
        _running = true;
        _lastTimestamp = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += OnRendering;
    }

    private void Stop()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        long now = Stopwatch.GetTimestamp();
        double dt = (double)(now - _lastTimestamp) / Stopwatch.Frequency;
        _lastTimestamp = now;
        // Skips a tick that reports no elapsed time.
        if (dt <= 0) return;
        // Caps a step at 50 ms so a stalled frame does not fling particles or expire them all at
        // once.
        dt = Math.Min(dt, 0.05);

        // Example: a limit of 30 gives an interval of about 0.033 s. At 60 ticks per second (about
        // 0.0167 s each), every second tick runs with the two ticks' time combined.
        if (FrameRateLimit > 0)
        {
            _accumulated += dt;
            double interval = 1.0 / FrameRateLimit;
            if (_accumulated < interval) return;
            dt = _accumulated;
            _accumulated = 0;
        }

        // Walks backward so RemoveAt does not shift an unvisited particle into the current index.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var particle = _particles[i];
            particle.Life += dt;
            if (particle.Life >= particle.MaxLife)
            {
                _particles.RemoveAt(i);
                continue;
            }

            // Linear drag factor, floored at zero: Drag 2.4 over 0.0167 s leaves 0.96 of the
            // velocity. Gravity is added afterwards in screen units, so positive values pull down
            // and negative values lift.
            double drag = Math.Max(0, 1.0 - particle.Drag * dt);
            particle.VelocityX *= drag;
            particle.VelocityY = particle.VelocityY * drag + particle.Gravity * dt;

            if (particle.InwardPull > 0)
            {
                double dx = _attractor.X - particle.X;
                double dy = _attractor.Y - particle.Y;
                // Constant acceleration of InwardPull toward the attractor. The distance is
                // floored at 4, so within 4 pixels the direction vector is shorter than 1 and the
                // pull weakens instead of dividing by nearly zero.
                double distance = Math.Max(4, Math.Sqrt(dx * dx + dy * dy));
                double pull = particle.InwardPull * dt;
                particle.VelocityX += dx / distance * pull;
                particle.VelocityY += dy / distance * pull;
            }

            if (particle.Sway > 0)
            {
                // Sway moves X directly as a sine at SwaySpeed radians per second, so drag never
                // damps it.
                particle.X += Math.Sin(particle.Life * particle.SwaySpeed + particle.Phase) * particle.Sway * dt;
            }

            particle.X += particle.VelocityX * dt;
            particle.Y += particle.VelocityY * dt;
            particle.Angle += particle.Spin * dt;
        }

        // Unsubscribes once empty; the final invalidate still clears the last drawn frame.
        if (_particles.Count == 0) Stop();
        InvalidateVisual();
    }

    private Brush GetBrush(Color color)
    {
        // Packs RGB into 24 bits; alpha takes no part in the key.
        int key = (color.R << 16) | (color.G << 8) | color.B;
        if (_brushes.TryGetValue(key, out var brush)) return brush;
        brush = new SolidColorBrush(color);
        brush.Freeze();
        // Past 512 entries the whole cache is cleared rather than evicted piecemeal, bounding
        // memory while random tints create many colours.
        if (_brushes.Count > 512) _brushes.Clear();
        _brushes[key] = brush;
        return brush;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_particles.Count == 0) return;

        foreach (var particle in _particles)
        {
            double progress = particle.Life / particle.MaxLife;
            // Fades in linearly over the first 12% of life, then out linearly: progress 0.06 and
            // 0.56 both give 0.5. Particles at or below 0.02 are skipped near both ends.
            double alpha = progress < 0.12 ? progress / 0.12 : 1.0 - (progress - 0.12) / 0.88;
            if (alpha <= 0.02) continue;

            // Size multiplier goes linearly from 1 at birth to EndScale at death.
            double scale = 1.0 + (particle.EndScale - 1.0) * progress;
            // Each particle's opacity push is paired with the Pop after the switch.
            drawingContext.PushOpacity(alpha);
            switch (particle.Shape)
            {
                case ParticleShape.Shard when particle.Geometry != null:
                    DrawShard(drawingContext, particle, scale);
                    break;
                case ParticleShape.Streak:
                    DrawStreak(drawingContext, particle, scale);
                    break;
                case ParticleShape.Confetti:
                    DrawConfetti(drawingContext, particle, scale);
                    break;
                default:
                    DrawSquare(drawingContext, particle, scale);
                    break;
            }
            drawingContext.Pop();
        }
    }

    private void DrawSquare(DrawingContext dc, Particle particle, double scale)
    {
        double size = particle.Size * scale;
        if (size <= 0.2) return;

        // Rotates by Angle in degrees about the particle centre.
        dc.PushTransform(new RotateTransform(particle.Angle, particle.X, particle.Y));
        dc.DrawRectangle(GetBrush(particle.Color), null,
            new Rect(particle.X - size / 2, particle.Y - size / 2, size, size));
        dc.Pop();
    }

    private void DrawStreak(DrawingContext dc, Particle particle, double scale)
    {
        double speed = Math.Sqrt(particle.VelocityX * particle.VelocityX +
            particle.VelocityY * particle.VelocityY);
        double width = particle.Size * scale;
        if (width <= 0.2) return;

        // Length grows with speed along the velocity direction: width 2 at speed 520 gives 2·(1.5
        // + 5.78) ≈ 14.6.
        double length = width * (1.5 + speed / 90.0);
        double angle = Math.Atan2(particle.VelocityY, particle.VelocityX) * 180.0 / Math.PI;

        dc.PushTransform(new RotateTransform(angle, particle.X, particle.Y));
        dc.DrawRectangle(GetBrush(particle.Color), null,
            new Rect(particle.X - length / 2, particle.Y - width / 2, length, width));
        dc.Pop();
    }

    private void DrawConfetti(DrawingContext dc, Particle particle, double scale)
    {
        double size = particle.Size * scale;
        if (size <= 0.2) return;

        // A flipping leaf of confetti: its thickness cycles with its spin.
        double flip = Math.Abs(Math.Cos(particle.Life * 7.0 + particle.Phase));
        // Thickness follows |cos| of a fixed 7 rad/s clock, not Spin, and is floored at 12% of
        // size so an edge-on leaf stays visible; the height is 0.64·size.
        double width = Math.Max(size * 0.12, size * flip);

        dc.PushTransform(new RotateTransform(particle.Angle, particle.X, particle.Y));
        dc.DrawRectangle(GetBrush(particle.Color), null,
            new Rect(particle.X - width / 2, particle.Y - size * 0.32, width, size * 0.64));
        dc.Pop();
    }

    private void DrawShard(DrawingContext dc, Particle particle, double scale)
    {
        // Translate from the emission origin to the current position, then
        // rotate and scale about that position.
        var matrix = Matrix.Identity;
        matrix.Translate(particle.X - particle.OriginX, particle.Y - particle.OriginY);
        // Shards turn at 40% of their Angle; the Shards profile's EndScale of 1 leaves their size
        // unchanged.
        matrix.RotateAt(particle.Angle * 0.4, particle.X, particle.Y);
        matrix.ScaleAt(scale, scale, particle.X, particle.Y);

        dc.PushTransform(new MatrixTransform(matrix));
        dc.DrawGeometry(GetBrush(particle.Color), null, particle.Geometry!);
        dc.Pop();
    }

    /// <summary>
    /// A class, so changes made through the local in OnRendering persist in the list without
    /// writing the element back.
    /// </summary>
    private sealed class Particle
    {
        public double X, Y;
        public double OriginX, OriginY;
        public double VelocityX, VelocityY;
        public double Size, Angle, Spin;
        public double Life, MaxLife, Phase;
        public Color Color;
        public ParticleShape Shape;
        public double Gravity, Drag;
        public double Sway, SwaySpeed;
        public double EndScale, InwardPull;
        public Geometry? Geometry;
    }
}
