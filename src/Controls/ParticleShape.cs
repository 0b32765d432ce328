namespace RadialMenuApp.Controls;

public enum ParticleShape
{
    Square,
    Streak,
    Confetti,
    Shard
}
