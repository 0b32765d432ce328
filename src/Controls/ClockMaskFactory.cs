/*
 * Builds an opacity-mask DrawingBrush for a sweeping hand. It draws an opaque sector of the given
 * span starting at startAngle, then FeatherSteps sectors beyond its end whose alpha falls step by
 * step. All sectors come from PetalGeometryFactory with the same center and radius, and the brush
 * maps them at absolute coordinates within the viewport.
 */
using System.Windows;
using System.Windows.Media;

namespace RadialMenuApp.Controls;

// A clock hand: a fully covered sector from the hub, followed by a
// seven-step feather of fading sectors of the same angular width.
public static class ClockMaskFactory
{
    public const int FeatherSteps = 7;
    public const double FeatherStep = 0.055;

    public static DrawingBrush Create(Point center, double radius, Rect viewport, double startAngle, double span)
    {
        return new DrawingBrush(BuildDrawing(center, radius, startAngle, span))
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = viewport,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = viewport,
            Stretch = Stretch.None,
            TileMode = TileMode.None
        };
    }

    private static DrawingGroup BuildDrawing(Point center, double radius, double startAngle, double span)
    {
        var group = new DrawingGroup();
        // A near-zero span draws no core, but the feather is still drawn and starts at startAngle.
        if (span > 0.0008)
        {
            var core = PetalGeometryFactory.Create("Sharp", center, 1, radius, 0, startAngle, startAngle + span);
            if (!core.IsEmpty())
                group.Children.Add(new GeometryDrawing(Brushes.White, null, core));
        }

        for (var step = 0; step < FeatherSteps; step++)
        {
            var stepStart = startAngle + span + step * FeatherStep;
            // Alpha runs from 1 - 1/8 = 0.875 at step 0 down to 1 - 7/8 = 0.125 at step 6, never
            // reaching 0 or 1.
            var alpha = 1 - (step + 1d) / (FeatherSteps + 1);
            var ring = PetalGeometryFactory.Create("Sharp", center, 1, radius, 0, stepStart, stepStart + FeatherStep);
            if (ring.IsEmpty()) continue;
            // Each call allocates and freezes its own feather brushes.
            var brush = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), 255, 255, 255));
            brush.Freeze();
            group.Children.Add(new GeometryDrawing(brush, null, ring));
        }

        group.Freeze();
        return group;
    }
}
