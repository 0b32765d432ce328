/*
 * Init-only parameter sets that ParticleLayer reads when it spawns and moves particles: count,
 * speed and jitter, forces, lifetimes, sizes, spin, sway and tint. ParticleProfiles holds seven
 * preset instances, and Resolve maps an exact, case-sensitive id string to one of them or to null
 * for anything else.
 */
namespace RadialMenuApp.Controls;

/// <summary>
/// A reaction's motion signature, separate from its colour: the same burst
/// throws sparks, lets ash drift down or releases confetti depending on which
/// profile it carries.
/// </summary>
public sealed class ParticleProfile
{
    /// <summary>
    /// Resolve matches presets by this string, not by this property.
    /// </summary>
    public required string Id { get; init; }

    public ParticleShape Shape { get; init; }
    /// <summary>
    /// Used only by non-shard bursts, multiplied by the burst amount; shard bursts take their count
    /// from the slice settings.
    /// </summary>
    public int CountPerPetal { get; init; } = 24;
    /// <summary>
    /// Radial launch speed in pixels per second; negative launches toward the sector centre.
    /// </summary>
    public double Speed { get; init; } = 200;
    public double SpeedSpread { get; init; } = 0.9;
    public double TangentialSpread { get; init; } = 0.55;
    /// <summary>
    /// Added to vertical velocity in pixels per second squared; negative makes particles rise.
    /// </summary>
    public double Gravity { get; init; } = 120;
    /// <summary>
    /// Fraction of velocity lost per second under the linear drag model.
    /// </summary>
    public double Drag { get; init; } = 2.4;
    /// <summary>
    /// Lifetime in seconds is MinLife plus up to LifeSpread.
    /// </summary>
    public double MinLife { get; init; } = 0.42;
    public double LifeSpread { get; init; } = 0.38;
    public double MinSize { get; init; } = 1.6;
    public double SizeSpread { get; init; } = 3.4;
    /// <summary>
    /// Largest spin magnitude in degrees per second.
    /// </summary>
    public double Spin { get; init; } = 900;
    /// <summary>
    /// Horizontal sway amplitude in pixels per second, multiplied by the burst scale; zero disables
    /// sway.
    /// </summary>
    public double Sway { get; init; }
    public double SwaySpeed { get; init; } = 3;
    /// <summary>
    /// Size multiplier reached at the end of life.
    /// </summary>
    public double EndScale { get; init; } = 0.5;
    /// <summary>
    /// Width of the random brightness factor around 1.
    /// </summary>
    public double TintSpread { get; init; } = 0.5;
    /// <summary>
    /// When set, the burst colour is replaced by random orange-to-yellow tones.
    /// </summary>
    public bool WarmTint { get; init; }
    /// <summary>
    /// Acceleration toward the most recent burst centre; zero disables it.
    /// </summary>
    public double InwardPull { get; init; }

    /// <summary>
    /// Grid resolution for the <see cref="ParticleShape.Shard"/> shape: each
    /// particle is one cell of the petal's angular/radial grid and carries
    /// that cell's geometry.
    /// </summary>
    public int ShardAngularSlices { get; init; } = 3;
    /// <summary>
    /// Multiplied by the burst amount and clamped to 1..8, like the angular count.
    /// </summary>
    public int ShardRadialSlices { get; init; } = 3;
}

public static class ParticleProfiles
{
    /// <summary>
    /// Its numeric values equal the property defaults.
    /// </summary>
    public static readonly ParticleProfile Dust = new()
    {
        Id = "Dust",
        Shape = ParticleShape.Square,
        CountPerPetal = 24, Speed = 200, Gravity = 120, Drag = 2.4,
        MinLife = 0.42, LifeSpread = 0.38,
        MinSize = 1.6, SizeSpread = 3.4,
        Spin = 900, EndScale = 0.5,
    };

    public static readonly ParticleProfile Sparks = new()
    {
        Id = "Sparks",
        Shape = ParticleShape.Streak,
        CountPerPetal = 12, Speed = 520, SpeedSpread = 1.3,
        TangentialSpread = 0.35, Gravity = 30, Drag = 3.6,
        MinLife = 0.22, LifeSpread = 0.2,
        MinSize = 1.4, SizeSpread = 1.6,
        Spin = 0, EndScale = 0.25, WarmTint = true, TintSpread = 0.35,
    };

    public static readonly ParticleProfile Ash = new()
    {
        Id = "Ash",
        Shape = ParticleShape.Square,
        CountPerPetal = 26, Speed = 55, SpeedSpread = 1.1,
        TangentialSpread = 0.9, Gravity = 62, Drag = 3.2,
        MinLife = 1.0, LifeSpread = 0.7,
        MinSize = 1.4, SizeSpread = 2.2,
        Spin = 160, Sway = 34, SwaySpeed = 2.4,
        EndScale = 0.7,
    };

    /// <summary>
    /// Negative gravity lifts the puffs while EndScale 2.4 grows them as they fade.
    /// </summary>
    public static readonly ParticleProfile Vapor = new()
    {
        Id = "Vapor",
        Shape = ParticleShape.Square,
        CountPerPetal = 22, Speed = 70, SpeedSpread = 1.0,
        TangentialSpread = 0.7, Gravity = -140, Drag = 1.6,
        MinLife = 0.6, LifeSpread = 0.45,
        MinSize = 3.0, SizeSpread = 4.0,
        Spin = 90, Sway = 22, SwaySpeed = 1.8,
        EndScale = 2.4,
    };

    public static readonly ParticleProfile Confetti = new()
    {
        Id = "Confetti",
        Shape = ParticleShape.Confetti,
        CountPerPetal = 18, Speed = 210, SpeedSpread = 1.1,
        TangentialSpread = 1.1, Gravity = 210, Drag = 1.8,
        MinLife = 0.8, LifeSpread = 0.5,
        MinSize = 4.0, SizeSpread = 4.5,
        Spin = 320, Sway = 26, SwaySpeed = 3.4,
        EndScale = 1.0, TintSpread = 0.9,
    };

    /// <summary>
    /// Negative speed launches inward and InwardPull keeps drawing particles to the centre with no
    /// gravity, while EndScale 0.15 shrinks them away.
    /// </summary>
    public static readonly ParticleProfile Implosion = new()
    {
        Id = "Implosion",
        Shape = ParticleShape.Square,
        CountPerPetal = 26, Speed = -90, SpeedSpread = 0.7,
        TangentialSpread = 0.75, Gravity = 0, Drag = 0.6,
        MinLife = 0.34, LifeSpread = 0.16,
        MinSize = 1.8, SizeSpread = 3.0,
        Spin = 700, EndScale = 0.15, InwardPull = 900,
    };

    /// <summary>
    /// The petal literally flies apart: each shard is that petal's real cell
    /// geometry, so no shard can ever intersect another one.
    /// </summary>
    public static readonly ParticleProfile Shards = new()
    {
        Id = "Shards",
        Shape = ParticleShape.Shard,
        Speed = 170, SpeedSpread = 0.8, TangentialSpread = 0.4,
        Gravity = 320, Drag = 1.2,
        MinLife = 0.6, LifeSpread = 0.3,
        Spin = 260, EndScale = 1, TintSpread = 0.3,
        ShardAngularSlices = 3, ShardRadialSlices = 3,
    };

    public static ParticleProfile? Resolve(string id) => id switch
    {
        "Dust" => Dust,
        "Sparks" => Sparks,
        "Ash" => Ash,
        "Vapor" => Vapor,
        "Confetti" => Confetti,
        "Implosion" => Implosion,
        "Shards" => Shards,
        _ => null,
    };
}
